using System.Collections.Generic;

public static class WaveContributorRegistry
{
    /// <summary>
    /// Static, so registrations outlive scenes until unregistered or Clear is called.
    /// </summary>
    static readonly List<IWaveContributor> contributors = new List<IWaveContributor>();

    /// <summary>
    /// Null and duplicate registrations are ignored, so each contributor adds to a wave's budget at
    /// most once.
    /// </summary>
    public static void Register(IWaveContributor c) { if (c != null && !contributors.Contains(c)) contributors.Add(c); }
    public static void Unregister(IWaveContributor c) { contributors.Remove(c); }

    /// <summary>Aggregate budget across all registered contributors for a wave.
    /// Empty registry returns a zero budget — no fallback constants here.</summary>
    public static WaveBudget GetBudgetForWave(int wave)
    {
        WaveBudget sum = new WaveBudget();
        // Contributors add into one shared budget by ref, in registration order.
        for (int i = 0; i < contributors.Count; i++)
            if (contributors[i] != null) contributors[i].ContributeBudget(wave, ref sum);
        return sum;
    }

    /// <summary>Drain the registry. Used by tests between cases to
    /// avoid cross-test contamination.</summary>
    public static void Clear() { contributors.Clear(); }
}
