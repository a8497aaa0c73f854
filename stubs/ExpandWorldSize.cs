// Stand-in for the settings of the other plug-in, "expand_world_size": only the settings that
// src/Plugin.cs reads. Its other setting names hash as empty values.
namespace ExpandWorldSize
{
    public static class Configuration
    {
        public static float WorldRadius = 10000f;
        public static float WorldEdgeSize = 500f;
        public static float WorldTotalRadius => WorldRadius + WorldEdgeSize;
    }
}
