using UnityEngine;

/// <summary>
/// Shared WaitForSeconds instances for coroutines that yield the same delay over and over.
/// The names are the delay in seconds; all of them wait on scaled time.
/// </summary>
public static class WaitCache
{
    public static readonly WaitForSeconds EightHundredths = new WaitForSeconds(0.08f);
    public static readonly WaitForSeconds Fifteenth = new WaitForSeconds(1f / 15f);
    public static readonly WaitForSeconds Tenth = new WaitForSeconds(0.1f);
    public static readonly WaitForSeconds Fifth = new WaitForSeconds(0.2f);
    public static readonly WaitForSeconds Quarter = new WaitForSeconds(0.25f);
    public static readonly WaitForSeconds ThreeTenths = new WaitForSeconds(0.3f);
    public static readonly WaitForSeconds Half = new WaitForSeconds(0.5f);
    public static readonly WaitForSeconds One = new WaitForSeconds(1f);
    public static readonly WaitForSeconds Six = new WaitForSeconds(6f);
    public static readonly WaitForSeconds Ten = new WaitForSeconds(10f);
}
