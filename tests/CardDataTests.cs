/*
 * Tests CardData.From and its static helpers by building RunReport objects in memory, filling stat
 * sheets from "name=value" text, and checking the title, highlights, squad, top kills, items,
 * killer and result the card derives. The constructor lays out StandInGame and loads the plugin
 * before any catalog is read, and every helper below relies on it. Report builds a one-player run
 * from Player and Sheet. Card and Title read back what CardData.From gives for player 0 with no
 * panel.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Stats;
using RunCard.Example;
using UnityEngine;
using Xunit;

namespace RunCard.Tests
{
    // The card's rules, read through CardData.From on reports built in the stand-in game
    public class CardDataTests
    {
        /// <summary>
        /// Holds the survivor, item, body and equipment indices that the helpers and facts build
        /// reports from; it is created only after LoadPlugin.
        /// </summary>
        private readonly StandInGame game;

        /// <summary>
        /// xUnit creates a fresh instance for each fact, so this setup runs before every test,
        /// always in the order LayOut, LoadPlugin, then StandInGame.
        /// </summary>
        public CardDataTests()
        {
            StandInGame.LayOut(Path.Combine(Path.GetTempPath(), "runcard-tests"));
            StandInGame.LoadPlugin();
            game = new StandInGame();
        }

        // One player on the stand-in survivor. Stats are "name=value" pairs; damage taken and
        // purchases start at 1 so that UNTOUCHABLE and MINIMALIST only fit when asked for.
        private RunReport Report(float seconds, string stats = "", bool win = false, bool dead = false, params (ItemIndex item, int count)[] items)
        {
            // The game ending is always set, so facts can later change its ending token or default
            // killer on the same report.
            var report = new RunReport { runStopwatchValue = seconds, gameEnding = new GameEndingDef { isWin = win } };
            // The default pairs come first and Sheet sets values in order, so a caller's
            // "totalDamageTaken=0" overwrites the default 1.
            report.AddPlayerInfo(Player("Player", Sheet("totalDamageTaken=1 totalPurchases=1 " + stats), dead, items));
            return report;
        }

        private RunReport.PlayerInfo Player(string name, StatSheet sheet, bool dead = false, params (ItemIndex item, int count)[] items)
        {
            // Sized to the whole item catalog so any index fits, and items not listed stay at 0;
            // an item listed twice keeps its last count here but appears twice in the acquisition
            // order.
            var stacks = new int[ItemCatalog.itemCount];
            foreach (var (item, count) in items) stacks[(int)item] = count;
            return new RunReport.PlayerInfo { name = name, bodyIndex = game.survivor, statSheet = sheet, isDead = dead, itemAcquisitionOrder = items.Select(i => i.item).ToArray(), itemStacks = stacks };
        }

        private static StatSheet Sheet(string stats)
        {
            var sheet = new StatSheet();
            // Empty entries are dropped, so leading or doubled spaces are harmless; a pair with no
            // '=' fails on kv[1] with an index error.
            foreach (string pair in stats.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=');
                // Parsed with the invariant culture, so "1.5" reads the same under any system
                // locale.
                sheet.SetStatValue(StatDef.Find(kv[0]), double.Parse(kv[1], CultureInfo.InvariantCulture));
            }
            return sheet;
        }

        /// <summary>
        /// A null panel means the killer can only come from the report itself.
        /// </summary>
        private static CardData Card(RunReport report, int player = 0) => CardData.From(report, player, null);

        private static string Title(RunReport report)
        {
            CardData card = Card(report);
            // With no title and no reason this yields ": ", the case checked at the end of the
            // first fact.
            return card.title + ": " + card.titleReason;
        }

        [Fact]
        public void TitleIsTheFirstRuleTheRunFits()
        {
            // Nine lunar kinds of nine each: 81 items, no stack of ten
            var lunar = Enumerable.Range(0, 9).Select(i => (StandInGame.Item("LUNAR_" + i, "Lunar " + i, ItemTier.Lunar, Color.white), 9)).ToArray();
            // A single lunar kind at 5: too few items for HOARDER, but enough to count as lunar
            // items.
            var fiveLunar = new[] { (lunar[0].Item1, 5) };

            // Dead early and untouched: the earlier rule wins
            Assert.Equal("DEAD ON ARRIVAL: down on stage 1 after 3:20", Title(Report(200, "totalDamageTaken=0", dead: true)));
            Assert.Equal("UNTOUCHABLE: took 0 damage all run", Title(Report(4000, "totalDamageTaken=0 totalStagesCompleted=3")));
            // Ten syringes on top of the 81 lunar items make both ONE-TRICK and HOARDER fit, and
            // ONE-TRICK is expected.
            Assert.Equal("ONE-TRICK: 10x Soldier's Syringe", Title(Report(300, "", false, false, lunar.Append((game.syringe, 10)).ToArray())));
            // Minions dealt 300 of 400 here, so DRONE COMMANDER would also fit, but HOARDER comes
            // first.
            Assert.Equal("HOARDER: 81 items carried", Title(Report(300, "totalMinionDamageDealt=300 totalDamageDealt=100", false, false, lunar)));
            // 300 minion damage against 100 other damage is 300 / (300 + 100) = 75%.
            Assert.Equal("DRONE COMMANDER: minions dealt 75% of the damage", Title(Report(300, "totalMinionDamageDealt=300 totalDamageDealt=100", false, false, fiveLunar)));
            Assert.Equal("LUNATIC: 5 lunar items", Title(Report(900, "totalStagesCompleted=5", false, false, fiveLunar)));
            // 900 s over 5 stages is 3:00 a stage; 3700 s over 18 would also be a MARATHON
            Assert.Equal("SPEEDRUNNER: 3:00 per stage", Title(Report(900, "totalStagesCompleted=5")));
            // 3700 / 18 is about 205.6 s, which shows as 3:25.
            Assert.Equal("SPEEDRUNNER: 3:25 per stage", Title(Report(3700, "totalStagesCompleted=18")));
            // 3600 kills in 60 minutes is 60 a minute, but MARATHON comes before EXTERMINATOR.
            Assert.Equal("MARATHON: 1:00:00 on the clock", Title(Report(3600, "totalKills=3600")));
            // 120 kills in 2 minutes is 60 a minute; with zero purchases this run also fits
            // MINIMALIST, which ranks below.
            Assert.Equal("EXTERMINATOR: 60 kills per minute", Title(Report(120, "totalKills=120 totalPurchases=0 totalStagesCompleted=2", win: true)));
            Assert.Equal("MINIMALIST: 0 purchases", Title(Report(600, "totalPurchases=0 totalStagesCompleted=2", win: true)));
            Assert.Equal("ESCAPEE: made it off the planet", Title(Report(600, "totalStagesCompleted=2", win: true)));
            // One stage against two checks the singular and plural wording.
            Assert.Equal("LOST IN TRANSIT: 1 stage cleared", Title(Report(600, "totalStagesCompleted=1 totalPurchases=0")));
            Assert.Equal("LOST IN TRANSIT: 2 stages cleared", Title(Report(600, "totalStagesCompleted=2")));

            // No stat sheet, no title
            RunReport bare = Report(600);
            bare.GetPlayerInfo(0).statSheet = null;
            Assert.Equal(": ", Title(bare));
        }

        [Fact]
        public void HighlightsSayOneOrMany()
        {
            // Turns each highlight pair into "key value" text so the whole list can be compared at
            // once.
            string[] Highlights(RunReport report) => Card(report).highlights.Select(h => h.Key + " " + h.Value).ToArray();

            // 600 kills in 10 minutes is 60 a minute and 60000 damage over 600 s is 100 a second;
            // every count of 1 takes the singular form.
            Assert.Equal(new[]
            {
                "60 kills per minute", "250 m travelled", "1 teleporter boss down", "100 damage per second",
                "1 lunar deal", "1 time paid in blood", "1 drone bought"
            }, Highlights(Report(600, "totalKills=600 totalDistanceTraveled=250 totalTeleporterBossKillsWitnessed=1 totalDamageDealt=60000 "
                + "totalLunarPurchases=1 totalBloodPurchases=1 totalDronesPurchased=1")));

            // 1500 m shows as 1.5 km, one drone plus one turret counts as 2 drones, 300 healed
            // over 100 taken is 3x, and 5 items in 600 s is 120 s each; the Crowbar stack of 3 is
            // named over 2 syringes.
            Assert.Equal(new[]
            {
                "3x Crowbar", "1.5 km travelled", "2 teleporter bosses down", "2 lunar deals", "2 times paid in blood", "2 drones bought",
                "3x healed vs damage taken", "120 s per item picked up"
            }, Highlights(Report(600, "totalDistanceTraveled=1500 totalTeleporterBossKillsWitnessed=2 totalLunarPurchases=2 totalBloodPurchases=2 "
                + "totalDronesPurchased=1 totalTurretsPurchased=1 totalDamageTaken=100 totalHealthHealed=300", false, false, (game.syringe, 2), (game.crowbar, 3))));
        }

        [Fact]
        public void FiguresTimesAndTextAreFormattedAtTheirBoundaries()
        {
            // 9999 keeps a thousands separator, 12345 gets one decimal as 12.3K, 123456 drops it
            // as 123K, and 1234567 becomes 1.2M.
            Assert.Equal("9,999", CardData.Compact(9999));
            Assert.Equal("10K", CardData.Compact(10000));
            Assert.Equal("12.3K", CardData.Compact(12345));
            Assert.Equal("123K", CardData.Compact(123456));
            Assert.Equal("1.2M", CardData.Compact(1234567));

            // Fractions are cut rather than rounded, hours appear from 3600 s, and negative or NaN
            // input gives 0:00.
            Assert.Equal("0:59", CardData.FormatTime(59.9));
            Assert.Equal("59:59", CardData.FormatTime(3599));
            Assert.Equal("1:00:00", CardData.FormatTime(3600));
            Assert.Equal("0:00", CardData.FormatTime(-5));
            Assert.Equal("0:00", CardData.FormatTime(double.NaN));

            // Rich-text tags are removed and the ends trimmed; null comes back empty.
            Assert.Equal("Fall Damage", CardData.Clean("  <style=cSub>Fall <color=red>Damage</color></style> "));
            Assert.Equal("", CardData.Clean(null));
        }

        [Fact]
        public void SquadKeepsTheTopFourByDamageWithThePlayerInIt()
        {
            var report = new RunReport();
            int[] damage = { 10, 60, 30, 50, 20, 40 };
            // Sorted by damage the order is P1 60, P3 50, P5 40, P2 30, P4 20, P0 10.
            for (int i = 0; i < damage.Length; i++) report.AddPlayerInfo(Player("P" + i, Sheet("totalDamageDealt=" + damage[i])));
            // The viewing player is marked with "*".
            string Squad(int self) => string.Join(" ", Card(report, self).squad.Select(p => p.name + (p.self ? "*" : "") + "=" + p.damage));

            // Sorted fifth, the player takes fourth place
            Assert.Equal("P1=60 P3=50 P5=40 P4*=20", Squad(4));
            // Already fourth, nobody moves
            Assert.Equal("P1=60 P3=50 P5=40 P2*=30", Squad(2));

            // A run with one player has an empty squad.
            Assert.Empty(Card(Report(600, "totalDamageDealt=100")).squad);
        }

        [Fact]
        public void EnemiesSharingANameAreMergedAndTheBiggestKept()
        {
            // This body shares the display name "Lemurian" with game.lemurian, so their 5 and 4
            // kills merge into 9.
            BodyIndex elder = StandInGame.Body("LemurianBody2", "LEMURIAN_BODY_NAME", "Lemurian", Color.white);
            BodyIndex wisp = StandInGame.Body("WispBody", "WISP_BODY_NAME", "Wisp", Color.white);
            // The tagged name is cleaned to "Golem" before display.
            BodyIndex golem = StandInGame.Body("GolemBody", "GOLEM_BODY_NAME", "<color=grey>Golem</color>", Color.white);
            BodyIndex imp = StandInGame.Body("ImpBody", "IMP_BODY_NAME", "Imp", Color.white);
            RunReport report = Report(600);
            StatSheet sheet = report.GetPlayerInfo(0).statSheet;
            foreach (var (body, kills) in new[] { (game.lemurian, 5UL), (elder, 4UL), (game.beetle, 7UL), (wisp, 3UL), (golem, 2UL), (imp, 1UL) })
                sheet.SetStatValue(PerBodyStatDef.killsAgainst.FindStatDef(body), kills);

            CardData card = Card(report);
            Assert.Equal("Lemurian=9 Beetle=7 Wisp=3 Golem=2", string.Join(" ", card.topKills.Select(e => e.name + "=" + e.value)));
            // Every kind killed counts, not only the four shown
            Assert.Contains(new System.Collections.Generic.KeyValuePair<string, string>("5", "kinds of enemy killed"), card.highlights);
        }

        [Fact]
        public void ItemsGoRarestFirstBehindTheEquipment()
        {
            // itemTotal is 3 + 1 + 2 + 1 = 7, leaving out the 2 hidden items.
            RunReport report = Report(600, "", false, false, (game.syringe, 3), (game.hiddenItem, 2), (game.behemoth, 1), (game.crowbar, 2), (game.ukulele, 1));
            // The empty first slot is skipped; only the fuel cell appears, first in the list with
            // a count of 1.
            report.GetPlayerInfo(0).equipment = new[] { EquipmentIndex.None, game.fuelCell };
            CardData card = Card(report);

            // Maps an icon back to a display name by matching sprites against the equipment and
            // item catalogs.
            string Name(Sprite icon) => icon == EquipmentCatalog.GetEquipmentDef(game.fuelCell).pickupIconSprite ? "Fuel Cell"
                : Language.GetString(Enumerable.Range(0, ItemCatalog.itemCount).Select(i => ItemCatalog.GetItemDef((ItemIndex)i)).First(d => d.pickupIconSprite == icon).nameToken);
            Assert.Equal("Fuel Cell=1 Brilliant Behemoth=1 Ukulele=1 Soldier's Syringe=3 Crowbar=2", string.Join(" ", card.items.Select(i => Name(i.icon) + "=" + i.count)));
            Assert.Equal(7, card.itemTotal);
            // One Behemoth, one Ukulele, then 3 syringes and 2 crowbars make 5 in the last tier.
            Assert.Equal(new[] { 1, 1, 5 }, card.tiers.Select(t => t.count).ToArray());
        }

        [Fact]
        public void KillerComesFromTheBodyElseFromThePanel()
        {
            // Dead after 2 stages cleared, so the place of death begins with "Stage 3".
            RunReport report = Report(600, "totalStagesCompleted=2", dead: true);
            var panel = StandInGame.ShowReport(report);
            // The label text carries a prefix and a color tag; only "Fall Damage" should reach the
            // card.
            panel.killerBodyLabel.text = "Killed By: <color=red>Fall Damage</color>";

            CardData card = CardData.From(report, 0, panel);
            Assert.Equal("Fall Damage", card.killer);
            Assert.StartsWith("Stage 3", card.deathPlace);

            // The ending's default killer, then the report's own killer body, win over the label
            report.gameEnding.defaultKillerOverride = BodyCatalog.GetBodyPrefab(game.lemurian);
            Assert.Equal("Lemurian", CardData.From(report, 0, panel).killer);
            report.GetPlayerInfo(0).killerBodyIndex = game.beetle;
            card = CardData.From(report, 0, panel);
            Assert.Equal("Beetle", card.killer);
            // The portrait comes from the same body the killer name came from.
            Assert.Same(BodyCatalog.GetBodyPrefabBodyComponent(game.beetle).portraitIcon, card.killerPortrait);
        }

        [Fact]
        public void EndingWordReplacesTheResultOnlyWhenShortAndTranslated()
        {
            string Result(bool win, string token)
            {
                RunReport report = Report(600, win: win);
                report.gameEnding.endingTextToken = token;
                return Card(report).result;
            }

            // A short translated ending is stripped of tags and uppercased; an untranslated token
            // falls back to VICTORY, and a loss shows DEFEAT with ENDING_LONG or a null token.
            Language.SetString("ENDING_SHORT", "<style=cIsHealth>Escaped the planet</style>");
            Language.SetString("ENDING_LONG", "Escaped the planet!");
            Assert.Equal("ESCAPED THE PLANET", Result(true, "ENDING_SHORT"));
            Assert.Equal("VICTORY", Result(true, "ENDING_UNTRANSLATED"));
            Assert.Equal("DEFEAT", Result(false, "ENDING_LONG"));
            Assert.Equal("DEFEAT", Result(false, null));
        }
    }
}
