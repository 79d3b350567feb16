using System;
using UnityEngine;

/// <summary>
/// Holds the Monster Cores collected during the current run. The total starts at 0 each run and
/// every change is reported through OnCoresChanged with the new total.
/// </summary>
public class ResourceManager : MonoBehaviour
{
    public static ResourceManager Instance { get; private set; }

    public event Action<int> OnCoresChanged;

    public int CurrentCores { get; private set; }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void AddCores(int amount)
    {
        CurrentCores += amount;
        OnCoresChanged?.Invoke(CurrentCores);
    }

    public void ResetForNewRun()
    {
        CurrentCores = 0;
        OnCoresChanged?.Invoke(CurrentCores);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
