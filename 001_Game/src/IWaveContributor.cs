/// <summary>
/// Changes a wave's budget in place; the ref is needed because WaveBudget is a struct.
/// </summary>
public interface IWaveContributor
{
    void ContributeBudget(int wave, ref WaveBudget budget);
}
