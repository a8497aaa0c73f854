using ExpandWorldSize;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using VelteVio.ExpandedBiomeFix.Example;
using Xunit;

namespace VelteVio.ExpandedBiomeFix.Tests
{
    // Patches are process-wide, so the plug-in is loaded once, through the example host.
    public class PluginTests
    {
        static readonly string LoadLog;

        static PluginTests()
        {
            // Removes cache files from earlier runs; NewWorld's prefix and the suffixed cache path
            // both match this pattern.
            foreach (string file in Directory.GetFiles(Path.GetTempPath(), "test-*.biomes*")) File.Delete(file);
            LoadLog = Capture(Program.Load);
        }

        [Fact]
        public void LoadPatchesAndGridCoversTheConfiguredRadius()
        {
            Assert.Contains("patch installed", LoadLog);
            // Exactly 6 methods carry a patch owned by Plugin.Id.
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id)));
            AltBiomeWorldData data = Verify(21000f, NewWorld());
            // The farthest point from the centre, from its cell index in the current grid.
            float farthest = data.Biomes.Values.SelectMany(biome => biome.AllPoints).Max(point =>
            {
                // Cell indices are row * GridSize + column, so the patched grid width, not 2048,
                // decodes them.
                float x = data.MapSpaceToWorldSpace(point % Plugin.GridSize()), y = data.MapSpaceToWorldSpace(point / Plugin.GridSize());
                return (float)Math.Sqrt(x * x + y * y);
            });
            // Beyond 10500 m shows the grid outgrew the stock sample radius; at most 21000 m keeps
            // it within the configured one.
            Assert.True(farthest > 10500f && farthest <= 21000f, "farthest point " + farthest);
        }

        [Fact]
        public void FailedLoadRemovesItsPatchesLogsAndRethrows()
        {
            // A second Awake finds the half-width constant already replaced, so its transpiler throws.
            Exception exception = null;
            string log = Capture(() => exception = Record.Exception(Program.Load));
            try
            {
                Assert.IsType<InvalidOperationException>(exception.GetBaseException());
                Assert.Contains("could not be installed", log);
                // No method keeps any owner, so the failed load removed the patches under its Id,
                // including those of the first load.
                Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
            }
            finally
            {
                // Reloads so the tests after this one run with the patches installed again.
                Program.Load();
            }
        }

        [Fact]
        public void CoordinatesUseHalfTheCurrentGrid()
        {
            AltBiomeWorldData data = Verify(21000f, NewWorld());
            // At 21000 m the grid is 4096 cells and half of it 2048: 0 m maps to cell 2048, and
            // cell 0 lies at (0 - 2048) * 12 = -24576 m.
            Assert.Equal(2048f, data.WorldSpaceToMapSpace(0f));
            Assert.Equal(-24576f, data.MapSpaceToWorldSpace(0f));
        }

        [Fact]
        public void EachSettingsSetHasItsOwnCacheFile()
        {
            World world = NewWorld();
            Configuration.WorldRadius = 11000f;
            // WorldRadius 11000 with a total of 12000 leaves an edge of 1000 m.
            AltBiomeWorldData data = Verify(12000f, world);
            string path = data.GetFilePath(world.Name);
            Assert.Matches(@"\.biomes\.veltevio-v1-[0-9A-F]{16}$", path);
            Configuration.WorldRadius = 11500f;
            // The same total split as 11500 + 500 gives another file, so the path depends on each
            // setting, not only the total.
            Assert.NotEqual(path, Verify(12000f, world).GetFilePath(world.Name));
            Configuration.WorldRadius = 11000f;
            Program.SetTotalRadius(12000f);
            // Restoring the first split finds the file written earlier, so verification reports a
            // reuse.
            Assert.True(data.VerifyBiomeData(world));
            Assert.Equal(path, data.GetFilePath(world.Name));
        }

        [Fact]
        public void CoverageLogsEachBiomesCounts()
        {
            AltBiomeWorldData data = new AltBiomeWorldData();
            Program.SetTotalRadius(12000f);
            data.GenerateBiomePoints(NewWorld());
            // The patched GenerateSectors logs one name=all/above-sea-level entry per biome.
            string log = Capture(data.GenerateSectors);
            Assert.Equal(3, data.Biomes.Count);
            foreach (var entry in data.Biomes) Assert.Contains(entry.Key + "=" + entry.Value.AllPoints.Count + "/" + entry.Value.AllPointsAboveSeaLevel.Count, log);
        }

        [Fact]
        public void UnsupportedRadiusStopsVerification()
        {
            Program.SetTotalRadius(500f);
            // 500 m is below the supported range, so sizing the grid throws during verification.
            Assert.Throws<ArgumentOutOfRangeException>(() => new AltBiomeWorldData().VerifyBiomeData(NewWorld()));
        }

        static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            // Restored in finally so that a throwing action does not leave the console redirected.
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }

        /// <summary>
        /// A fresh name has no cache file yet, and its test- prefix is what the static constructor
        /// cleans up.
        /// </summary>
        static World NewWorld() => new World("test-" + Guid.NewGuid().ToString("N"));

        // Verifies a world that has no cache file yet, so that its biome points are generated.
        static AltBiomeWorldData Verify(float totalRadius, World world)
        {
            AltBiomeWorldData data = new AltBiomeWorldData();
            Program.SetTotalRadius(totalRadius);
            // False means no cache was reused and the points were freshly generated.
            Assert.False(data.VerifyBiomeData(world));
            return data;
        }
    }
}
