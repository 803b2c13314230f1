/*
 * Pins down the season level curve and the views built on it. With a diff of 100 and a max level
 * of 10, reaching level n takes 100·n(n+1)/2 XP, so levels start at 0, 100, 300 and so on up to
 * 5500. Anything above that is clamped to level 10. LevelBar shows the current and next level, the
 * XP against the next level's threshold, and a fill for progress within the level. XPView pops up
 * the XP of a kill or objective and hides after its lifetime.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Core;
using Xunit;
using static RewardsScene;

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
        // Levels beyond the max return the max level's 5500.
        Assert.Equal(5500, levels.GetLevelXP(12));
        Assert.Equal(new Vector2Int(0, 5500), levels.MinMaxXP);
        Assert.Equal("S1_XP", levels.XPKey);
    }

    [Fact]
    public void LevelForXpIsTheLastLevelReached()
    {
        var levels = Levels();

        // A level counts only once its threshold is reached, so 299 is still level 1.
        Assert.Equal(0, levels.GetLevelForXP(99));
        Assert.Equal(1, levels.GetLevelForXP(100));
        Assert.Equal(1, levels.GetLevelForXP(299));
        Assert.Equal(2, levels.GetLevelForXP(300));
        // Capped at the max level.
        Assert.Equal(10, levels.GetLevelForXP(99999));
    }

    private static LevelBar Bar(bool standalone)
    {
        LevelBar bar = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("LevelBar");
            // A standalone bar loads the signed-in player's XP itself; otherwise the caller passes
            // XP to Init.
            bar = go.AddComponent<LevelBar>().Set("_standalone", standalone).Set("_levelsInfo", Levels()).Set("_bar", go.AddComponent<Image>());
            foreach (var field in new[] { "_from", "_to", "_progress" }) bar.Set(field, Child(go, field).AddComponent<TextMeshProUGUI>());
        });
        return bar;
    }

    [Fact]
    public void StandaloneLevelBarShowsTheSeasonXpOfTheSignedInPlayer()
    {
        XsollaBackend.Reset();
        SignIn("player", ("S1_XP", "400"));

        var bar = Bar(standalone: true);

        Assert.Equal("2", bar.Get<TMP_Text>("_from").text);
        Assert.Equal("3", bar.Get<TMP_Text>("_to").text);
        Assert.Equal("400/600", bar.Get<TMP_Text>("_progress").text);
        // The fill is progress within the level: (400 − 300) / (600 − 300) = 1/3.
        Assert.Equal(1f / 3f, bar.Get<Image>("_bar").fillAmount, 3);
    }

    [Fact]
    public void LevelBarIsFullAtTheLastLevel()
    {
        var bar = Bar(standalone: false);

        // 6000 is above the 5500 cap, so both ends show level 10 and the bar is full.
        bar.Init(6000);

        Assert.Equal("10", bar.Get<TMP_Text>("_from").text);
        Assert.Equal("10", bar.Get<TMP_Text>("_to").text);
        Assert.Equal(1f, bar.Get<Image>("_bar").fillAmount);
    }

    [Fact]
    public void XpPopupShowsTheXpOfAKillOrObjectiveThenHides()
    {
        XPView view = null;
        GameObject popup = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("XPView");
            var player = Child(go, "Player"); // the player's data; its body is not part of this view
            player.SetActive(false);
            var data = player.AddComponent<PlayerData>();
            // A kill is worth 25 XP and an objective 50.
            data.LevelsInfo = Levels().Set("_xpPerKill", 25).Set("_xpPerObjective", 50);
            popup = Child(go, "Popup");
            view = go.AddComponent<XPView>().Set("_data", data).Set("_view", popup).Set("_xpText", popup.AddComponent<TextMeshProUGUI>())
                .Set("_lifetime", 1f).Set("_animDuration", 0.2f).Set("_curve", AnimationCurve.Linear(0, 0, 1, 1));
        });
        EngineHost.Step();

        view.OnKill();
        Assert.True(popup.activeSelf);
        Assert.Equal("+25", view.Get<TMP_Text>("_xpText").text);
        // A second event replaces the text while the popup is still up.
        view.OnObjective();
        Assert.Equal("+50", view.Get<TMP_Text>("_xpText").text);

        // 1.5 s is past both the 1 s lifetime and the 0.2 s animation.
        EngineHost.Run(1.5f);
        Assert.False(popup.activeSelf);
    }
}
