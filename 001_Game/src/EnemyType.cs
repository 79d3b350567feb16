/// <summary>
/// Unknown is the default zero value, so unstamped enemies read as Unknown.
/// </summary>
public enum EnemyType
{
    Unknown,    // no family stamped
    Hunter,
    Attacker,
    Sporekin,
    Splitter,
    Boss,
    Blocker,
}
