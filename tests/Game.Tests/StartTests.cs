using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// J03 and J05/J17/J18/J19: from the title to a run, as a player would.
[Collection("Engine")]
public class StartTests
{
    [Fact]
    public void PlayOfflineReachesTheHubAndFreshRunBringsWaveOneEnemies()
    {
        using var world = new World();
        world.FreshRun();
        var player = PlayerController3D.Instance.transform;
        float x = player.position.x;
        world.Hold(Key.D, 1f);
        Assert.True(player.position.x > x + 1f, "a held key moves the player");
        world.Until(() => BaseEnemyAI.ActiveEnemies.Count > 0, 40f, "wave 1 enemies");
    }
}
