// Stand-in for the game's own assembly (Assembly-CSharp): only the members RunCard calls, plus the
// few a host needs to drive them (register content, start a run and a stage, give items, score kills).
// Names and shapes follow the game's; what they return is whatever the host put in.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ArtifactIndex { None = -1 }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }

    // Host side: puts every catalog, the language and the player list back to empty between runs
    // of a test. Event subscribers stay, since a plug-in subscribes once per process.
    public static class RoR2Host
    {
        public static void Reset()
        {
            Language.strings.Clear();
            BodyCatalog.bodies.list.Clear();
            ItemCatalog.items.list.Clear();
            EquipmentCatalog.equipment.list.Clear();
            ArtifactCatalog.artifacts.list.Clear();
            DifficultyCatalog.difficulties.list.Clear();
            SurvivorCatalog.survivors.Clear();
            ItemTierCatalog.tiers.Clear();
            ColorCatalog.colors.Clear();
            StatDef.ResetToBuiltIn();
            PlayerCharacterMasterController.list.Clear();
            Run.instance = null;
        }
    }

    // A catalog's defs; an index is a def's place in the list.
    internal class Registry<T> where T : class
    {
        public readonly List<T> list = new List<T>();
        public int Add(T def) { list.Add(def); return list.Count - 1; }
        public T Get(int index) { return index >= 0 && index < list.Count ? list[index] : null; }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        // Host side
        public static void SetString(string token, string text) { strings[token] = text; }
        // A token with no string comes back as itself, as in the game.
        public static string GetString(string token)
        {
            string text;
            return token != null && strings.TryGetValue(token, out text) ? text : token;
        }
    }

    public static class BodyCatalog
    {
        internal static readonly Registry<GameObject> bodies = new Registry<GameObject>();
        public static int bodyCount { get { return bodies.list.Count; } }
        // Host side: the prefab's name is the body name; its per-body stats are made with it.
        public static BodyIndex Register(GameObject prefab)
        {
            PerBodyStatDef.RegisterBody(prefab.name);
            return (BodyIndex)bodies.Add(prefab);
        }
        public static GameObject GetBodyPrefab(BodyIndex index) { return bodies.Get((int)index); }
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex index)
        {
            GameObject prefab = GetBodyPrefab(index);
            return prefab != null ? prefab.GetComponent<CharacterBody>() : null;
        }
        public static string GetBodyName(BodyIndex index)
        {
            GameObject prefab = GetBodyPrefab(index);
            return prefab != null ? prefab.name : null;
        }
    }

    public class SurvivorDef
    {
        public GameObject bodyPrefab;
        public Color primaryColor;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        public static void Register(SurvivorDef def) { survivors.Add(def); }
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body)
        {
            return survivors.Find(s => s.bodyPrefab != null && s.bodyPrefab == body);
        }
    }

    public class ItemDef
    {
        public string nameToken;
        public ItemTier tier;
        public bool hidden;
        public Sprite pickupIconSprite;
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public static class ItemCatalog
    {
        internal static readonly Registry<ItemDef> items = new Registry<ItemDef>();
        public static ItemIndex Register(ItemDef def) { return def.itemIndex = (ItemIndex)items.Add(def); }
        public static int itemCount { get { return items.list.Count; } }
        public static ItemDef GetItemDef(ItemIndex index) { return items.Get((int)index); }
    }

    public class ItemTierDef
    {
        public ItemTier tier;
        public ColorCatalog.ColorIndex colorIndex;
        public Texture bgIconTexture;
    }

    public static class ItemTierCatalog
    {
        internal static readonly Dictionary<ItemTier, ItemTierDef> tiers = new Dictionary<ItemTier, ItemTierDef>();
        public static void Register(ItemTierDef def) { tiers[def.tier] = def; }
        public static ItemTierDef GetItemTierDef(ItemTier tier)
        {
            ItemTierDef def;
            return tiers.TryGetValue(tier, out def) ? def : null;
        }
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, BossItem, VoidItem, Equipment }
        // The host's colours; white where it set none
        internal static readonly Dictionary<ColorIndex, Color> colors = new Dictionary<ColorIndex, Color>();
        public static void SetColor(ColorIndex index, Color color) { colors[index] = color; }
        public static Color GetColor(ColorIndex index)
        {
            Color color;
            return colors.TryGetValue(index, out color) ? color : Color.white;
        }
    }

    public class EquipmentDef
    {
        public Sprite pickupIconSprite;
        public Texture bgIconTexture;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public static class EquipmentCatalog
    {
        internal static readonly Registry<EquipmentDef> equipment = new Registry<EquipmentDef>();
        public static EquipmentIndex Register(EquipmentDef def) { return def.equipmentIndex = (EquipmentIndex)equipment.Add(def); }
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) { return equipment.Get((int)index); }
    }

    public class ArtifactDef
    {
        public Sprite smallIconSelectedSprite;
        public AssetReferenceT<Sprite> smallIconSelectedReference;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
    }

    public static class ArtifactCatalog
    {
        internal static readonly Registry<ArtifactDef> artifacts = new Registry<ArtifactDef>();
        public static ArtifactIndex Register(ArtifactDef def) { return def.artifactIndex = (ArtifactIndex)artifacts.Add(def); }
        public static ArtifactDef GetArtifactDef(ArtifactIndex index) { return artifacts.Get((int)index); }
    }

    public class DifficultyDef
    {
        public string nameToken;
        public Color color;
        public Sprite iconSprite;
        public Sprite GetIconSprite() { return iconSprite; }
    }

    public static class DifficultyCatalog
    {
        internal static readonly Registry<DifficultyDef> difficulties = new Registry<DifficultyDef>();
        // Registered in order, the first three are Easy, Normal and Hard.
        public static DifficultyIndex Register(DifficultyDef def) { return (DifficultyIndex)difficulties.Add(def); }
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) { return difficulties.Get((int)index); }
    }

    // One choice of one rule: a difficulty, or an artifact "On" or "Off"
    public class RuleChoiceDef
    {
        public string localName;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
    }

    public class RuleBook
    {
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public DifficultyIndex FindDifficulty()
        {
            RuleChoiceDef choice = choices.Find(c => c != null && c.difficultyIndex != DifficultyIndex.Invalid);
            return choice != null ? choice.difficultyIndex : DifficultyIndex.Invalid;
        }
    }

    public class SceneDef
    {
        public string nameToken;
    }

    public class GameEndingDef
    {
        public bool isWin;
        public string endingTextToken;
        public Color foregroundColor;
        public GameObject defaultKillerOverride;
    }

    public class Inventory
    {
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        private readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        public int GetItemCountPermanent(ItemIndex index)
        {
            int count;
            return counts.TryGetValue(index, out count) ? count : 0;
        }
        // Host side: an item joins the pickup order the first time it is held.
        public void GiveItem(ItemIndex index, int count = 1)
        {
            if (count <= 0) return;
            int held = GetItemCountPermanent(index);
            if (held == 0) itemAcquisitionOrder.Add(index);
            counts[index] = held + count;
        }
    }

    public class BodyLoadoutManager
    {
        private readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();
        // Host side
        public void SetSkillVariant(BodyIndex body, int slot, uint variant) { variants[(body, slot)] = variant; }
        public uint GetSkillVariant(BodyIndex body, int slot)
        {
            uint variant;
            return variants.TryGetValue((body, slot), out variant) ? variant : 0u;
        }
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory = new Inventory();
        public Loadout loadout = new Loadout();
        // Host side: the body in play, if any
        public GameObject bodyInstanceObject;
        public CharacterBody GetBody()
        {
            return bodyInstanceObject != null ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        // Kills less than a second apart, as the game counts them
        public int multiKillCount { get; private set; }
        private float multiKillTimer;

        // Host side: the body just killed this many
        public void AddMultiKill(int kills)
        {
            multiKillCount += kills;
            multiKillTimer = 1f;
        }

        private void Update()
        {
            if (multiKillCount == 0) return;
            multiKillTimer -= Time.deltaTime;
            if (multiKillTimer <= 0f) multiKillCount = 0;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        internal static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();
        public CharacterMaster master { get { return GetComponent<CharacterMaster>(); } }
        /// <summary>
        /// Joins the list on Awake and leaves on destroy, so a disabled controller stays in
        /// instances; the game adds and removes on enable and disable.
        /// </summary>
        private void Awake() { list.Add(this); }
        private void OnDestroy() { list.Remove(this); }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; internal set; }
        public static event Action<Run> onRunStartGlobal;
        public ulong seed;
        public float ambientLevel = 1f;
        private float runStopwatch;
        private readonly Guid uniqueId = Guid.NewGuid();

        public Guid GetUniqueId() { return uniqueId; }
        public float GetRunStopwatch() { return runStopwatch; }
        // Host side
        public void SetRunStopwatch(float seconds) { runStopwatch = seconds; }

        private void Awake() { instance = this; }
        private void Start() { onRunStartGlobal?.Invoke(this); }
        /// <summary>
        /// Grows by every frame's time with no pause, whereas the game's run stopwatch can be
        /// paused.
        /// </summary>
        private void Update() { runStopwatch += Time.deltaTime; }
        private void OnDestroy()
        {
            if (ReferenceEquals(instance, this)) instance = null;
        }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;
        public SceneDef sceneDef;
        private void Start() { onStageStartGlobal?.Invoke(this); }
    }

    public class RunReport
    {
        public Guid runGuid;
        public ulong seed;
        public DateTime snapshotTimeUtc;
        public RuleBook ruleBook;
        public float runStopwatchValue;
        public GameEndingDef gameEnding;
        private readonly List<PlayerInfo> playerInfos = new List<PlayerInfo>();

        public int playerInfoCount { get { return playerInfos.Count; } }
        // Host side
        public void AddPlayerInfo(PlayerInfo info) { playerInfos.Add(info); }
        public PlayerInfo GetPlayerInfo(int i) { return playerInfos[i]; }
        public PlayerInfo GetPlayerInfoSafe(int i) { return i >= 0 && i < playerInfos.Count ? playerInfos[i] : null; }
        public PlayerInfo FindFirstPlayerInfo() { return playerInfos.Find(p => p != null); }

        public class PlayerInfo
        {
            public string name;
            public BodyIndex bodyIndex = BodyIndex.None;
            public CharacterMaster master;
            public StatSheet statSheet;
            public string finalMessageToken;
            public bool isDead;
            public BodyIndex killerBodyIndex = BodyIndex.None;
            public ItemIndex[] itemAcquisitionOrder = new ItemIndex[0];
            public int[] itemStacks = new int[0];
            public EquipmentIndex[] equipment = new EquipmentIndex[0];
        }
    }
}

namespace RoR2.Stats
{
    public enum StatDataType { ULong, Double }

    public class StatDef
    {
        private static readonly Dictionary<string, StatDef> byName = new Dictionary<string, StatDef>();
        private static readonly List<StatDef> all = new List<StatDef>();
        private static int builtIn;
        public static readonly StatDef totalTimeAlive = Register("totalTimeAlive", StatDataType.Double);

        public readonly string name;
        public readonly StatDataType dataType;
        public readonly string displayToken;

        // The game's own stats, there before any host content
        static StatDef()
        {
            foreach (string name in ("totalStagesCompleted highestLevel totalKills totalDeaths totalDamageDealt totalMinionDamageDealt "
                + "totalDamageTaken totalPurchases totalHealthHealed totalGoldCollected goldCollected highestDamageDealt totalEliteKills "
                + "totalTeleporterBossKillsWitnessed totalLunarPurchases totalBloodPurchases totalDronesPurchased totalTurretsPurchased").Split(' '))
                Register(name, StatDataType.ULong);
            Register("totalDistanceTraveled", StatDataType.Double);
            builtIn = all.Count;
        }

        private StatDef(string name, StatDataType dataType, string displayToken)
        {
            this.name = name;
            this.dataType = dataType;
            this.displayToken = displayToken;
        }

        // Registering a name twice gives back the first def.
        public static StatDef Register(string name, StatDataType dataType, string displayToken = null)
        {
            StatDef def = Find(name);
            if (def != null) return def;
            def = new StatDef(name, dataType, displayToken ?? "STATNAME_" + name.ToUpperInvariant());
            byName[name] = def;
            all.Add(def);
            return def;
        }

        public static StatDef Find(string name)
        {
            StatDef def;
            return name != null && byName.TryGetValue(name, out def) ? def : null;
        }

        internal static void ResetToBuiltIn()
        {
            for (int i = builtIn; i < all.Count; i++) byName.Remove(all[i].name);
            all.RemoveRange(builtIn, all.Count - builtIn);
        }
    }

    // A stat kept per body, one StatDef for each: "killsAgainst.BeetleBody" and so on
    public class PerBodyStatDef
    {
        private static readonly List<PerBodyStatDef> all = new List<PerBodyStatDef>();
        public static readonly PerBodyStatDef killsAgainst = new PerBodyStatDef("killsAgainst");
        public static readonly PerBodyStatDef damageTakenFrom = new PerBodyStatDef("damageTakenFrom");
        private readonly string prefix;

        private PerBodyStatDef(string prefix)
        {
            this.prefix = prefix;
            all.Add(this);
        }

        internal static void RegisterBody(string bodyName)
        {
            foreach (PerBodyStatDef perBody in all) StatDef.Register(perBody.prefix + "." + bodyName, StatDataType.ULong);
        }

        public StatDef FindStatDef(BodyIndex index)
        {
            string body = BodyCatalog.GetBodyName(index);
            return body != null ? StatDef.Find(prefix + "." + body) : null;
        }
    }

    public class StatSheet
    {
        private readonly Dictionary<StatDef, ulong> ulongs = new Dictionary<StatDef, ulong>();
        private readonly Dictionary<StatDef, double> doubles = new Dictionary<StatDef, double>();

        private static V Get<V>(Dictionary<StatDef, V> values, StatDef def)
        {
            V value;
            values.TryGetValue(def, out value);
            return value;
        }

        // Either kind reads as the other when asked, as in the game.
        public ulong GetStatValueULong(StatDef def)
        {
            return def.dataType == StatDataType.ULong ? Get(ulongs, def) : (ulong)Math.Max(0d, Get(doubles, def));
        }

        public double GetStatValueDouble(StatDef def)
        {
            return def.dataType == StatDataType.Double ? Get(doubles, def) : Get(ulongs, def);
        }

        /// <summary>
        /// Plain numbers for every stat. The game formats through each StatDef's own formatter, so
        /// time alive and distance read there as a clock time and a distance.
        /// </summary>
        public string GetStatDisplayValue(StatDef def)
        {
            return def.dataType == StatDataType.ULong
                ? Get(ulongs, def).ToString("N0", CultureInfo.InvariantCulture)
                : Get(doubles, def).ToString("#,0.##", CultureInfo.InvariantCulture);
        }

        // Host side: set a stat, or add to it as the game's stat events do
        public void SetStatValue(StatDef def, ulong value) { if (def.dataType == StatDataType.ULong) ulongs[def] = value; else doubles[def] = value; }
        public void SetStatValue(StatDef def, double value) { if (def.dataType == StatDataType.Double) doubles[def] = value; else ulongs[def] = (ulong)Math.Max(0d, value); }
        /// <summary>
        /// Always adds, whatever the stat. In the game the stat's record type decides, so a maximum
        /// such as highestLevel keeps the larger value instead of summing.
        /// </summary>
        public void PushStatValue(StatDef def, ulong value) { SetStatValue(def, GetStatValueULong(def) + value); }
        public void PushStatValue(StatDef def, double value) { SetStatValue(def, GetStatValueDouble(def) + value); }
    }
}

namespace RoR2.Skills
{
    public class SkillDef
    {
        public Sprite icon;
    }

    public class SkillFamily
    {
        public Variant[] variants = new Variant[0];

        public struct Variant
        {
            public SkillDef skillDef;
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public bool hideInCharacterSelect;
    }
}

namespace RoR2.UI
{
    public class MPButton : UnityEngine.UI.Button { }
    public class HGGamepadInputEvent : MonoBehaviour { }

    public class GameEndReportPanelController : MonoBehaviour
    {
        public MPButton continueButton;
        public TMPro.TextMeshProUGUI resultLabel;
        public TMPro.TextMeshProUGUI killerBodyLabel;
        public GameObject killerPanelObject;
        public UnityEngine.UI.RawImage killerBodyPortraitImage;
        public string[] statsToDisplay = new string[0];
        public DisplayData displayData;

        // Not inlined, so a Harmony patch on it holds at every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDisplayData(DisplayData newDisplayData)
        {
            displayData = newDisplayData;
        }

        public struct DisplayData
        {
            public RunReport runReport;
            public int playerIndex;
        }
    }

    // Keeps the text on its GameObject in the current language
    public class LanguageTextMeshController : MonoBehaviour
    {
        private string tokenValue;
        public string token
        {
            get { return tokenValue; }
            set { tokenValue = value; Apply(); }
        }

        private void Start() { Apply(); }

        /// <summary>
        /// Applied only when the token is set and at Start; the game's controller also refreshes
        /// when the language changes.
        /// </summary>
        private void Apply()
        {
            TMPro.TMP_Text label = GetComponent<TMPro.TMP_Text>();
            if (label != null && tokenValue != null) label.text = Language.GetString(tokenValue);
        }
    }

    public class DifficultyBarController : MonoBehaviour
    {
        public SegmentDef[] segmentDefs = new SegmentDef[0];
        public float levelsPerSegment = 1f;

        public struct SegmentDef
        {
            public string token;
            public Color color;
        }
    }
}
