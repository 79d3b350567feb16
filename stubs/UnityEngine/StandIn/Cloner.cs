// Instantiate for the engine stand-in: clones an object tree and the serialized fields of its components (the
// fields Unity would serialize), and points references into the cloned tree at the clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Instantiate works in two passes. BuildTree first clones the whole object tree, recording
    /// each original against its clone in a reference map. Only then are fields copied, so
    /// references to any object in the tree, even a later sibling, are redirected to its clone,
    /// while references outside the tree keep their originals. The clones' building flag is cleared
    /// and the life cycle is started only after the root has been placed.
    /// </summary>
    static class Cloner
    {
        static readonly object Skip = new object();

        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var pairs = new List<(Component src, Component dst)>();
            var clones = new List<GameObject>();
            var root = BuildTree(source, map, pairs, clones);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map, 0);
            root.name = source.name + "(Clone)";

            var t = root.transform;
            if (position.HasValue)
            {
                if (parent != null) t.SetParent(parent, false);
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null)
            {
                t.SetParent(parent, false);
                if (worldPositionStays)
                {
                    t.position = source.transform.position;
                    t.rotation = source.transform.rotation;
                }
            }
            else
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
            }

            foreach (var go in clones) go.building = false;
            Engine.ActiveStateChanged(root, false);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject BuildTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs, List<GameObject> clones)
        {
            var go = new GameObject(src.name, true);
            clones.Add(go);
            go.activeSelfFlag = src.activeSelfFlag;
            go.tag = src.tag;
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            if (src.transform is RectTransform) Engine.ConvertToRectTransform(go);
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            foreach (var c in src.components.ToArray())
            {
                if (!c.IsAlive || c is Transform) continue;
                var copy = Engine.CreateComponent(go, c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).enabledFlag = b.enabledFlag;
                go.components.Add(copy);
                Engine.ComponentAdded(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.transform.children.ToArray())
            {
                if (!child.IsAlive) continue;
                var childClone = BuildTree(child.gameObject, map, pairs, clones);
                childClone.transform.parentTransform = go.transform;
                go.transform.children.Add(childClone.transform);
            }
            return go;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (var type = src.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    var v = CloneValue(f.GetValue(src), map, depth);
                    if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
                }
            }
        }

        // The stand-in's own types keep every field not marked [NonSerialized]; the game's, the fields Unity serializes.
        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.DeclaringType.Assembly == typeof(Object).Assembly) return true;
            if (f.IsInitOnly) return false;
            return f.IsPublic || f.GetCustomAttribute<SerializeField>() != null;
        }

        static object CloneValue(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++)
                    {
                        var e = CloneValue(a.GetValue(i), map, depth);
                        if (!ReferenceEquals(e, Skip)) arr.SetValue(e, i);
                    }
                    return arr;
            }
            var type = v.GetType();
            // Structs are kept as they are, not copied field by field, so an object reference
            // inside a struct still points at the original. Unity serializes a [Serializable]
            // struct and redirects such references to the clones.
            if (type.IsValueType) return v;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v)
                {
                    var e = CloneValue(item, map, depth);
                    list.Add(ReferenceEquals(e, Skip) ? null : e);
                }
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true && depth < 10)
            {
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            return Skip;
        }
    }
}
