using UnityEngine;
using Xunit;

// The plain slips of the first commit that gave wrong results, each through the game's own code.
[Collection("Engine")]
public class SlipTests
{
    [Fact]
    public void TotalXpEarnedIsWhatTheLevelUpsCharged()
    {
        using var world = new World();
        world.FreshRun();
        var xp = ExperienceSystem.Instance;
        xp.GainXP(1000);
        Assert.True(xp.CurrentLevel > 2);
        Assert.Equal(1000, xp.GetTotalXPEarned());
    }

    [Fact]
    public void StandingStillAtRunStartEarnsNoSpeedXp()
    {
        using var world = new World();
        world.FreshRun();
        world.Seconds(1.5f);
        Assert.Equal(0f, PlayerStats.Instance.statXP[2]);
        Assert.Equal(0, PlayerStats.Instance.statXPLevel[2]);
    }
}
