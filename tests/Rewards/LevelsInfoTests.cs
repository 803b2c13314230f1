using UnityEngine;
using Xunit;

public class LevelsInfoTests : EngineTest
{
    private static LevelsInfo Levels()
    {
        return ScriptableObject.CreateInstance<LevelsInfo>().Set("_diff", 100).Set("_maxLevel", 10).Set("_season", "S1");
    }

    [Fact]
    public void XpCurveGrowsByTheDiffEachLevel()
    {
        var levels = Levels();

        Assert.Equal(0, levels.GetLevelXP(0));
        Assert.Equal(100, levels.GetLevelXP(1));
        Assert.Equal(300, levels.GetLevelXP(2));
        Assert.Equal(5500, levels.GetLevelXP(10));
        Assert.Equal(5500, levels.GetLevelXP(12));
        Assert.Equal(new Vector2Int(0, 5500), levels.MinMaxXP);
        Assert.Equal("S1_XP", levels.XPKey);
    }

    [Fact]
    public void LevelForXpIsTheLastLevelReached()
    {
        var levels = Levels();

        Assert.Equal(0, levels.GetLevelForXP(99));
        Assert.Equal(1, levels.GetLevelForXP(100));
        Assert.Equal(1, levels.GetLevelForXP(299));
        Assert.Equal(2, levels.GetLevelForXP(300));
        Assert.Equal(10, levels.GetLevelForXP(99999));
    }
}
