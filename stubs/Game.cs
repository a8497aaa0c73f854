// Stand-in for the game's biome generator: a plain world on the stock grid of 2048 x 2048 cells of
// 12 m, centred, sampled out to 10500 m, with only what src/Plugin.cs patches and reads. It is not
// the game. The small methods are kept out of line so that the patches reach every caller.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

public class World
{
    public string Name;

    public World(string name)
    {
        Name = name;
    }
}

public class BiomeData
{
    public List<int> AllPoints = new List<int>();
    public List<int> AllPointsAboveSeaLevel = new List<int>();
}

public class AltBiomeWorldData
{
    public Dictionary<string, BiomeData> Biomes = new Dictionary<string, BiomeData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float MapSpaceToWorldSpace(float cell) => (cell - 1024f) * 12f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float WorldSpaceToMapSpace(float metres) => metres / 12f + 1024f;

    public void GenerateBiomePoints(World world)
    {
        for (int y = 0; y < 2048; y++)
        {
            float worldY = MapSpaceToWorldSpace(y);
            for (int x = 0; x < 2048; x++)
            {
                float worldX = MapSpaceToWorldSpace(x);
                float distanceSquared = worldX * worldX + worldY * worldY;
                if (distanceSquared > 10500f * 10500f) continue;
                // Plain rings by distance from the centre.
                string name = distanceSquared < 4000f * 4000f ? "Center" : distanceSquared < 8000f * 8000f ? "Middle" : "Outer";
                if (!Biomes.TryGetValue(name, out BiomeData data)) Biomes[name] = data = new BiomeData();
                data.AllPoints.Add(y * 2048 + x);
            }
        }
    }

    public void GenerateSectors()
    {
        foreach (BiomeData data in Biomes.Values)
        {
            data.AllPointsAboveSeaLevel.Clear();
            foreach (int point in data.AllPoints)
            {
                // A plain, deterministic height of the cell; sea level is 0.
                if (Math.Sin(point * 0.37) > -0.25) data.AllPointsAboveSeaLevel.Add(point);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetFilePath(string name) => Path.Combine(Path.GetTempPath(), name + ".biomes");

    public bool VerifyBiomeData(World world)
    {
        string path = GetFilePath(world.Name);
        if (File.Exists(path)) return true;
        GenerateBiomePoints(world);
        GenerateSectors();
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, BiomeData> entry in Biomes) lines.Add(entry.Key + " " + entry.Value.AllPoints.Count + " " + entry.Value.AllPointsAboveSeaLevel.Count);
        File.WriteAllLines(path, lines);
        return false;
    }
}
