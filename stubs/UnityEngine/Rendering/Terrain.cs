// Stand-in for Unity's Terrain, TerrainData and DetailPrototype: held; a terrain made at run time is flat with no details.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class DetailPrototype
    {
        public GameObject prototype { get; set; }
    }

    public sealed class TerrainData : Object
    {
        public DetailPrototype[] detailPrototypes { get; set; } = Array.Empty<DetailPrototype>();
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int detailWidth { get; } = 1024;
        public int detailHeight { get; } = 1024;

        // Detail densities per cell, rows first; none are painted.
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer) => new int[height, width];
    }

    public sealed class Terrain : Behaviour
    {
        Terrain() { }

        // The first enabled terrain on an active object.
        public static Terrain activeTerrain
        {
            get
            {
                foreach (var o in Engine.EnumerateObjects(typeof(Terrain), false))
                {
                    if (((Terrain)o).enabled) return (Terrain)o;
                }
                return null;
            }
        }

        public TerrainData terrainData { get; set; }

        // Height of the surface under the point, from the terrain's own height: the heightmap is flat.
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}
