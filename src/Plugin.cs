/*
 * Retargets a biome generator, found by reflection, to the world radius set in the ExpandWorldSize
 * configuration. Awake patches it with Harmony. Prefixes recompute grid size, radius and a cache
 * tag before biome data is checked or generated. Transpilers swap hard-coded grid constants for
 * calls that read those shared static values. A file-path postfix keeps each configuration's cache
 * apart, and another postfix logs per-biome point counts. If a target method or expected constant
 * is missing, patches already applied are removed and the error is rethrown.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;

namespace VelteVio.ExpandedBiomeFix
{
    [BepInPlugin(Id, "VelteVio Expanded Biome Fix", "1.0.0")]
    [BepInDependency("expand_world_size", "1.33")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "veltevio.expandedbiomefix";
        internal static ManualLogSource Log;
        /// <summary>
        /// These fields are read by the patched IL through GridSize, HalfWidth and RadiusSquared.
        /// The defaults equal the constants the transpilers replace, so results match the stock
        /// generator until Refresh runs.
        /// </summary>
        static int gridSize = 2048;
        static float radius = 10500f;
        static string cacheTag = "uninitialized";
        static Type biomeType;
        Harmony harmony;

        void Awake()
        {
            Log = Logger;
            try
            {
                biomeType = AccessTools.TypeByName("AltBiomeWorldData");
                // Throwing here lands in the catch below, so the error is logged and plugin
                // loading stops.
                if (biomeType == null) throw new InvalidOperationException("AltBiomeWorldData not found; this fix targets the Valheim 1.0 biome generator.");
                Type world = AccessTools.TypeByName("World");
                harmony = new Harmony(Id);
                // Refresh runs as a prefix here and on GenerateBiomePoints so the static values
                // are current before the transpiled code reads them.
                harmony.Patch(Require("VerifyBiomeData", world), prefix: HM(nameof(Refresh)));
                harmony.Patch(Require("MapSpaceToWorldSpace", typeof(float)), transpiler: HM(nameof(PatchHalfWidth)));
                harmony.Patch(Require("WorldSpaceToMapSpace", typeof(float)), transpiler: HM(nameof(PatchHalfWidth)));
                harmony.Patch(Require("GenerateBiomePoints", world), prefix: HM(nameof(Refresh)), transpiler: HM(nameof(PatchGrid)));
                // Adds the cache tag to the file path so biome data built for another
                // configuration is not read back.
                harmony.Patch(Require("GetFilePath", typeof(string)), postfix: HM(nameof(CachePath)));
                harmony.Patch(Require("GenerateSectors", Type.EmptyTypes), postfix: HM(nameof(Coverage)));
                Logger.LogInfo("Expanded biome compatibility patch installed: grid extent, sampling radius, and separate cache. Native location placement remains enabled.");
            }
            catch (Exception exception)
            {
                // Removes patches applied before the failure, so the generator is not left half
                // patched.
                if (harmony != null) harmony.UnpatchSelf();
                Logger.LogError("Expanded biome patch could not be installed. Do not use this world until resolved. " + exception);
                throw;
            }
        }

        /// <summary>
        /// Throws instead of returning null, so a changed signature aborts installation in Awake.
        /// </summary>
        static MethodInfo Require(string name, params Type[] args) => AccessTools.Method(biomeType, name, args) ?? throw new MissingMethodException(biomeType.FullName, name);
        static HarmonyMethod HM(string name) => new HarmonyMethod(typeof(Plugin), name);

        public static int GridSize() => gridSize;
        /// <summary>
        /// gridSize is even after Refresh, so this is a whole number: 2926 gives 1463.
        /// </summary>
        public static float HalfWidth() => gridSize / 2f;
        public static float RadiusSquared() => radius * radius;
        static void Refresh()
        {
            radius = ExpandWorldSize.Configuration.WorldTotalRadius;
            gridSize = GridMath.Dimension(radius);
            string input = "v1|" + gridSize + "|" + radius.ToString("R", CultureInfo.InvariantCulture);
            string[] names = {"WorldRadius","WorldEdgeSize","WorldStretch","BiomeStretch","AltitudeMultiplier","AltitudeDelta","WaterDepthMultiplier","Seed","HeightSeed","OffsetX","OffsetY","RestrictAshlands","AshlandsGap","DeepNorthGap","AshlandsWidthRestriction","AshlandsLengthRestriction"};
            foreach (string name in names)
            {
                PropertyInfo property = typeof(ExpandWorldSize.Configuration).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                // Looks up each name as a public static property, then as a field. When neither
                // exists, Convert.ToString(null) yields an empty string, so the name still enters
                // the key.
                object value = property != null ? property.GetValue(null) : typeof(ExpandWorldSize.Configuration).GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                input = input + "|" + name + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // The tag is the first 16 hex characters of the key's SHA-256, so changing any listed
            // setting gives a new cache path.
            using (SHA256 sha = SHA256.Create()) cacheTag = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").Substring(0, 16);
            Log.LogInfo("Biome grid " + gridSize + " x " + gridSize + "; cell size 12 m; sampled radius " + radius.ToString(CultureInfo.InvariantCulture) + " m; cache " + cacheTag + ".");
        }

        static void CachePath(ref string __result)
        {
            // The path can be requested before either prefix has run, so the tag is computed on
            // demand here.
            if (cacheTag == "uninitialized") Refresh();
            __result += ".veltevio-v1-" + cacheTag;
        }

        /// <summary>
        /// Transpiler for both coordinate conversions: each must load 1024f exactly once, and that
        /// load becomes a call to HalfWidth.
        /// </summary>
        public static IEnumerable<CodeInstruction> PatchHalfWidth(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int count = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && value == 1024f)
                {
                    // A parameterless static call pushes one value just as the constant load did,
                    // so the stack stays balanced without other edits.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(Plugin).GetMethod(nameof(HalfWidth));
                    count++;
                }
            }
            // Any other count means the IL has an unexpected shape. Throwing makes the patch fail,
            // and Awake rolls back.
            if (count != 1) throw new InvalidOperationException("Unexpected biome coordinate IL: expected one half-width constant; found " + count);
            return code;
        }

        /// <summary>
        /// Each ldc.i4 2048 becomes a GridSize call and the ldc.r4 110250000 (10500²) becomes a
        /// RadiusSquared call. Exactly three and one matches are required.
        /// </summary>
        public static IEnumerable<CodeInstruction> PatchGrid(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int dimensions = 0, radiusSquared = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode == OpCodes.Ldc_I4 && instruction.operand is int value && value == 2048)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(Plugin).GetMethod(nameof(GridSize));
                    dimensions++;
                }
                else if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float floatValue && floatValue == 10500f * 10500f)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(Plugin).GetMethod(nameof(RadiusSquared));
                    radiusSquared++;
                }
            }
            if (dimensions != 3 || radiusSquared != 1) throw new InvalidOperationException("Unexpected biome generation IL: expected 3 grid constants and 1 radius; found " + dimensions + "/" + radiusSquared);
            return code;
        }

        /// <summary>
        /// Reads the Biomes dictionary by reflection and logs each key's total and above-sea-level
        /// point counts. A missing collection counts as 0.
        /// </summary>
        static void Coverage(object __instance)
        {
            IDictionary biomes = AccessTools.Field(biomeType, "Biomes").GetValue(__instance) as IDictionary;
            List<string> parts = new List<string>();
            foreach (DictionaryEntry entry in biomes)
            {
                object data = entry.Value;
                ICollection all = AccessTools.Field(data.GetType(), "AllPoints").GetValue(data) as ICollection;
                ICollection aboveWater = AccessTools.Field(data.GetType(), "AllPointsAboveSeaLevel").GetValue(data) as ICollection;
                parts.Add(entry.Key + "=" + (all != null ? all.Count : 0) + "/" + (aboveWater != null ? aboveWater.Count : 0));
            }
            Log.LogInfo("Biome coverage (all/above water): " + string.Join(", ", parts));
        }
    }

    public static class GridMath
    {
        /// <summary>
        /// Scales 2048 cells per 10500 m, never going below 2048. NaN, infinity, or a radius
        /// outside 1000–30000 m throws.
        /// </summary>
        public static int Dimension(float totalRadius)
        {
            if (float.IsNaN(totalRadius) || float.IsInfinity(totalRadius) || totalRadius < 1000f || totalRadius > 30000f) throw new ArgumentOutOfRangeException(nameof(totalRadius), "Supported total world radius: 1000–30000 meters.");
            // Because + binds tighter than &, this is (max + 1) & ~1, which rounds odd sizes up to
            // even. For example, 15000 m gives 2926, which stays, while 16000 m gives 3121, which
            // becomes 3122.
            return Math.Max(2048, (int)Math.Ceiling(2048d * totalRadius / 10500d)) + 1 & ~1;
        }
    }
}
