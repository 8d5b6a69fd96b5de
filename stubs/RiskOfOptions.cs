// Stand-in for RiskOfOptions (the in-game settings menu mod): only the registration calls RunCard makes.
// No menu is built; what each mod registers is kept in ModSettingsManager.Mods for a host or test to read.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions {
    public class ModEntry {
        internal readonly List<BaseOption> options = new();
        internal ModEntry(string guid, string name) => (Guid, Name) = (guid, name);
        public string Guid { get; }
        public string Name { get; }
        public string Description { get; internal set; }
        public Sprite Icon { get; internal set; }
        public IReadOnlyList<BaseOption> Options => options;
    }

    public static class ModSettingsManager {
        private static readonly Dictionary<string, ModEntry> mods = new();

        // Host/test: what each mod registered, by GUID.
        public static IReadOnlyDictionary<string, ModEntry> Mods => mods;
        public static void Clear() => mods.Clear();

        public static void SetModDescription(string description, string modGuid, string modName) =>
            Mod(modGuid, modName).Description = description;
        public static void SetModIcon(Sprite icon, string modGuid, string modName) => Mod(modGuid, modName).Icon = icon;
        public static void AddOption(BaseOption option, string modGuid, string modName) =>
            Mod(modGuid, modName).options.Add(option ?? throw new ArgumentNullException(nameof(option)));

        private static ModEntry Mod(string guid, string name) {
            if (!mods.TryGetValue(guid, out var mod)) mods[guid] = mod = new ModEntry(guid, name);
            return mod;
        }
    }
}

namespace RiskOfOptions.Options {
    public abstract class BaseOption {
        protected BaseOption(ConfigEntryBase entry) => Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        public ConfigEntryBase Entry { get; }
    }

    public class KeyBindOption : BaseOption {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry) { }
    }

    public class CheckBoxOption : BaseOption {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }

    public class StringInputFieldOption : BaseOption {
        public StringInputFieldOption(ConfigEntry<string> configEntry) : base(configEntry) { }
    }

    public class StepSliderOption : BaseOption {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry) {
            Config = config ?? new StepSliderConfig();
            if (Config.max < Config.min || Config.increment <= 0) throw new ArgumentException("Bad slider range");
        }
        public StepSliderConfig Config { get; }
    }
}

namespace RiskOfOptions.OptionConfigs {
    public class StepSliderConfig {
        public float min, max = 100f, increment = 1f;
        public string FormatString = "{0}";
    }
}
