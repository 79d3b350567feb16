/// <summary>
/// What a tour lends the player for practice and takes back when the pass ends, completed or bailed. The
/// tour's stat beat lends a practice point (PlayerStats.LendSandboxPoint) when no real one is due; that
/// point, and the stat it was applied to, never outlive the tour.
/// </summary>
public static class TutorialSandbox
{
    public static void TearDown()
    {
        PlayerStats.Instance?.RevertSandboxPoint();
    }
}
