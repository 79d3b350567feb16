using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A pool of one kind of GameObject, built by a factory that returns inactive instances.
///
/// Get hands out an inactive instance (a new one when the pool is empty); the caller places it,
/// activates it and calls OnPoolSpawn itself. Return calls IPoolable.OnPoolReturn, deactivates
/// the instance and puts its scale back to what the factory made, because reused instances
/// (death shards) record their start scale on reuse. Returning an instance that is not out is
/// ignored, so a double return is harmless.
/// </summary>
public class ObjectPool
{
    private readonly Func<GameObject> factory;
    private readonly Transform root;
    private readonly Stack<GameObject> available = new Stack<GameObject>();
    private readonly HashSet<GameObject> active = new HashSet<GameObject>();
    private readonly Dictionary<GameObject, Vector3> madeScale = new Dictionary<GameObject, Vector3>();
    private readonly List<IPoolable> poolables = new List<IPoolable>(4);
    private readonly List<GameObject> returnAllBuffer = new List<GameObject>();

    public ObjectPool(string name, Func<GameObject> factory, int prewarm, Transform parent)
    {
        this.factory = factory;
        // Each pool keeps its instances under one holder, named after the pool.
        GameObject holder = new GameObject("Pool_" + name);
        root = holder.transform;
        root.SetParent(parent, false);
        for (int i = 0; i < prewarm; i++)
            available.Push(Create());
    }

    /// <summary>Instances handed out and not yet returned; destroyed ones are not counted.</summary>
    public int ActiveCount
    {
        get
        {
            // Cleanup passes destroy live pickups outright; they drop out here.
            active.RemoveWhere(IsDestroyed);
            return active.Count;
        }
    }

    public GameObject Get()
    {
        GameObject obj = null;
        // Instances destroyed while parked (scene cleanup) read as null and are dropped.
        while (obj == null && available.Count > 0)
        {
            GameObject candidate = available.Pop();
            if (!IsDestroyed(candidate)) obj = candidate;
        }
        if (obj == null) obj = Create();
        active.Add(obj);
        return obj;
    }

    public void Return(GameObject obj)
    {
        if (obj is null || !active.Remove(obj)) return;
        if (IsDestroyed(obj)) return;

        obj.GetComponents(poolables);
        for (int i = 0; i < poolables.Count; i++)
            poolables[i].OnPoolReturn();
        poolables.Clear();

        obj.SetActive(false);
        Transform t = obj.transform;
        if (t.parent != root) t.SetParent(root, false);
        if (madeScale.TryGetValue(obj, out Vector3 scale)) t.localScale = scale;
        available.Push(obj);
    }

    public void ReturnAll()
    {
        returnAllBuffer.Clear();
        returnAllBuffer.AddRange(active);
        for (int i = 0; i < returnAllBuffer.Count; i++)
            Return(returnAllBuffer[i]);
        returnAllBuffer.Clear();
    }

    private bool IsDestroyed(GameObject obj)
    {
        if (obj != null) return false;
        madeScale.Remove(obj);
        return true;
    }

    private GameObject Create()
    {
        GameObject obj = factory();
        obj.transform.SetParent(root, false);
        madeScale[obj] = obj.transform.localScale;
        return obj;
    }
}
