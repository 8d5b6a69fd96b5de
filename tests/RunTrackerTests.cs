using System;
using System.IO;
using System.Linq;
using RoR2;
using RunCard.Example;
using UnityEngine;
using Xunit;

namespace RunCard.Tests
{
    // The tracker as the plug-in joins it: Init from Awake, Poll from every Update.
    public class RunTrackerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "runcard-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Host.Reset();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AThreeStageRunGivesItsStagesBestMultikillAndPeakDifficulty()
        {
            StandInGame.LayOut(folder);
            StandInGame.LoadPlugin();
            var game = new StandInGame();
            game.PlayRun(3);
            RunReport report = game.EndRun();
            // Only the host's Run holds the seed: a client's reads 0 while its report carries the
            // host's. Seeds that differ must not cost the card its stages.
            report.seed = 0x0123_4567_89AB_CDEF;

            var card = CardData.From(report, 0, null);
            Assert.Equal(new[] { "Distant Roost", "Abandoned Aqueduct", "Rallypoint Delta" }, card.stages.Select(s => s.name));
            // Two minutes and the stage's last 1.5 s each (the second also its 0.8 s multikill),
            // and the frame the next stage starts in.
            Assert.Equal(new[] { 121.52f, 122.32f, 121.5f }, card.stages.Select(s => (float)Math.Round(s.seconds, 2)));
            // The third stage's last pick-up is a hidden item, which the card does not count.
            Assert.Equal(new[] { 3, 3, 2 }, card.stages.Select(s => s.itemsGained));
            Assert.Equal(4, card.multikill);
            // The ambient level climbs from 1 to 8.2: segment 2 at three levels a segment.
            Assert.Equal("HARD", card.peakDifficulty);
            Assert.Equal((Color32)Color.HSVToRGB(0.16f, 0.7f, 0.9f), (Color32)card.peakColor);

            // A report of another run gives nothing.
            report.runGuid = Guid.NewGuid();
            Assert.Empty(RunTracker.Stages(report, game.master, 8, 0));
            Assert.Equal(0, RunTracker.BestMultikill(report, game.master));
            Assert.False(RunTracker.PeakDifficulty(report, out _, out _));
        }
    }
}
