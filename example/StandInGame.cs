using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using RoR2.Stats;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RunCard.Example
{
    // The game's part, played on the stand-ins: the BepInEx folder, the plug-in's loading, the game's
    // content, a run, and the run report screen.
    public class StandInGame
    {
        public const string RiskOfOptionsGuid = "com.rune580.riskofoptions";

        /// <summary>
        /// Catalog indices handed out in registration order by the constructor: survivor 0,
        /// lemurian 1, beetle 2.
        /// </summary>
        public BodyIndex survivor, lemurian, beetle;
        /// <summary>
        /// In registration order: syringe 0, crowbar 1, ukulele 2, behemoth 3, hiddenItem 4;
        /// EndRun's itemStacks is indexed by these.
        /// </summary>
        public ItemIndex syringe, crowbar, ukulele, behemoth, hiddenItem;
        public EquipmentIndex fuelCell;
        public Run run;
        public CharacterMaster master;
        public CharacterBody body;
        public DifficultyBarController bar;
        /// <summary>
        /// One sheet for the object's whole life: PlayRun and EndRun add to it, and the report
        /// holds this same instance. So anything pushed after EndRun shows in the report, and a
        /// second PlayRun adds on top of the first.
        /// </summary>
        public readonly StatSheet stats = new StatSheet();
        public readonly ulong seed = 0x5EED_0000_1234_ABCD;

        // Lays out <folder>/BepInEx and its config folder, marks RiskOfOptions as loaded, and clears
        // whatever a run before left in the stand-ins.
        public static void LayOut(string folder)
        {
            // The resets come first because the catalogs, strings and stats they clear are what
            // the constructor fills; a StandInGame built before LayOut loses its content.
            Host.Reset();
            RoR2Host.Reset();
            ModSettingsManager.Clear();
            UnityEngine.AddressableAssets.Addressables.Clear();
            Chainloader.PluginInfos.Clear();
            // SetRoot creates no folder, so the config folder is made on the next line.
            Paths.SetRoot(Path.Combine(Path.GetFullPath(folder), "BepInEx"));
            Directory.CreateDirectory(Paths.ConfigPath);
            Chainloader.PluginInfos[RiskOfOptionsGuid] = new PluginInfo { Location = Path.Combine(Paths.BepInExRootPath, "plugins", "RiskOfOptions.dll") };
            TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "DefaultFont" };
        }

        // As BepInEx does: the plug-in goes on a GameObject of its own, which calls its Awake.
        public static Plugin LoadPlugin()
        {
            // BaseUnityPlugin's constructor reads Paths.ConfigPath, so call this after LayOut;
            // before it, the config file lands under the running assembly's folder.
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public StandInGame()
        {
            // Bodies go first while the catalog is empty, so they get 0, 1 and 2. Each
            // registration also makes the body's killsAgainst and damageTakenFrom stats, which
            // Kill and EndRun look up.
            survivor = Body("CommandoBody", "COMMANDO_BODY_NAME", "Commando", new Color(0.9f, 0.6f, 0.2f));
            lemurian = Body("LemurianBody", "LEMURIAN_BODY_NAME", "Lemurian", new Color(0.5f, 0.3f, 0.6f));
            beetle = Body("BeetleBody", "BEETLE_BODY_NAME", "Beetle", new Color(0.6f, 0.5f, 0.3f));
            // The SurvivorDef holds the very prefab registered for survivor;
            // FindSurvivorDefFromBody matches only that object.
            SurvivorCatalog.Register(new SurvivorDef { bodyPrefab = BodyCatalog.GetBodyPrefab(survivor), primaryColor = new Color(0.85f, 0.55f, 0.2f) });
            Tier(ItemTier.Tier1, ColorCatalog.ColorIndex.Tier1Item, new Color(0.9f, 0.9f, 0.9f));
            Tier(ItemTier.Tier2, ColorCatalog.ColorIndex.Tier2Item, new Color(0.45f, 0.8f, 0.3f));
            Tier(ItemTier.Tier3, ColorCatalog.ColorIndex.Tier3Item, new Color(0.85f, 0.3f, 0.3f));
            ColorCatalog.SetColor(ColorCatalog.ColorIndex.Equipment, new Color(1f, 0.55f, 0.15f));
            syringe = Item("ITEM_SYRINGE_NAME", "Soldier's Syringe", ItemTier.Tier1, new Color(0.8f, 0.8f, 0.8f));
            crowbar = Item("ITEM_CROWBAR_NAME", "Crowbar", ItemTier.Tier1, new Color(0.7f, 0.2f, 0.2f));
            ukulele = Item("ITEM_UKULELE_NAME", "Ukulele", ItemTier.Tier2, new Color(0.3f, 0.8f, 0.3f));
            behemoth = Item("ITEM_BEHEMOTH_NAME", "Brilliant Behemoth", ItemTier.Tier3, new Color(0.9f, 0.3f, 0.3f));
            // Hidden, of NoTier and without an icon, yet the third stage still gives it, so it
            // shows in the pickup order and in the stacks.
            hiddenItem = ItemCatalog.Register(new ItemDef { nameToken = "ITEM_HIDDEN_NAME", tier = ItemTier.NoTier, hidden = true });
            fuelCell = EquipmentCatalog.Register(new EquipmentDef { pickupIconSprite = Icon(new Color(0.95f, 0.55f, 0.1f)) });
            // The order sets the index: the first is Easy and the second Normal, which EndRun's
            // rule choice names. Only Normal has an icon and a translated name, so Easy's name
            // shows as its token.
            DifficultyCatalog.Register(new DifficultyDef { nameToken = "DIFFICULTY_EASY_NAME", color = new Color(0.4f, 0.8f, 0.9f) });
            DifficultyCatalog.Register(new DifficultyDef { nameToken = "DIFFICULTY_NORMAL_NAME", color = new Color(0.9f, 0.8f, 0.3f), iconSprite = Icon(new Color(0.9f, 0.8f, 0.3f)) });
            Language.SetString("DIFFICULTY_NORMAL_NAME", "Rainstorm");
            Language.SetString("STAGE_1_NAME", "Distant Roost");
            Language.SetString("STAGE_2_NAME", "Abandoned Aqueduct");
            Language.SetString("STAGE_3_NAME", "Rallypoint Delta");
            // Only segment 2 has text; the other DIFFICULTY_BAR_ tokens come back as themselves.
            Language.SetString("DIFFICULTY_BAR_2", "Hard");
            Language.SetString("GAME_END_CONTINUE", "Continue");
            Language.SetString("STATNAME_TOTALDISTANCETRAVELED", "Distance Traveled:");
        }

        // Starts a run and plays the given stages: two minutes each, with items picked up, kills
        // (four of them within a second on the second stage) and the difficulty bar climbing.
        public void PlayRun(int stageCount = 3)
        {
            run = new GameObject("Run").AddComponent<Run>();
            run.seed = seed;
            bar = new GameObject("HUD").AddComponent<DifficultyBarController>();
            bar.levelsPerSegment = 3f;
            // Five segments of three levels each, with the hue stepping from 0.3 down to 0.02.
            bar.segmentDefs = Enumerable.Range(0, 5).Select(i => new DifficultyBarController.SegmentDef { token = "DIFFICULTY_BAR_" + i, color = Color.HSVToRGB(0.3f - i * 0.07f, 0.7f, 0.9f) }).ToArray();
            var player = new GameObject("PlayerMaster");
            master = player.AddComponent<CharacterMaster>();
            player.AddComponent<PlayerCharacterMasterController>();
            body = new GameObject("CommandoBody(Clone)").AddComponent<CharacterBody>();
            master.bodyInstanceObject = body.gameObject;
            Host.Frame();
            // Picked by (s * 3 + second / 40) % 9 at seconds 0, 40 and 80. Stage 1 gets entries
            // 0–2, stage 2 entries 3–5 and stage 3 entries 6–8, so three stages stack syringe 4,
            // crowbar 2 and the rest 1. Past three stages the list starts over.
            var gains = new[] { syringe, syringe, crowbar, ukulele, syringe, behemoth, crowbar, syringe, hiddenItem };
            for (int s = 0; s < stageCount; s++)
            {
                var stage = new GameObject("Stage").AddComponent<Stage>();
                stage.sceneDef = new SceneDef { nameToken = "STAGE_" + (s + 1) + "_NAME" };
                Host.Frame();
                for (int second = 0; second < 120; second++)
                {
                    // 120 one-second steps raise the level by 2.4 a stage: from 1 to 8.2 after
                    // three.
                    run.ambientLevel += 1f / 50f;
                    if (second % 40 == 0) master.inventory.GiveItem(gains[(s * 3 + second / 40) % gains.Length]);
                    // A kill every ten seconds, a lemurian on multiples of twenty and a beetle
                    // between, gives 6 of each per stage. With the four extra below, three stages
                    // make 18 lemurians, 22 beetles and 40 kills.
                    if (second % 10 == 0) Kill(second % 20 == 0 ? lemurian : beetle);
                    Host.Frame(1f);
                }
                // Taking each Frame argument as that frame's seconds, the 0.2 s gaps stay inside
                // the one-second multi-kill timer each kill restarts, so multiKillCount reaches 4.
                // The 1.5 s frame after lets it lapse back to 0.
                if (s == 1)
                    for (int k = 0; k < 4; k++) { Kill(beetle); Host.Frame(0.2f); }
                Host.Frame(1.5f);
                Stat("totalStagesCompleted", 1);
                // Each stage is a fresh Stage, and its Start raises onStageStartGlobal with that
                // stage's SceneDef.
                UnityEngine.Object.Destroy(stage.gameObject);
            }
        }

        /// <summary>
        /// One kill pushes a multi-kill on the body and adds to totalKills, the victim's
        /// killsAgainst stat, 450 damage and 25 gold. The victim must be a registered body;
        /// otherwise FindStatDef gives null and the push throws.
        /// </summary>
        public void Kill(BodyIndex victim)
        {
            body.AddMultiKill(1);
            Stat("totalKills", 1);
            stats.PushStatValue(PerBodyStatDef.killsAgainst.FindStatDef(victim), 1UL);
            Stat("totalDamageDealt", 450);
            Stat("totalGoldCollected", 25);
        }

        /// <summary>
        /// The name must be a registered stat. For a Double stat, the ulong is converted and added.
        /// </summary>
        public void Stat(string name, ulong value) { stats.PushStatValue(StatDef.Find(name), value); }

        // The run ends: the game's objects go, and the report keeps what the run left.
        public RunReport EndRun(bool dead = true)
        {
            // These add to the sheet rather than set it, so ending twice doubles them
            // (highestLevel 18).
            Stat("highestLevel", 9);
            Stat("totalDamageTaken", 3200);
            Stat("totalHealthHealed", 2100);
            Stat("totalPurchases", 6);
            stats.PushStatValue(PerBodyStatDef.damageTakenFrom.FindStatDef(lemurian), 2000UL);
            // A double, since this stat is Double; GetStatDisplayValue shows it as 2,500.
            stats.PushStatValue(StatDef.Find("totalDistanceTraveled"), 2500d);
            Inventory inventory = master.inventory;
            // Read before the Run is destroyed below; the stopwatch holds the time PlayRun's
            // frames added up.
            var report = new RunReport
            {
                runGuid = run.GetUniqueId(),
                seed = seed,
                snapshotTimeUtc = DateTime.UtcNow,
                ruleBook = new RuleBook(),
                runStopwatchValue = run.GetRunStopwatch(),
                gameEnding = new GameEndingDef { isWin = !dead, endingTextToken = dead ? "GAME_RESULT_LOST" : "GAME_RESULT_WON", foregroundColor = dead ? new Color(0.9f, 0.3f, 0.3f) : new Color(0.4f, 0.9f, 0.5f) }
            };
            // Normal is index 1, the second difficulty registered, named Rainstorm and carrying an
            // icon.
            report.ruleBook.choices.Add(new RuleChoiceDef { localName = "Normal", difficultyIndex = DifficultyIndex.Normal });
            // itemStacks has one slot per registered item, by ItemIndex: [4, 2, 1, 1, 1] after
            // three stages.
            report.AddPlayerInfo(new RunReport.PlayerInfo
            {
                name = "Player",
                bodyIndex = survivor,
                master = master,
                statSheet = stats,
                isDead = dead,
                killerBodyIndex = dead ? lemurian : BodyIndex.None,
                itemAcquisitionOrder = inventory.itemAcquisitionOrder.ToArray(),
                itemStacks = Enumerable.Range(0, ItemCatalog.itemCount).Select(i => inventory.GetItemCountPermanent((ItemIndex)i)).ToArray(),
                equipment = new[] { fuelCell }
            });
            // Only the run and the bar go. Master, body and player object stay, so the report's
            // master and PlayerCharacterMasterController.instances still hold them.
            UnityEngine.Object.Destroy(run.gameObject);
            UnityEngine.Object.Destroy(bar.gameObject);
            return report;
        }

        // The report screen as the game's prefab lays it out: an overlay canvas scaled to 1080 high,
        // the panel over it, and Continue at the bottom right (an MPButton with its label, language
        // controller and gamepad event). The game then hands the panel its data.
        public static GameEndReportPanelController ShowReport(RunReport report, bool continueShown = true)
        {
            var canvas = new GameObject("GameEndReportCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match of 1 scales by height alone: at 2160 pixels high, everything is drawn at
            // twice its size.
            scaler.matchWidthOrHeight = 1f;
            var panelRect = Rect("GameEndReportPanel", canvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var panel = panelRect.gameObject.AddComponent<GameEndReportPanelController>();
            panel.resultLabel = Rect("ResultLabel", panelRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -80f), new Vector2(0f, 80f)).gameObject.AddComponent<TextMeshProUGUI>();
            panel.resultLabel.font = new TMP_FontAsset { name = "BombardierFont" };
            // Anchored to the panel's top right corner, centred 200 left of and below it, 300 by
            // 120.
            panel.killerPanelObject = Rect("KillerPanel", panelRect, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-200f, -200f), new Vector2(300f, 120f)).gameObject;
            panel.killerBodyLabel = panel.killerPanelObject.AddComponent<TextMeshProUGUI>();
            panel.killerBodyPortraitImage = Rect("KillerPortrait", panel.killerPanelObject.transform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(96f, 96f)).gameObject.AddComponent<RawImage>();
            panel.statsToDisplay = new[] { "totalKills", "totalDistanceTraveled", "totalTimeAlive" };
            // Anchored to the bottom right corner, centred 200 in and 60 up.
            var area = Rect("ButtonArea", panelRect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-200f, 60f), new Vector2(360f, 80f));
            var button = Rect("ContinueButton", area, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320f, 56f)).gameObject;
            button.AddComponent<Image>().color = new Color(0.2f, 0.25f, 0.35f);
            panel.continueButton = button.AddComponent<MPButton>();
            button.AddComponent<HGGamepadInputEvent>();
            var label = Rect("Text", button.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
            // The text component must exist before the token is set, because the setter translates
            // at once into a TMP_Text on the same object; the label reads Continue.
            label.AddComponent<TextMeshProUGUI>();
            label.AddComponent<LanguageTextMeshController>().token = "GAME_END_CONTINUE";
            // Hidden rather than left out, so continueButton is set either way.
            button.SetActive(continueShown);
            // Called last, once every field is wired, so a patch on SetDisplayData finds the panel
            // complete. Player index 0 is the single PlayerInfo from EndRun.
            panel.SetDisplayData(new GameEndReportPanelController.DisplayData { runReport = report, playerIndex = 0 });
            return panel;
        }

        // The preview's status line, where the plug-in says what a save did; null with no preview.
        public static string Status()
        {
            // FindObjectsOfType sees only active objects, so a hidden status line also reads as
            // null; the first object named Status wins.
            var label = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.name == "Status");
            return label != null ? label.text : null;
        }

        // An active object of that name, or null.
        public static GameObject Find(string name)
        {
            // Where names repeat, the first one found is returned.
            var found = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
            return found != null ? found.gameObject : null;
        }

        public static void Frames(int count)
        {
            // One default frame each; zero or less runs none.
            for (int i = 0; i < count; i++) Host.Frame();
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // worldPositionStays false keeps the values below as local ones. With equal anchors,
            // sizeDelta is the size; with anchors 0 and 1, a zero sizeDelta fills the parent.
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        public static BodyIndex Body(string name, string token, string display, Color color)
        {
            var prefab = new GameObject(name);
            // Inactive, so Unity runs no Awake or Update on the prefab's CharacterBody; the prefab
            // serves only as catalog data.
            prefab.SetActive(false);
            var b = prefab.AddComponent<CharacterBody>();
            b.baseNameToken = token;
            b.bodyColor = color;
            b.portraitIcon = Icon(color).texture;
            Language.SetString(token, display);
            // The prefab's name keys the per-body stats, as in killsAgainst.BeetleBody.
            return BodyCatalog.Register(prefab);
        }

        private static void Tier(ItemTier tier, ColorCatalog.ColorIndex index, Color color)
        {
            // A tier's colour is read through its ColorIndex, so both are set together.
            ColorCatalog.SetColor(index, color);
            ItemTierCatalog.Register(new ItemTierDef { tier = tier, colorIndex = index });
        }

        public static ItemIndex Item(string token, string display, ItemTier tier, Color color)
        {
            Language.SetString(token, display);
            return ItemCatalog.Register(new ItemDef { nameToken = token, tier = tier, pickupIconSprite = Icon(color) });
        }

        // A small square of one colour with a darker rim, as a stand-in for the game's art.
        public static Sprite Icon(Color color)
        {
            var tex = new Texture2D(16, 16);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    // Two pixels wide: rows and columns 0–1 and 14–15 take half the colour, and
                    // the 12-by-12 centre takes the full colour.
                    bool rim = x < 2 || y < 2 || x > 13 || y > 13;
                    tex.SetPixel(x, y, rim ? new Color(color.r * 0.5f, color.g * 0.5f, color.b * 0.5f) : color);
                }
            // Apply uploads the SetPixel changes.
            tex.Apply();
            return Sprite.Create(tex, new UnityEngine.Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        }
    }
}
