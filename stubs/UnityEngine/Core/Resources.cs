// Stand-in for Unity's Resources: reads the game's Resources folder beside the program. A ScriptableObject is
// `<path>.json` (JsonUtility over a new instance); a texture or sprite is a blank placeholder for `<path>.png`; an
// asset the first commit does not hold is the placeholder registered for its path, if any; anything else is null.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        static readonly Dictionary<string, Lazy<Object>> placeholders = new Dictionary<string, Lazy<Object>>();

        // Made by `make` on its first load, then that same object, as a loaded asset is.
        public static void RegisterPlaceholder(string path, Func<Object> make) => placeholders[path] = new Lazy<Object>(make);

        public static Object Load(string path, Type type)
        {
            if (placeholders.TryGetValue(path, out var placeholder) && type.IsInstanceOfType(placeholder.Value)) return placeholder.Value;
            string basePath = Path.Combine(Root, path);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && File.Exists(basePath + ".json"))
            {
                return LoadAsset(basePath + ".json", type);
            }
            if (File.Exists(basePath + ".png"))
            {
                var tex = new Texture2D(4, 4) { name = Path.GetFileName(path) };
                if (type == typeof(Sprite)) return Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                if (type.IsAssignableFrom(typeof(Texture2D))) return tex;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string dir = Path.Combine(Root, path);
            if (Directory.Exists(dir) && typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
            {
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    if (LoadAsset(file, typeof(T)) is T asset) list.Add(asset);
                }
            }
            return list.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font)) return new Font(path) as T;
            return null;
        }

        static Object LoadAsset(string file, Type type)
        {
            var so = ScriptableObject.CreateInstance(type);
            so.name = Path.GetFileNameWithoutExtension(file);
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
            return so;
        }
    }
}
