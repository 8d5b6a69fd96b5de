/*
 * Registers the plugin's description and six config entries with RiskOfOptions, then tries to load
 * an optional icon. Each call pairs with Plugin.Guid and Plugin.Name so they all land under this
 * plugin's entry.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;

namespace RunCard;

/// <summary>
/// Registers the config entries in the game's own settings menu through RiskOfOptions.
/// </summary>
internal static class OptionsMenu {
    public static void Register(string pluginFolder, ConfigEntry<KeyboardShortcut> openKey,
        ConfigEntry<bool> copyToClipboard, ConfigEntry<bool> showButton, ConfigEntry<bool> showCredit,
        ConfigEntry<float> scale, ConfigEntry<string> outputFolder) {
        ModSettingsManager.SetModDescription("Turns the run report into a shareable image. Open it on " +
            "the run report screen, save it, paste it.", Plugin.Guid, Plugin.Name);
        ModSettingsManager.AddOption(new KeyBindOption(openKey),
            Plugin.Guid, Plugin.Name);
        ModSettingsManager.AddOption(new CheckBoxOption(copyToClipboard),
            Plugin.Guid, Plugin.Name);
        ModSettingsManager.AddOption(new CheckBoxOption(showButton),
            Plugin.Guid, Plugin.Name);
        ModSettingsManager.AddOption(new CheckBoxOption(showCredit),
            Plugin.Guid, Plugin.Name);
        // A step slider from 1 to 2 in steps of 0.25, giving five positions (1.00, 1.25, 1.50,
        // 1.75, 2.00), each shown with a trailing x, such as 1.50x.
        ModSettingsManager.AddOption(
            new StepSliderOption(scale, new RiskOfOptions.OptionConfigs.StepSliderConfig {
                min = 1.0f, max = 2.0f, increment = 0.25f, FormatString = "{0:0.00}x" }),
            Plugin.Guid, Plugin.Name);
        ModSettingsManager.AddOption(new StringInputFieldOption(outputFolder),
            Plugin.Guid, Plugin.Name);

        // Use icon.png from the plugin folder when present. Failure just means no icon.
        try {
            var path = Path.Combine(pluginFolder, "icon.png");
            // The icon is the last step, so returning here only skips it; every option is already
            // registered.
            if (!File.Exists(path)) return;
            // The 2x2 size is only a starting size; LoadImage resizes the texture to the decoded
            // image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return;
            // The sprite spans the whole loaded texture, with its pivot at the centre.
            ModSettingsManager.SetModIcon(
                Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)),
                Plugin.Guid, Plugin.Name);
        } catch (Exception e) {
            // Logged at info level, because a missing or unreadable icon leaves the menu itself
            // working.
            Plugin.Log.LogInfo("No icon in the settings menu: " + e.Message);
        }
    }
}
