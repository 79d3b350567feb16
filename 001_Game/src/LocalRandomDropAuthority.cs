using UnityEngine;

/// <summary>
/// Rolls token drops on this client with Unity's random generator. The balance config's sanity
/// caps bound every roll, because the server refuses claims above them.
/// </summary>
public class LocalRandomDropAuthority : MonoBehaviour, IDropAuthority
{
    // GameBalanceConfig's defaults, used when no config asset is loaded.
    private const int DefaultTokensPerBoss = 100;
    private const int DefaultMaxTokensPerWave = 500;
    // Ordinary enemies only rarely carry a token, and then a single one.
    private const float EnemyTokenDropChance = 0.01f;

    public string AuthorityName => "local_random";

    /// <summary>
    /// Every boss drops tokens; the count is uniform between 1 and the per-boss cap, which is
    /// itself held under the per-wave cap.
    /// </summary>
    public bool RollTokenDropForBoss(int wave, out int tokenCount)
    {
        int cap = Mathf.Min(TokensPerBoss(), MaxTokensPerWave());
        if (cap <= 0)
        {
            tokenCount = 0;
            return false;
        }
        tokenCount = Random.Range(1, cap + 1);
        return true;
    }

    public bool RollTokenDropForEnemy(int wave, out int tokenCount)
    {
        if (MaxTokensPerWave() <= 0 || Random.value >= EnemyTokenDropChance)
        {
            tokenCount = 0;
            return false;
        }
        tokenCount = 1;
        return true;
    }

    private static int TokensPerBoss()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg != null ? cfg.tokensPerBoss : DefaultTokensPerBoss;
    }

    private static int MaxTokensPerWave()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return cfg != null ? cfg.maxTokensPerWave : DefaultMaxTokensPerWave;
    }
}
