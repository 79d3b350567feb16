/// <summary>
/// Per-wave totals, passed by ref to IWaveContributor.ContributeBudget for changing.
/// </summary>
public struct WaveBudget
{
    public int totalEnemies;
    public int totalHP;
    public int totalXP;
    public int totalCores;
}
