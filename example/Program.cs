// The host's part: loads the plug-in as the plug-in loader does, then has the game's stand-in
// verify a world. Arguments: the total world radius in metres (default 10500) and the world's name
// (default "example").
using ExpandWorldSize;
using System;
using System.Globalization;
using System.Reflection;

namespace VelteVio.ExpandedBiomeFix.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            SetTotalRadius(args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 10500f);
            string name = args.Length > 1 ? args[1] : "example";
            Load();
            AltBiomeWorldData data = new AltBiomeWorldData();
            bool reused = data.VerifyBiomeData(new World(name));
            Console.WriteLine("Cache reused: " + reused);
            Console.WriteLine("Cache file: " + data.GetFilePath(name));
            Console.WriteLine("MapSpaceToWorldSpace(0) = " + data.MapSpaceToWorldSpace(0f).ToString(CultureInfo.InvariantCulture));
        }

        // Keeps WorldRadius and gives the rest of the total radius to WorldEdgeSize.
        public static void SetTotalRadius(float total) => Configuration.WorldEdgeSize = total - Configuration.WorldRadius;

        // Creates the plug-in and calls its private Awake, as the plug-in loader does.
        public static void Load() => typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);
    }
}
