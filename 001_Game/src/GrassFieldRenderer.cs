/*
 * Builds GPU-instanced grass from the active terrain's detail layers once in Start, then draws it
 * every LateUpdate. Start reads each detail prototype's mesh and material and turns each density
 * unit of each detail cell into one transform with hash-derived jitter, yaw and scale. It skips
 * points inside two clearing circles placed from the TreeHealth position. It then buckets the
 * transforms by 20 m world chunk and splits each bucket into arrays of at most 1023. LateUpdate
 * culls chunks by horizontal distance and by a frustum test, then issues one instanced draw per
 * batch, reusing the arrays built in Start.
 */
using System.Collections.Generic;
using UnityEngine;

// Terrain Grass GPU Instancing
// Reads Terrain.detailPrototypes + terrainData.GetDetailLayer, spawns jittered/rotated/scaled instances of each grass prefab's mesh+material via Graphics.DrawMeshInstanced.
// Chunks are 20x20m to drive distance and frustum culling.

public class GrassFieldRenderer : MonoBehaviour
{
    /// <summary>
    /// Compared with the horizontal distance from the camera to a chunk's centre, so a chunk whose
    /// centre is within range is drawn whole, corners included.
    /// </summary>
    [SerializeField] float drawDistance = 60f;
    [SerializeField] float minScale = 1f;
    /// <summary>
    /// Each instance gets a uniform scale lerped between minScale and maxScale by 16 hash bits.
    /// </summary>
    [SerializeField] float maxScale = 1.5f;

    const int CHUNK = 20;
    const int BATCH = 1023; // DrawMeshInstanced hard limit.

    class ProtoChunks
    {
        public Mesh mesh;
        public Material material;
        /// <summary>
        /// Maps a chunk key to that chunk's instance arrays, each no longer than BATCH; only chunks
        /// holding instances of this prototype get an entry.
        /// </summary>
        public Dictionary<Vector2Int, List<Matrix4x4[]>> chunks = new Dictionary<Vector2Int, List<Matrix4x4[]>>();
    }
    readonly List<ProtoChunks> protos = new List<ProtoChunks>();
    /// <summary>
    /// Holds each chunk key that has instances of any prototype, without duplicates; LateUpdate
    /// walks this list.
    /// </summary>
    readonly List<Vector2Int> chunkKeys = new List<Vector2Int>();
    /// <summary>
    /// x is the lowest and y the highest instance height in the chunk across all prototypes; every
    /// key in chunkKeys also gets an entry here.
    /// </summary>
    readonly Dictionary<Vector2Int, Vector2> chunkHeights = new Dictionary<Vector2Int, Vector2>();
    readonly Plane[] frustumPlanes = new Plane[6];
    Camera cam;

    void Start()
    {
        var terrain = Terrain.activeTerrain;
        // Without an active terrain the component disables itself, so LateUpdate never runs.
        if (terrain == null) { enabled = false; return; }
        var data = terrain.terrainData;

        var instancesByProto = new List<List<Matrix4x4>>();
        var protoList = data.detailPrototypes;
        for (int p = 0; p < protoList.Length; p++)
        {
            // A list is added for every prototype, even one without a mesh, so index p matches
            // protoList, protos and instancesByProto.
            instancesByProto.Add(new List<Matrix4x4>());
            var pc = new ProtoChunks();
            var src = protoList[p].prototype;
            if (src != null)
            {
                var mf = src.GetComponent<MeshFilter>();
                var mr = src.GetComponent<MeshRenderer>();
                pc.mesh = mf != null ? mf.sharedMesh : null;
                pc.material = mr != null ? mr.sharedMaterial : null;
            }
            protos.Add(pc);
        }

        // Grass is kept clear around the two boss portal markers placed relative to the tree.
        bool clearingActive = false;
        Vector2 markX = Vector2.zero, markC = Vector2.zero;
        float clearSqr = 0f;
        var maskSource = TreeHealth.Instance != null ? TreeHealth.Instance : Object.FindFirstObjectByType<TreeHealth>();
        if (maskSource != null)
        {
            Vector3 tp = maskSource.transform.position;
            markX = new Vector2(tp.x + BossPortal.ExtractOffsetFromTree.x, tp.z + BossPortal.ExtractOffsetFromTree.z);
            markC = new Vector2(tp.x + BossPortal.ContinueOffsetFromTree.x, tp.z + BossPortal.ContinueOffsetFromTree.z);
            float r = BossPortal.MarkerGrassClearRadius;
            clearSqr = r * r;
            clearingActive = true;
        }

        Vector3 origin = terrain.transform.position;
        // The same cell size is used on both axes; a 500 m wide terrain with 1024 detail columns
        // gives about 0.49 m.
        float cellSize = data.size.x / data.detailWidth;
        for (int p = 0; p < protoList.Length; p++)
        {
            // Prototypes lacking a mesh or material produce no instances, so their chunk
            // dictionaries stay empty.
            if (protos[p].mesh == null || protos[p].material == null) continue;
            var layer = data.GetDetailLayer(0, 0, data.detailWidth, data.detailHeight, p);
            for (int dy = 0; dy < data.detailHeight; dy++)
                for (int dx = 0; dx < data.detailWidth; dx++)
                {
                    int density = layer[dy, dx];
                    // The density value is the instance count for this cell, and k gives each
                    // instance its own hash seed.
                    for (int k = 0; k < density; k++)
                    {
                        // The seed mixes cell coordinates, prototype and instance index, so
                        // placement is the same on every run; the low 16 bits of h set the x
                        // jitter and the high 16 bits the z jitter.
                        uint h = Hash((uint)(dx * 73856093 ^ dy * 19349663 ^ (p + 1) * 83492791 ^ (k + 1) * unchecked((int)0x9E3779B1)));
                        float jx = (h & 0xFFFFu) / 65535f * cellSize;
                        float jz = ((h >> 16) & 0xFFFFu) / 65535f * cellSize;
                        float wx = origin.x + dx * cellSize + jx;
                        float wz = origin.z + dy * cellSize + jz;
                        if (clearingActive)
                        {
                            float kx = wx - markX.x, kz = wz - markX.y;
                            float ux = wx - markC.x, uz = wz - markC.y;
                            // Squared distances avoid a square root; a point inside either circle
                            // is dropped.
                            if (kx * kx + kz * kz < clearSqr || ux * ux + uz * uz < clearSqr) continue;
                        }
                        // SampleHeight gives height relative to the terrain, so the terrain's y is
                        // added.
                        float wy = terrain.SampleHeight(new Vector3(wx, 0f, wz)) + origin.y;
                        // Rehashing h gives fresh bits for rotation and scale, independent of the
                        // jitter.
                        var hv = Hash(h);
                        float angle = (hv & 0xFFFFu) / 65535f * 360f;
                        float scale = Mathf.Lerp(minScale, maxScale, ((hv >> 16) & 0xFFFFu) / 65535f);
                        instancesByProto[p].Add(Matrix4x4.TRS(new Vector3(wx, wy, wz), Quaternion.Euler(0f, angle, 0f), Vector3.one * scale));
                    }
                }
        }

        var instancesByChunk = new Dictionary<Vector2Int, List<Matrix4x4>>();
        for (int p = 0; p < protos.Count; p++)
        {
            instancesByChunk.Clear();
            foreach (var m in instancesByProto[p])
            {
                var pos = m.GetColumn(3);
                // Keys come from world position, floored: x of -5 gives -1 and x of 45 gives 2.
                var key = new Vector2Int(Mathf.FloorToInt(pos.x / CHUNK), Mathf.FloorToInt(pos.z / CHUNK));
                if (!instancesByChunk.TryGetValue(key, out var list)) { list = new List<Matrix4x4>(); instancesByChunk[key] = list; }
                // The first instance seen in a chunk seeds both ends of the range with its own
                // height.
                if (!chunkHeights.TryGetValue(key, out var hr)) hr = new Vector2(pos.y, pos.y);
                chunkHeights[key] = new Vector2(Mathf.Min(hr.x, pos.y), Mathf.Max(hr.y, pos.y));
                list.Add(m);
            }
            foreach (var kv in instancesByChunk)
            {
                var batches = new List<Matrix4x4[]>();
                // A chunk with 2500 instances splits into arrays of 1023, 1023 and 454.
                for (int i = 0; i < kv.Value.Count; i += BATCH)
                {
                    int cnt = Mathf.Min(BATCH, kv.Value.Count - i);
                    var arr = new Matrix4x4[cnt];
                    kv.Value.CopyTo(i, arr, 0, cnt);
                    batches.Add(arr);
                }
                protos[p].chunks[kv.Key] = batches;
                if (!chunkKeys.Contains(kv.Key)) chunkKeys.Add(kv.Key);
            }
        }
    }

    /// <summary>
    /// Xor-shift and multiply rounds spread every input bit across the output; unsigned
    /// multiplication wraps on overflow.
    /// </summary>
    static uint Hash(uint v)
    {
        v ^= v >> 16; v *= 0x7FEB352Du;
        v ^= v >> 15; v *= 0x846CA68Bu;
        v ^= v >> 16;
        return v;
    }

    void LateUpdate()
    {
        // Camera.main is looked up again only while no camera is cached.
        if (cam == null) cam = Camera.main;
        if (cam == null) return;
        Vector3 camPos = cam.transform.position;
        float maxDistSqr = drawDistance * drawDistance;
        GeometryUtility.CalculateFrustumPlanes(cam, frustumPlanes);

        for (int c = 0; c < chunkKeys.Count; c++)
        {
            var key = chunkKeys[c];
            Vector3 chunkCenter = new Vector3((key.x + 0.5f) * CHUNK, 0f, (key.y + 0.5f) * CHUNK);
            float ddx = chunkCenter.x - camPos.x, ddz = chunkCenter.z - camPos.z;
            if (ddx * ddx + ddz * ddz > maxDistSqr) continue;
            // Culling box spans the chunk's instance height range, 1 m below and 3 m above, with a
            // 1 m margin on each side.
            var hRange = chunkHeights[key];
            // For heights 10 to 14 the box centre is at y 13 and its height is 8, spanning 9 to
            // 17.
            var bounds = new Bounds(new Vector3(chunkCenter.x, (hRange.x + hRange.y) * 0.5f + 1f, chunkCenter.z), new Vector3(CHUNK + 2f, hRange.y - hRange.x + 4f, CHUNK + 2f));
            if (!GeometryUtility.TestPlanesAABB(frustumPlanes, bounds)) continue;
            for (int p = 0; p < protos.Count; p++)
            {
                var pc = protos[p];
                // Prototypes skipped in Start have no chunk entries, so the TryGetValue check
                // below also skips them.
                if (pc.mesh == null) continue;
                if (!pc.chunks.TryGetValue(key, out var batches)) continue;
                // Each batch is drawn from submesh 0 without casting or receiving shadows.
                for (int b = 0; b < batches.Count; b++)
                    Graphics.DrawMeshInstanced(pc.mesh, 0, pc.material, batches[b], batches[b].Length, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
            }
        }
    }
}
