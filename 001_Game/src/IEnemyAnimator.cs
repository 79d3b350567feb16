/// <summary>
/// Enemy animation hooks: movement toggle, hit reaction, and a death that takes a completion
/// callback.
/// </summary>
public interface IEnemyAnimator
{
    void SetMoving(bool moving);
    void PlayHitReaction();
    void PlayDeath(System.Action onComplete);
}
