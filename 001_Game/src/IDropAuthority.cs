/// <summary>
/// Rolls boss or enemy token drops per wave: returns a bool, outputs a count, and exposes a name.
/// </summary>
public interface IDropAuthority
{
    bool RollTokenDropForBoss(int wave, out int tokenCount);
    bool RollTokenDropForEnemy(int wave, out int tokenCount);
    string AuthorityName { get; }
}
