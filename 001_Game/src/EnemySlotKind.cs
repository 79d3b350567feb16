/// <summary>
/// Five enemy slot kinds; unlike EnemyType, there is no Unknown or Boss.
/// </summary>
public enum EnemySlotKind { Hunter, Attacker, Sporekin, Splitter, Blocker }
