// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: shaders by name, properties kept by id, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        // The global values shaders would read; kept, never drawn with.
        static readonly PropertySheet globals = new PropertySheet();

        Shader() { }

        // Every shader name resolves: the stand-in has no shader list to miss in.
        public static Shader Find(string name)
        {
            lock (shaders)
            {
                if (!shaders.TryGetValue(name, out var s) || s == null)
                {
                    s = new Shader { name = name };
                    shaders[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(name, out int id))
                {
                    id = propertyIds.Count + 1;
                    propertyIds[name] = id;
                }
                return id;
            }
        }

        public static void SetGlobalFloat(int nameID, float value) => globals.floats[nameID] = value;
        public static void SetGlobalInt(int nameID, int value) => globals.floats[nameID] = value;
        public static void SetGlobalColor(int nameID, Color value) => globals.vectors[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => globals.vectors[nameID] = value;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => globals.vectorArrays[nameID] = (Vector4[])values.Clone();
    }

    // Property values by Shader.PropertyToID id: floats (ints are held as floats, as Unity does), colours and vectors, textures.
    sealed class PropertySheet
    {
        public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Vector4[]> vectorArrays = new Dictionary<int, Vector4[]>();

        public bool IsEmpty => floats.Count == 0 && vectors.Count == 0 && textures.Count == 0 && vectorArrays.Count == 0;

        public void Clear()
        {
            floats.Clear();
            vectors.Clear();
            textures.Clear();
            vectorArrays.Clear();
        }

        public void CopyFrom(PropertySheet other)
        {
            Clear();
            foreach (var kv in other.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in other.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in other.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in other.vectorArrays) vectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
        }

        public float GetFloat(int id) => floats.TryGetValue(id, out float f) ? f : 0f;
        // An unset colour reads as white, the default of a shader's colour properties.
        public Color GetColor(int id) => vectors.TryGetValue(id, out var v) ? (Color)v : Color.white;
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
    }

    public class Material : Object
    {
        readonly PropertySheet sheet = new PropertySheet();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        Shader shaderValue;

        Material() { }

        public Material(Shader shader)
        {
            shaderValue = shader;
            name = "";
        }

        public Material(Material source)
        {
            shaderValue = source.shaderValue;
            name = source.name;
            sheet.CopyFrom(source.sheet);
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        /// <summary>
        /// A fixed 2000 whatever the shader, unlike Unity, where a material that does not set its
        /// own queue reports the queue of its shader.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        // URP's shaders mark _BaseColor and _BaseMap as the main colour and texture; the others use _Color and _MainTex.
        bool UsesBaseNames => shaderValue != null && shaderValue.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal)
            && !shaderValue.name.StartsWith("Universal Render Pipeline/2D/", StringComparison.Ordinal);
        string MainColorName => UsesBaseNames ? "_BaseColor" : "_Color";
        string MainTextureName => UsesBaseNames ? "_BaseMap" : "_MainTex";

        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }
        public Texture mainTexture { get => GetTexture(MainTextureName); set => SetTexture(MainTextureName, value); }

        // The texture's scale (xy) and offset (zw) live in `<texture>_ST`, as in Unity's shaders.
        Vector4 MainTextureST => sheet.vectors.TryGetValue(Shader.PropertyToID(MainTextureName + "_ST"), out var st) ? st : new Vector4(1f, 1f, 0f, 0f);
        public Vector2 mainTextureScale
        {
            get => new Vector2(MainTextureST.x, MainTextureST.y);
            set { var st = MainTextureST; sheet.vectors[Shader.PropertyToID(MainTextureName + "_ST")] = new Vector4(value.x, value.y, st.z, st.w); }
        }
        public Vector2 mainTextureOffset
        {
            get => new Vector2(MainTextureST.z, MainTextureST.w);
            set { var st = MainTextureST; sheet.vectors[Shader.PropertyToID(MainTextureName + "_ST")] = new Vector4(st.x, st.y, value.x, value.y); }
        }

        // The stand-in's shaders declare every property a material asks about.
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;

        public void SetFloat(string name, float value) => sheet.floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => sheet.floats[nameID] = value;
        public float GetFloat(string name) => sheet.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => sheet.GetFloat(nameID);
        public void SetInt(string name, int value) => sheet.floats[Shader.PropertyToID(name)] = value;
        public int GetInt(string name) => (int)sheet.GetFloat(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => sheet.vectors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => sheet.vectors[nameID] = value;
        public Color GetColor(string name) => sheet.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => sheet.GetColor(nameID);
        public void SetTexture(string name, Texture value) => sheet.textures[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => sheet.GetTexture(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) tags.Remove(tag);
            else tags[tag] = val;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new PropertySheet();

        public bool isEmpty => sheet.IsEmpty;
        public void Clear() => sheet.Clear();

        public void SetFloat(int nameID, float value) => sheet.floats[nameID] = value;
        public float GetFloat(int nameID) => sheet.GetFloat(nameID);
        public void SetColor(int nameID, Color value) => sheet.vectors[nameID] = value;
        public Color GetColor(int nameID) => sheet.GetColor(nameID);
    }
}
