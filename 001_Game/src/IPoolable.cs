/// <summary>
/// Callbacks an object gets when spawned from a pool and when returned to it.
/// </summary>
public interface IPoolable
{
    void OnPoolSpawn();
    void OnPoolReturn();
}
