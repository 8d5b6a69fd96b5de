/*
 * Gathers what an end-of-run card shows for one player from a RunReport and the end-of-run panel
 * into public fields for drawing. From builds the card and runs each read step in a fixed order,
 * each inside Try, so a step that throws is logged and the others still run. The order matters
 * because the steps share private state: ReadStats fills the raw totals and stagesCleared;
 * ReadEnding sets dead and the death place; ReadItems fills itemTotal and the stack and tier
 * counters. ReadTracking, PickTitle and PickHighlights then read all of these. Compact, FormatTime
 * and Clean turn raw numbers and game text into the strings the card prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using RoR2;
using RoR2.Stats;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RunCard
{
    // Everything the card draws, read from the run report. Each field is filled by its own step; a
    // step that fails is skipped, so the card still generates with whatever is left.

    internal class CardData
    {
        // Who and what
        public string survivor = "";
        /// <summary>
        /// The report's player name, or empty when the report has none.
        /// </summary>
        public string player = "";
        public Texture portrait;
        /// <summary>
        /// Default accent; ReadSurvivor replaces it only with a colour that is not near black.
        /// </summary>
        public Color accent = new Color(0.30f, 0.49f, 0.94f);
        // The survivor's skill icons, as chosen in the loadout
        public readonly List<Sprite> skills = new List<Sprite>();

        // The run itself
        public string difficulty = "";
        /// <summary>
        /// Left null and white when the rule book names no difficulty the catalog knows.
        /// </summary>
        public Sprite difficultyIcon;
        public Color difficultyColor = Color.white;
        public readonly List<Sprite> artifacts = new List<Sprite>();

        // How it ended
        public bool win;
        public string title = "";
        public string titleReason = "";
        public string result = "";
        public string flavor = "";
        /// <summary>
        /// endingColor means something only when this is true, which ReadEnding sets whenever the
        /// report has a game ending.
        /// </summary>
        public bool hasEndingColor;
        public Color endingColor;
        /// <summary>
        /// Copied from the report in ReadEnding; ReadTracking reads it later to extend deathPlace.
        /// </summary>
        public bool dead;
        public string killer = "";
        public Texture killerPortrait;
        /// <summary>
        /// "Stage N" from stages cleared, with the last tracked stage's name added by ReadTracking.
        /// </summary>
        public string deathPlace = "";

        // The numbers
        public string time = "";
        public ulong stagesCleared;
        public ulong level;
        /// <summary>
        /// Pre-formatted with Compact; stays "0" when the player has no stat sheet.
        /// </summary>
        public string kills = "0";
        public string damage = "0";
        public string gold = "0";

        // The loot
        public readonly List<CardItem> items = new List<CardItem>();
        /// <summary>
        /// Each entry's order is the TierOrder rank, and its colour is the border of the first item
        /// seen in that tier.
        /// </summary>
        public readonly List<CardTier> tiers = new List<CardTier>(); // counts per tier, same order as the display
        /// <summary>
        /// Sum of stack counts of visible items only; equipment is never added to it.
        /// </summary>
        public int itemTotal;

        // From the run tracker
        public List<StageResult> stages = new List<StageResult>();
        public int multikill;
        /// <summary>
        /// Upper-cased display name, left empty when the tracker has no peak to report.
        /// </summary>
        public string peakDifficulty = "";
        public Color peakColor = Color.white;

        // More per-run totals
        public readonly List<KeyValuePair<string, string>> numbers = new List<KeyValuePair<string, string>>();

        // Who the run was against
        public readonly List<CardEnemy> topKills = new List<CardEnemy>();
        public readonly List<CardEnemy> nemeses = new List<CardEnemy>();

        // The end-of-run panel's own stats
        public readonly List<KeyValuePair<string, string>> gameStats = new List<KeyValuePair<string, string>>();

        // When playing with others
        public readonly List<CardPlayer> squad = new List<CardPlayer>();

        // The odd ones
        public readonly List<KeyValuePair<string, string>> highlights = new List<KeyValuePair<string, string>>();
        public readonly List<CardItem> topStacks = new List<CardItem>();
        public TMP_FontAsset font;

        /// <summary>
        /// The run seed as 16 upper-case hex digits, filled by the footer step.
        /// </summary>
        public string seed = "";
        public string date = "";
        /// <summary>
        /// Starts true; nothing in this class changes it.
        /// </summary>
        public bool showCredit = true;

        // ---- Raw values, for picking the title ----
        private double seconds;
        private ulong rawKills;
        private ulong rawDamage;
        private ulong rawMinionDamage;
        private ulong rawDamageTaken;
        private ulong rawPurchases;
        private ulong rawHealed;
        /// <summary>
        /// Kept so Number can read further stats while the highlights are picked.
        /// </summary>
        private StatSheet sheet;
        /// <summary>
        /// Number of distinct enemy display names with at least one kill, before the top-four cap.
        /// </summary>
        private int enemyTypes;
        /// <summary>
        /// Set only when a stat sheet exists; PickTitle and PickHighlights stop early without it.
        /// </summary>
        private bool hasStats;

        /// <summary>
        /// Returns null only when neither the requested player nor any first player exists in the
        /// report; an out-of-range index falls back to the first player.
        /// </summary>
        public static CardData From(RunReport report, int playerIndex, GameEndReportPanelController panel)
        {
            RunReport.PlayerInfo info = report.GetPlayerInfoSafe(playerIndex) ?? report.FindFirstPlayerInfo();
            if (info == null) return null;

            CardData card = new CardData();
            // The card borrows the panel's result-label font so it matches the game's text, else
            // TextMeshPro's default.
            card.font = panel != null && panel.resultLabel != null ? panel.resultLabel.font : null;
            if (card.font == null) card.font = TMP_Settings.defaultFontAsset;

            // Order is load-bearing: stats before ending (stagesCleared for the death place),
            // items before tracking (itemTotal), and every read before the title and highlights.
            Try("survivor", () => card.ReadSurvivor(info));
            Try("skills", () => card.ReadSkills(info));
            Try("rules", () => card.ReadRules(report));
            Try("stats", () => card.ReadStats(report, info, panel));
            Try("ending", () => card.ReadEnding(report, info, panel));
            Try("items", () => card.ReadItems(info));
            Try("tracking", () => card.ReadTracking(report, info));
            Try("enemies", () => card.ReadEnemies(info));
            Try("squad", () => card.ReadSquad(report, info));
            Try("title", card.PickTitle);
            Try("highlights", card.PickHighlights);
            Try("footer", () =>
            {
                // X16 pads to sixteen digits, so a seed of 255 prints as 00000000000000FF.
                card.seed = report.seed.ToString("X16", CultureInfo.InvariantCulture);
                // The year check leaves date empty when the snapshot time was never set, such as a
                // default DateTime of year 1.
                if (report.snapshotTimeUtc.Year > 2000) card.date = report.snapshotTimeUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            });
            return card;
        }

        // A step that fails is skipped: the card still generates with the rest of it.
        private static void Try(string what, Action action)
        {
            try { action(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not read {what}: {e}"); }
        }

        private void ReadSurvivor(RunReport.PlayerInfo info)
        {
            player = info.name ?? "";
            GameObject prefab = BodyCatalog.GetBodyPrefab(info.bodyIndex);
            CharacterBody body = BodyCatalog.GetBodyPrefabBodyComponent(info.bodyIndex);
            // Without a body component, survivor stays empty and portrait and accent keep their
            // defaults.
            if (body == null) return;

            survivor = Clean(Language.GetString(body.baseNameToken));
            portrait = body.portraitIcon;
            Color tint = body.bodyColor;
            // The survivor's own primary colour wins over the body tint when there is one;
            // a near-black colour leaves the default accent.
            SurvivorDef def = prefab != null ? SurvivorCatalog.FindSurvivorDefFromBody(prefab) : null;
            // A survivor def is looked up by the prefab, so a missing prefab keeps the body tint.
            if (def != null) tint = def.primaryColor;
            // The 0.05 cut-off keeps a colour such as (0.02, 0.03, 0.04) from replacing the
            // default accent.
            if (tint.maxColorComponent > 0.05f) accent = tint;
        }

        private void ReadSkills(RunReport.PlayerInfo info)
        {
            // Each skill slot's icon, following the loadout's chosen variant
            GameObject prefab = BodyCatalog.GetBodyPrefab(info.bodyIndex);
            // The variant choice comes from the master's loadout, so without one no skill icons
            // are read.
            if (prefab == null || info.master == null || info.master.loadout == null) return;
            GenericSkill[] slots = prefab.GetComponents<GenericSkill>();
            // The loop index is also the loadout's skill slot, so skipped slots still advance it;
            // at most five icons are kept.
            for (int slot = 0; slot < slots.Length && skills.Count < 5; slot++)
            {
                SkillFamily family = slots[slot] != null ? slots[slot].skillFamily : null;
                if (family == null || family.variants == null || family.variants.Length == 0) continue;
                if (slots[slot].hideInCharacterSelect) continue;
                uint choice = info.master.loadout.bodyLoadoutManager.GetSkillVariant(info.bodyIndex, slot);
                // The choice is clamped to the last variant: a choice of 3 in a family of two
                // variants reads index 1.
                SkillDef skill = family.variants[Mathf.Min((int)choice, family.variants.Length - 1)].skillDef;
                Sprite icon = skill != null ? ResolveIcon(skill, skill.icon) : null;
                if (icon != null) skills.Add(icon);
            }
        }

        private void ReadRules(RunReport report)
        {
            // With no rule book, difficulty and artifacts stay empty.
            if (report.ruleBook == null) return;
            DifficultyDef diff = DifficultyCatalog.GetDifficultyDef(report.ruleBook.FindDifficulty());
            if (diff != null)
            {
                difficulty = Clean(Language.GetString(diff.nameToken));
                difficultyIcon = diff.GetIconSprite();
                difficultyColor = diff.color;
            }
            foreach (RuleChoiceDef choice in report.ruleBook.choices)
            {
                // Only choices tied to an artifact whose local name is "On" count as enabled
                // artifacts.
                if (choice == null || choice.artifactIndex == ArtifactIndex.None || choice.localName != "On") continue;
                ArtifactDef artifact = ArtifactCatalog.GetArtifactDef(choice.artifactIndex);
                // The def's own sprite is used when set; otherwise the addressable reference is
                // loaded synchronously.
                Sprite icon = artifact != null ? artifact.smallIconSelectedSprite ?? Load(artifact.smallIconSelectedReference) : null;
                if (icon != null) artifacts.Add(icon);
            }
        }

        /// <summary>
        /// Unknown stat names read as 0 rather than failing.
        /// </summary>
        private static ulong Stat(StatSheet stats, string name)
        {
            StatDef def = StatDef.Find(name);
            return def != null ? stats.GetStatValueULong(def) : 0;
        }

        private void ReadStats(RunReport report, RunReport.PlayerInfo info, GameEndReportPanelController panel)
        {
            StatSheet stats = info.statSheet;
            // The run stopwatch is preferred; time alive is the fallback only when the stopwatch
            // reads zero or less.
            seconds = report.runStopwatchValue;
            if (stats != null)
            {
                hasStats = true;
                if (seconds <= 0) seconds = stats.GetStatValueDouble(StatDef.totalTimeAlive);
                stagesCleared = Stat(stats, "totalStagesCompleted");
                level = Stat(stats, "highestLevel");
                rawKills = Stat(stats, "totalKills");
                rawDamage = Stat(stats, "totalDamageDealt");
                rawMinionDamage = Stat(stats, "totalMinionDamageDealt");
                rawDamageTaken = Stat(stats, "totalDamageTaken");
                rawPurchases = Stat(stats, "totalPurchases");
                rawHealed = Stat(stats, "totalHealthHealed");
                // Stored only here, so Number returns 0 for every stat when the player had no
                // sheet.
                sheet = stats;
                kills = Compact(rawKills);
                damage = Compact(rawDamage);
                // The total gold earned, falling back on "goldCollected" when it is zero
                ulong earned = Stat(stats, "totalGoldCollected");
                // Gold falls back to the second stat only when the first reads exactly 0.
                gold = Compact(earned > 0 ? earned : Stat(stats, "goldCollected"));

                // The rest of the per-run totals the game tracks
                numbers.Add(new KeyValuePair<string, string>("Biggest hit", Compact(Stat(stats, "highestDamageDealt"))));
                numbers.Add(new KeyValuePair<string, string>("Damage taken", Compact(rawDamageTaken)));
                numbers.Add(new KeyValuePair<string, string>("Healed", Compact(rawHealed)));
                numbers.Add(new KeyValuePair<string, string>("Elites killed", Compact(Stat(stats, "totalEliteKills"))));
                numbers.Add(new KeyValuePair<string, string>("Minion damage", Compact(rawMinionDamage)));
                numbers.Add(new KeyValuePair<string, string>("Purchases", Compact(rawPurchases)));

                // Its own Try, so a failure in the panel's list leaves the totals above intact.
                Try("game stats", () => ReadGameStats(stats, panel));
            }
            // Formatted even without a stat sheet, so time is "0:00" unless the stopwatch had a
            // value.
            time = FormatTime(seconds);
        }

        // The stats the end-of-run panel lists, up to eight of them. The ones the card already
        // shows are left out.
        private void ReadGameStats(StatSheet stats, GameEndReportPanelController panel)
        {
            string[] names = panel != null ? panel.statsToDisplay : null;
            if (names == null) return;
            foreach (string name in names)
            {
                if (AlreadyShown.Contains(name)) continue;
                StatDef def = StatDef.Find(name);
                if (def == null) continue;
                string label = Clean(Language.GetString(def.displayToken));
                // Labels such as "Kills:" lose their trailing colon to become "Kills".
                if (label.EndsWith(":")) label = label.Substring(0, label.Length - 1);
                gameStats.Add(new KeyValuePair<string, string>(label, Clean(stats.GetStatDisplayValue(def))));
                // The count is checked after adding, so the list stops at exactly eight.
                if (gameStats.Count >= 8) break;
            }
        }

        private void ReadEnding(RunReport report, RunReport.PlayerInfo info, GameEndReportPanelController panel)
        {
            GameEndingDef end = report.gameEnding;
            // A missing ending counts as a defeat.
            win = end != null && end.isWin;
            result = win ? "VICTORY" : "DEFEAT";
            // The ending's own word, when it has a short one, replaces VICTORY or DEFEAT
            if (end != null)
            {
                if (!string.IsNullOrEmpty(end.endingTextToken))
                {
                    string word = Clean(Language.GetString(end.endingTextToken));
                    // A translation equal to the token itself is treated as untranslated; longer
                    // words than 18 characters keep VICTORY or DEFEAT.
                    if (!string.IsNullOrEmpty(word) && word != end.endingTextToken && word.Length <= 18) result = word.ToUpperInvariant();
                }
                hasEndingColor = true;
                endingColor = end.foregroundColor;
            }
            if (!string.IsNullOrEmpty(info.finalMessageToken))
            {
                string message = Clean(Language.GetString(info.finalMessageToken));
                // {0} in the final message is filled with the player's name.
                if (!string.IsNullOrEmpty(message) && message != info.finalMessageToken) flavor = message.Replace("{0}", info.name ?? "");
            }

            dead = info.isDead;
            // Killer and death place are only read for a dead player.
            if (!dead) return;

            // The death stage is one past those cleared: 2 cleared gives "Stage 3".
            deathPlace = "Stage " + (stagesCleared + 1);
            CharacterBody killerBody = null;
            if (info.killerBodyIndex != BodyIndex.None) killerBody = BodyCatalog.GetBodyPrefabBodyComponent(info.killerBodyIndex);
            // With no killer body in the report, the ending's default killer prefab is used.
            if (killerBody == null && end != null && end.defaultKillerOverride != null) killerBody = end.defaultKillerOverride.GetComponent<CharacterBody>();

            // The killer's body when the report names one, otherwise whatever the end screen shows
            if (killerBody != null)
            {
                killer = Clean(Language.GetString(killerBody.baseNameToken));
                killerPortrait = killerBody.portraitIcon;
            }
            else if (panel != null && panel.killerBodyLabel != null
                && (panel.killerPanelObject == null || panel.killerPanelObject.activeInHierarchy))
            {
                // A killer with no body at all, such as a fall, is a label on its own.
                string line = Clean(panel.killerBodyLabel.text);
                int colon = line.IndexOf(':');
                // Text after the first colon is kept, so "Killed By: Fall" gives "Fall"; a line
                // without a colon is kept whole.
                killer = colon >= 0 ? line.Substring(colon + 1).Trim() : line;
                if (panel.killerBodyPortraitImage != null) killerPortrait = panel.killerBodyPortraitImage.texture;
            }
        }

        // Whether an item slot belongs in the card's inventory.
        internal static bool IsVisibleItem(ItemIndex index)
        {
            ItemDef def = ItemCatalog.GetItemDef(index);
            if (def == null || def.hidden) return false;
            // An item with no tier and no tier definition stays hidden.
            if (def.tier == ItemTier.NoTier && ItemTierCatalog.GetItemTierDef(def.tier) == null) return false;
            return true;
        }

        private void ReadItems(RunReport.PlayerInfo info)
        {
            // The pickup counter keeps increasing across both passes; it is the tiebreak inside
            // each tier.
            int order = 0;
            if (info.itemAcquisitionOrder != null && info.itemStacks != null)
            {
                foreach (ItemIndex index in info.itemAcquisitionOrder)
                {
                    int i = (int)index;
                    // Indices outside the stack array are skipped instead of throwing.
                    if (i < 0 || i >= info.itemStacks.Length) continue;
                    AddItem(index, info.itemStacks[i], ref order);
                }
            }

            // A dead player's list can come back empty. The body is often gone too, but the inventory
            // object usually survives, and GetItemCountPermanent does not need the body.
            if (items.Count == 0 && info.master != null && info.master.inventory != null)
            {
                Inventory inv = info.master.inventory;
                foreach (ItemIndex index in inv.itemAcquisitionOrder) AddItem(index, inv.GetItemCountPermanent(index), ref order);
            }

            // Grouped by tier, in pickup order within each tier
            items.Sort((a, b) => a.order.CompareTo(b.order));
            tiers.Sort((a, b) => a.order.CompareTo(b.order));

            if (info.equipment != null)
            {
                // Equipment uses the catalog's equipment colour, with alpha forced to 1 so the
                // border is opaque.
                Color slotBorder = ColorCatalog.GetColor(ColorCatalog.ColorIndex.Equipment);
                slotBorder.a = 1f;
                int e = 0;
                foreach (EquipmentIndex index in info.equipment)
                {
                    EquipmentDef def = EquipmentCatalog.GetEquipmentDef(index);
                    if (def == null) continue; // an empty equipment slot
                    // Inserted after the sort at increasing positions, so equipment leads the list
                    // in slot order and is never counted in itemTotal or tiers.
                    items.Insert(e++, new CardItem { icon = ResolveIcon(def, def.pickupIconSprite), background = def.bgIconTexture, count = 1, border = slotBorder });
                }
            }
        }

        /// <summary>
        /// Adds one visible stack and updates every counter derived from items: itemTotal, the tier
        /// bucket, lunar and void counts and the biggest stack.
        /// </summary>
        private void AddItem(ItemIndex index, int count, ref int order)
        {
            if (count <= 0 || !IsVisibleItem(index)) return;
            ItemDef def = ItemCatalog.GetItemDef(index);
            // Grey border for an item whose tier has no definition.
            Color border = new Color(0.60f, 0.64f, 0.71f);
            Texture background = null;
            ItemTierDef tier = ItemTierCatalog.GetItemTierDef(def.tier);
            if (tier != null)
            {
                border = ColorCatalog.GetColor(tier.colorIndex);
                background = tier.bgIconTexture;
            }
            border.a = 1f;
            int rank = TierOrder(def.tier);
            // Example: a Tier1 item (rank 9) picked up fourth (order 3) sorts with key 90003.
            items.Add(new CardItem { icon = ResolveIcon(def, def.pickupIconSprite), background = background, count = count, border = border, order = rank * 10000 + order++ });
            itemTotal += count;
            // One bucket per rank; a new bucket takes the colour of the item that created it.
            CardTier bucket = tiers.Find(t => t.order == rank);
            if (bucket == null) { bucket = new CardTier { order = rank, color = border }; tiers.Add(bucket); }
            bucket.count += count;
            if (def.tier == ItemTier.Lunar) lunarCount += count;
            if (def.tier == ItemTier.VoidTier1 || def.tier == ItemTier.VoidTier2 || def.tier == ItemTier.VoidTier3 || def.tier == ItemTier.VoidBoss) voidCount += count;
            // Strictly greater, so on a tie the stack seen first keeps the name.
            if (count > biggestStack) { biggestStack = count; biggestStackName = Clean(Language.GetString(def.nameToken)); }
        }

        /// <summary>
        /// Blocks until the addressable sprite loads; an invalid key or any exception yields null.
        /// </summary>
        private static Sprite Load(AssetReferenceT<Sprite> reference)
        {
            try
            {
                if (reference != null && reference.RuntimeKeyIsValid())
                {
                    AsyncOperationHandle<Sprite> op = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
                    return op.WaitForCompletion();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not load an icon: " + e.Message); }
            return null;
        }

        // Item and equipment defs do not always keep their sprite; some only offer it behind a method.
        private static Sprite ResolveIcon(object def, Sprite direct)
        {
            if (direct != null) return direct;
            try
            {
                MethodInfo getIcon = def.GetType().GetMethod("GetIcon", Type.EmptyTypes);
                if (getIcon != null && getIcon.Invoke(def, null) is Sprite sprite && sprite != null) return sprite;
                MethodInfo getReference = def.GetType().GetMethod("GetIconReference", Type.EmptyTypes);
                if (getReference != null && getReference.Invoke(def, null) is AssetReferenceT<Sprite> icon && icon != null && icon.RuntimeKeyIsValid())
                    return Addressables.LoadAssetAsync<Sprite>(icon.RuntimeKey).WaitForCompletion();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not load an icon: " + e.Message); }
            return null;
        }

        // The order the tiers are shown in, rarest first
        private static int TierOrder(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier3: return 0;
                case ItemTier.Boss: return 1;
                case ItemTier.Lunar: return 2;
                case ItemTier.VoidTier3: return 3;
                case ItemTier.VoidBoss: return 4;
                case ItemTier.VoidTier2: return 5;
                case ItemTier.VoidTier1: return 6;
                case ItemTier.Tier2: return 8;
                case ItemTier.Tier1: return 9;
                default: return 7;
            }
        }

        // ---- The run tracker: stages, difficulty and kills ----

        private void ReadTracking(RunReport report, RunReport.PlayerInfo info)
        {
            // The tracker is given itemTotal and rawKills, which is why this step runs after items
            // and stats.
            stages = RunTracker.Stages(report, info.master, itemTotal, rawKills);
            multikill = RunTracker.BestMultikill(report, info.master);

            string peakName;
            Color peak;
            // Peak name and colour are kept only when the tracker reports a peak.
            if (RunTracker.PeakDifficulty(report, out peakName, out peak))
            {
                peakDifficulty = Clean(Language.GetString(peakName)).ToUpperInvariant();
                peakColor = peak;
            }

            // Died on a stage: say which one
            if (dead && stages.Count > 0 && !string.IsNullOrEmpty(stages[stages.Count - 1].name))
                deathPlace = deathPlace + "  ·  " + Clean(stages[stages.Count - 1].name);
        }

        // ---- Who the run was against ----

        private void ReadEnemies(RunReport.PlayerInfo info)
        {
            if (info.statSheet == null) return;
            enemyTypes = Collect(info.statSheet, PerBodyStatDef.killsAgainst, topKills, 4);
            Collect(info.statSheet, PerBodyStatDef.damageTakenFrom, nemeses, 3);
        }

        // Every species the stat sheet has a count for, biggest value first, up to max of them on the card
        private static int Collect(StatSheet stats, PerBodyStatDef perBody, List<CardEnemy> target, int max)
        {
            if (perBody == null) return 0;
            List<CardEnemy> all = new List<CardEnemy>();
            // Every body index in the catalog is checked, including bodies with no per-body stat.
            for (int i = 0; i < BodyCatalog.bodyCount; i++)
            {
                StatDef def = perBody.FindStatDef((BodyIndex)i);
                if (def == null) continue;
                // Some per-body stats are kept as doubles, others as whole numbers
                ulong value = def.dataType == StatDataType.Double
                    ? (ulong)Math.Max(0d, stats.GetStatValueDouble(def))
                    : stats.GetStatValueULong(def);
                if (value == 0) continue;

                CharacterBody body = BodyCatalog.GetBodyPrefabBodyComponent((BodyIndex)i);
                // Display name, not the internal name: “Void Jailer”, not “VoidMegaCrabBody”
                string name = body != null ? Clean(Language.GetString(body.baseNameToken)) : BodyCatalog.GetBodyName((BodyIndex)i);

                // Different bodies can share a display name; one entry per name, the rest added up
                CardEnemy existing = all.Find(b => b.name == name);
                // Entries are merged by display name, so two bodies sharing a name add their
                // values into one entry.
                if (existing != null) existing.value += value;
                else all.Add(new CardEnemy { name = name, value = value, portrait = body != null ? body.portraitIcon : null });
            }
            // Descending by value; List.Sort is not stable, so the order among equal values is not
            // fixed.
            all.Sort((a, b) => b.value.CompareTo(a.value));
            for (int i = 0; i < all.Count && i < max; i++) target.Add(all[i]);
            return all.Count;
        }

        // ---- Everyone in it, when the run was played as a group ----

        private void ReadSquad(RunReport report, RunReport.PlayerInfo self)
        {
            // A solo run leaves squad empty.
            if (report.playerInfoCount < 2) return;

            for (int i = 0; i < report.playerInfoCount; i++)
            {
                RunReport.PlayerInfo info = report.GetPlayerInfo(i);
                if (info == null) continue;
                squad.Add(new CardPlayer
                {
                    name = info.name ?? "",
                    damage = info.statSheet != null ? Stat(info.statSheet, "totalDamageDealt") : 0,
                    self = info == self
                });
            }
            // Ordered by total damage dealt, highest first; a player without a sheet counts as 0.
            squad.Sort((a, b) => b.damage.CompareTo(a.damage));
            // Four on the card; whoever ran it is in that four wherever they came
            if (squad.Count > 4)
            {
                int selfAt = squad.FindIndex(p => p.self);
                // Example: with six players and the reader sixth by damage (index 5), index 3 is
                // overwritten with the reader before the list is cut to four.
                if (selfAt > 3) squad[3] = squad[selfAt];
                squad.RemoveRange(4, squad.Count - 4);
            }
        }

        // ---- Title: the first rule the run fits ----

        private void PickTitle()
        {
            // Each rule returns on its first match, so the order of the checks below sets which
            // title wins.
            if (!hasStats) return;

            double minutes = seconds / 60d;

            // Needs a death with no stages cleared inside five minutes (300 s).
            if (dead && stagesCleared == 0 && seconds < 300) { Title("DEAD ON ARRIVAL", "down on stage 1 after " + time); return; }
            // The two-minute floor keeps a very short run from counting as untouchable.
            if (rawDamageTaken == 0 && seconds >= 120) { Title("UNTOUCHABLE", "took 0 damage all run"); return; }
            if (biggestStack >= 10) { Title("ONE-TRICK", biggestStack + "x " + biggestStackName); return; }
            if (itemTotal >= 80) { Title("HOARDER", itemTotal + " items carried"); return; }
            if (rawMinionDamage > rawDamage && rawMinionDamage > 0)
            {
                // The share is of combined damage: minions 300 and own 100 give 100 * 300 / 400 =
                // 75%.
                Title("DRONE COMMANDER", "minions dealt " + (100UL * rawMinionDamage / (rawMinionDamage + rawDamage)) + "% of the damage");
                return;
            }
            if (lunarCount >= 5) { Title("LUNATIC", lunarCount + " lunar items"); return; }
            if (voidCount >= 6) { Title("VOID TOUCHED", voidCount + " void items"); return; }
            // Average time per cleared stage under 3:30: 5 stages in 900 s gives "3:00 per stage".
            if (stagesCleared >= 5 && seconds / stagesCleared < 210) { Title("SPEEDRUNNER", FormatTime(seconds / stagesCleared) + " per stage"); return; }
            if (seconds >= 3600) { Title("MARATHON", time + " on the clock"); return; }
            // Example: 1200 kills in 10 minutes is 120 per minute, over the 60 needed.
            if (minutes >= 2 && rawKills / minutes >= 60) { Title("EXTERMINATOR", Math.Round(rawKills / minutes) + " kills per minute"); return; }
            if (rawPurchases == 0 && stagesCleared >= 2) { Title("MINIMALIST", "0 purchases"); return; }
            if (win) { Title("ESCAPEE", "made it off the planet"); return; }
            // The fallback title when no other rule fits, with "stage" singular only for exactly
            // one.
            Title("LOST IN TRANSIT", stagesCleared == 1 ? "1 stage cleared" : stagesCleared + " stages cleared");
        }

        // Numeric stat value by name; 0 when there is no sheet or no such stat
        private double Number(string name)
        {
            // Whole-number and double stats both come back as a double, and a missing stat reads
            // 0.
            StatDef def = sheet != null ? StatDef.Find(name) : null;
            if (def == null) return 0;
            return def.dataType == StatDataType.Double ? sheet.GetStatValueDouble(def) : sheet.GetStatValueULong(def);
        }

        // ---- Highlights: the run's top stat sentences ----

        private void PickHighlights()
        {
            // The three biggest stacks of two or more
            List<CardItem> top = new List<CardItem>(items);
            // items also holds equipment, which always has count 1 and so is removed here.
            top.RemoveAll(i => i.count < 2);
            top.Sort((a, b) => b.count.CompareTo(a.count));
            // Top stacks are set even without a stat sheet; only the sentences below need one.
            for (int i = 0; i < top.Count && i < 3; i++) topStacks.Add(top[i]);

            if (!hasStats) return;

            double minutes = seconds / 60d;

            // Most of one item at once
            if (biggestStack >= 3) Highlight(biggestStack + "x", biggestStackName);

            // Kills per minute
            if (seconds >= 20 && rawKills > 0) Highlight(Compact((ulong)Math.Round(rawKills / minutes)), "kills per minute");

            // Distance travelled
            double distance = Number("totalDistanceTraveled");
            // Below 100 nothing is shown; 2345 prints "2.3 km" and 450 prints "450 m".
            if (distance >= 100)
                Highlight(distance >= 1000 ? (distance / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " km" : Math.Round(distance) + " m", "travelled");

            // Kinds of enemy killed
            if (enemyTypes >= 2) Highlight(enemyTypes.ToString(), "kinds of enemy killed");

            // Teleporter bosses
            double bosses = Number("totalTeleporterBossKillsWitnessed");
            // Singular or plural label chosen from the whole count.
            if (bosses >= 1) Highlight(Compact((ulong)bosses), bosses >= 2 ? "teleporter bosses down" : "teleporter boss down");

            // Damage per second: raw damage dealt over the run
            if (seconds >= 20 && rawDamage > 0) Highlight(Compact((ulong)Math.Round(rawDamage / seconds)), "damage per second");

            double lunar = Number("totalLunarPurchases");
            if (lunar >= 1) Highlight(Compact((ulong)lunar), lunar >= 2 ? "lunar deals" : "lunar deal");

            double blood = Number("totalBloodPurchases");
            if (blood >= 1) Highlight(Compact((ulong)blood), blood >= 2 ? "times paid in blood" : "time paid in blood");

            // Drones and turrets are added together under one label.
            double drones = Number("totalDronesPurchased") + Number("totalTurretsPurchased");
            if (drones >= 1) Highlight(Compact((ulong)drones), drones >= 2 ? "drones bought" : "drone bought");

            // Healed against damage taken
            if (rawDamageTaken > 0 && rawHealed >= rawDamageTaken * 2)
                Highlight(((double)rawHealed / rawDamageTaken).ToString("0.#", CultureInfo.InvariantCulture) + "x", "healed vs damage taken");

            // Seconds between picking up items
            if (itemTotal >= 5 && seconds >= 20) Highlight(Math.Max(1, (int)Math.Round(seconds / itemTotal)) + " s", "per item picked up");
        }

        /// <summary>
        /// Highlights keep the order they are added in above.
        /// </summary>
        private void Highlight(string value, string label)
        {
            highlights.Add(new KeyValuePair<string, string>(value, label));
        }

        private void Title(string name, string reason)
        {
            title = name;
            titleReason = reason;
        }

        /// <summary>
        /// Filled by AddItem as items are read and used by PickTitle and PickHighlights.
        /// </summary>
        private string biggestStackName = "";
        private int lunarCount;
        private int voidCount;
        private int biggestStack;

        // Stats the card already shows elsewhere
        private static readonly HashSet<string> AlreadyShown = new HashSet<string>
        {
            "totalTimeAlive", "totalStagesCompleted", "highestLevel", "totalDeaths", "totalKills",
            "totalDamageDealt", "goldCollected", "totalGoldCollected", "highestDamageDealt",
            "totalDamageTaken", "totalHealthHealed", "totalEliteKills", "totalMinionDamageDealt", "totalPurchases"
        };

        // The game's figure format: figures under 10000 as-is, then abbreviated
        internal static string Compact(ulong value)
        {
            // Under 10000 the full number is printed with thousands separators: 9999 gives
            // "9,999".
            if (value < 10000) return value.ToString("N0", CultureInfo.InvariantCulture);
            double n = value;
            string[] suffix = { "K", "M", "B", "T", "Qa", "Qi" };
            int s = -1;
            // Each step divides by 1000: 12345 gives 12.345 and "K", so "12.3K"; the suffix list
            // ends at Qi.
            while (n >= 1000 && s < suffix.Length - 1) { n /= 1000; s++; }
            // From 100 up no decimal is kept, so 123456 prints "123K".
            return n.ToString(n >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture) + suffix[s];
        }

        // h:mm:ss, or m:ss under an hour
        internal static string FormatTime(double seconds)
        {
            // Negative, NaN and infinite inputs all print as "0:00".
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = 0;
            long total = (long)Math.Floor(seconds);
            // Example: 3725 s splits into 1 h, 2 m, 5 s and prints "1:02:05"; 125 s prints "2:05".
            long h = total / 3600, m = (total / 60) % 60, s = total % 60;
            return h > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", h, m, s)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", m, s);
        }

        // Strips the game's rich-text tags (<style=cSub>, <color>, <br> and the like).
        internal static string Clean(string text)
        {
            // The lazy pattern removes each tag on its own, so "<style=cSub>Huntress</style>"
            // becomes "Huntress"; null gives "".
            return string.IsNullOrEmpty(text) ? "" : Regex.Replace(text, @"<.*?>", "").Trim();
        }
    }
}
