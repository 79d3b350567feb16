/// <summary>
/// Contract for anything that takes float damage and reports whether it is alive.
/// </summary>
public interface IDamageable
{
    void TakeDamage(float damage);
    bool IsAlive { get; }
}
