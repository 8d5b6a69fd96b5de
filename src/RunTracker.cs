using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace RunCard
{
    // What the run report does not keep, watched while the run is played: when each stage began
    // and how many items each player held then, each player's biggest multikill, and the highest
    // difficulty the HUD's bar reached. One run is kept at a time, known by its id, which the host
    // shares with every player (the seed it keeps to itself).

    internal static class RunTracker
    {
        private class StageEntry
        {
            public string name = "";
            public float start;
            // Each player's visible item count when the stage began
            public readonly Dictionary<CharacterMaster, int> items = new Dictionary<CharacterMaster, int>();
        }

        private class Record
        {
            public Guid id;
            public readonly List<StageEntry> stages = new List<StageEntry>();
            public readonly Dictionary<CharacterMaster, int> multikills = new Dictionary<CharacterMaster, int>();
            // -1 until the bar has been seen
            public int peakSegment = -1;
            public string peakToken;
            public Color peakColor;
        }

        private static Record record;
        private static bool subscribed;
        // The HUD's bar, kept so it is not searched for every frame
        private static DifficultyBarController bar;

        public static void Init()
        {
            // Subscribes once, however often it is called.
            if (subscribed) return;
            subscribed = true;
            Run.onRunStartGlobal += OnRunStart;
            Stage.onStageStartGlobal += OnStageStart;
        }

        private static void OnRunStart(Run run)
        {
            // A new run drops whatever the last one left.
            record = new Record { id = run.GetUniqueId() };
        }

        private static void OnStageStart(Stage stage)
        {
            Run run = Run.instance;
            if (run == null) return;
            // A stage with no record of its run, or of another run, starts one.
            if (record == null || record.id != run.GetUniqueId()) record = new Record { id = run.GetUniqueId() };

            StageEntry entry = new StageEntry { start = run.GetRunStopwatch() };
            if (stage != null && stage.sceneDef != null) entry.name = Language.GetString(stage.sceneDef.nameToken) ?? "";
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player != null ? player.master : null;
                if (master != null && master.inventory != null) entry.items[master] = VisibleItems(master.inventory);
            }
            record.stages.Add(entry);
        }

        // Items held, counted as the card counts them: stacks of visible items only
        private static int VisibleItems(Inventory inventory)
        {
            int total = 0;
            foreach (ItemIndex index in inventory.itemAcquisitionOrder)
            {
                if (CardData.IsVisibleItem(index)) total += inventory.GetItemCountPermanent(index);
            }
            return total;
        }

        public static void Poll()
        {
            Run run = Run.instance;
            if (run == null || record == null || record.id != run.GetUniqueId()) return;

            // The game resets a multikill a second after the last kill, so the best one is kept
            // here as it happens.
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player != null ? player.master : null;
                CharacterBody body = master != null ? master.GetBody() : null;
                if (body == null) continue;
                int best;
                record.multikills.TryGetValue(master, out best);
                if (body.multiKillCount > best) record.multikills[master] = body.multiKillCount;
            }

            // The HUD is gone by the time the report shows, so the segment is kept now. The bar
            // stands on segment (ambientLevel - 1) / levelsPerSegment, clamped to the last one.
            if (bar == null)
            {
                DifficultyBarController[] bars = UnityEngine.Object.FindObjectsOfType<DifficultyBarController>();
                bar = bars.Length > 0 ? bars[0] : null;
            }
            if (bar == null || bar.segmentDefs == null || bar.segmentDefs.Length == 0 || bar.levelsPerSegment <= 0) return;
            int segment = Mathf.Clamp((int)((run.ambientLevel - 1f) / bar.levelsPerSegment), 0, bar.segmentDefs.Length - 1);
            if (segment > record.peakSegment)
            {
                record.peakSegment = segment;
                record.peakToken = bar.segmentDefs[segment].token;
                record.peakColor = bar.segmentDefs[segment].color;
            }
        }

        // The report's run only: a record of any other run gives no stages.
        private static bool Holds(RunReport report)
        {
            return report != null && record != null && record.id == report.runGuid;
        }

        // Each stage's time and items gained, in the order played. A stage runs until the next one
        // begins, and the last one until the run's end. The last stage's gain is counted against
        // itemTotal, the items the card shows. rawKills is not used; the timeline shows time and
        // items only.
        public static List<StageResult> Stages(RunReport report, CharacterMaster master, int itemTotal, ulong rawKills)
        {
            List<StageResult> results = new List<StageResult>();
            if (!Holds(report)) return results;
            for (int i = 0; i < record.stages.Count; i++)
            {
                StageEntry stage = record.stages[i];
                StageEntry next = i + 1 < record.stages.Count ? record.stages[i + 1] : null;
                // A report whose stopwatch holds nothing gives the last stage no time rather than
                // a negative one.
                float end = next != null ? next.start : report.runStopwatchValue;

                // A player with no count at either end, such as one who joined later, gains
                // nothing on that stage.
                int before = 0, after = 0;
                bool known = master != null && stage.items.TryGetValue(master, out before);
                if (known && next != null) known = next.items.TryGetValue(master, out after);
                else if (known) after = itemTotal;

                results.Add(new StageResult
                {
                    name = stage.name,
                    seconds = Math.Max(0f, end - stage.start),
                    itemsGained = known ? after - before : 0
                });
            }
            return results;
        }

        public static int BestMultikill(RunReport report, CharacterMaster master)
        {
            int best;
            if (!Holds(report) || master == null || !record.multikills.TryGetValue(master, out best)) return 0;
            return best;
        }

        // The highest segment the bar reached in the report's run: its token, for the card to
        // translate, and its colour.
        public static bool PeakDifficulty(RunReport report, out string nameToken, out Color color)
        {
            nameToken = null;
            color = Color.white;
            if (!Holds(report) || record.peakSegment < 0) return false;
            nameToken = record.peakToken;
            color = record.peakColor;
            return true;
        }
    }
}
