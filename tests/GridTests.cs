/*
 * Checks the grid arithmetic and the two transpilers in isolation: the sizes GridMath.Dimension
 * gives and the radii it refuses, and that Plugin.PatchHalfWidth and Plugin.PatchGrid swap exactly
 * the expected constants for calls into Plugin, throwing InvalidOperationException when the number
 * of matches differs. The transpilers get short hand-built instruction lists, so no patch is
 * installed here.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Xunit;

namespace VelteVio.ExpandedBiomeFix.Tests
{
    public class GridTests
    {
        [Fact]
        public void DimensionRoundsUpToEvenAndRejectsUnsupportedRadii()
        {
            // A total radius of 12000 m gives an even 2342 cells a side, above the stock 2048;
            // 21000 m gives 4096, and 5000 m stays at the stock 2048.
            Assert.Equal(2342, GridMath.Dimension(12000f));
            Assert.Equal(4096, GridMath.Dimension(21000f));
            Assert.Equal(2048, GridMath.Dimension(5000f));
            // NaN, infinity, 999 m and 30001 m are each refused with ArgumentOutOfRangeException.
            foreach (float radius in new[] { float.NaN, float.PositiveInfinity, 999f, 30001f }) Assert.Throws<ArgumentOutOfRangeException>(() => GridMath.Dimension(radius));
        }

        [Fact]
        public void PatchHalfWidthReplacesExactlyOneConstant()
        {
            List<CodeInstruction> code = Plugin.PatchHalfWidth(Code(HalfWidth)).ToList();
            Assert.Equal(typeof(Plugin).GetMethod(nameof(Plugin.HalfWidth)), code[0].operand);
            // Finding no 1024f constant, or two of them, makes the transpiler throw instead of
            // patching.
            Assert.Throws<InvalidOperationException>(() => Plugin.PatchHalfWidth(Code()));
            Assert.Throws<InvalidOperationException>(() => Plugin.PatchHalfWidth(Code(HalfWidth, HalfWidth)));
        }

        [Fact]
        public void PatchGridReplacesThreeGridConstantsAndOneRadius()
        {
            List<CodeInstruction> code = Plugin.PatchGrid(Code(Grid, Grid, Grid, Radius)).ToList();
            Assert.All(code.Take(3), instruction => Assert.Equal(typeof(Plugin).GetMethod(nameof(Plugin.GridSize)), instruction.operand));
            Assert.Equal(typeof(Plugin).GetMethod(nameof(Plugin.RadiusSquared)), code[3].operand);
            // One grid constant short, or no radius constant, throws as well.
            Assert.Throws<InvalidOperationException>(() => Plugin.PatchGrid(Code(Grid, Grid, Radius)));
            Assert.Throws<InvalidOperationException>(() => Plugin.PatchGrid(Code(Grid, Grid, Grid)));
        }

        static readonly CodeInstruction HalfWidth = new CodeInstruction(OpCodes.Ldc_R4, 1024f);
        static readonly CodeInstruction Grid = new CodeInstruction(OpCodes.Ldc_I4, 2048);
        static readonly CodeInstruction Radius = new CodeInstruction(OpCodes.Ldc_R4, 10500f * 10500f);

        // Fresh copies of the given instructions, then a return, as a transpiler receives a method body.
        static IEnumerable<CodeInstruction> Code(params CodeInstruction[] constants) => constants.Select(constant => constant.Clone()).Append(new CodeInstruction(OpCodes.Ret));
    }
}
