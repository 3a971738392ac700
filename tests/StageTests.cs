/*
 * Checks a single stage's event selection and its effects on the stubbed player. The tests cover
 * choosing an offer by key, button or timeout, permanent versus single-stage effects across
 * scenes, and the map-tool status panel. Offers and choices are read back by parsing the last
 * matching log lines.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;
using UnityEngine;
using Xunit;
using static GameHost;

public class StageTests
{
    /// <summary>
    /// Takes the last Offer log line and splits it on comma-space into card ids, in slot order.
    /// </summary>
    static string[] LastOffer() => Regex.Matches(Log.ToString(), @"\] Offer: (.*)").Last().Groups[1].Value.Trim().Split(", ");

    static string LastSelected() => Regex.Matches(Log.ToString(), @"\] Selected: (\S+)").Last().Groups[1].Value;

    [Fact]
    public void OfferIsChosenByKeyButtonOrTimeout()
    {
        Load("[UI]\nEnglish = true\n");
        EnterLevel();
        var screen = Host.Screen;
        Assert.StartsWith("Choose an event   25 s", screen);
        var offer = LastOffer();
        Assert.Equal(3, offer.Distinct().Count());
        Assert.Equal(new[] { "[Select [1]]", "[Select [2]]", "[Select [3]]" }, screen.Split('\n').Where(line => line.StartsWith("[Select")));
        Assert.Contains("Danger ", screen);
        // Level generation waits until the offer is resolved.
        Assert.False(SemiFunc.LevelGenDone());
        // Key 2 picks the second slot, offer[1].
        Host.Press(KeyCode.Alpha2);
        Finish();
        Assert.Equal(offer[1], LastSelected());
        Assert.True(SemiFunc.LevelGenDone());
        Assert.NotEmpty(FindAll<EnemyParent>());

        RunManager.instance.ChangeLevel(LevelKind.Level);
        Host.Step();
        offer = LastOffer();
        Host.Click("Select [3]");
        Finish();
        Assert.Equal(offer[2], LastSelected());

        RunManager.instance.ChangeLevel(LevelKind.Level);
        Host.Step();
        offer = LastOffer();
        // Still open at 24 of the 25 seconds; the extra 1.5 s passes the limit, and the first slot
        // is chosen.
        Host.Run(24f);
        Assert.False(SemiFunc.LevelGenDone());
        Host.Run(1.5f);
        Finish();
        Assert.Equal(offer[0], LastSelected());
        Assert.True(SemiFunc.LevelGenDone());
    }

    [Fact]
    public void PermanentStacksCarryOverWhileStageEffectsEndWithTheScene()
    {
        Stage("maxHp");
        Assert.Equal(102, Health.maxHealth);
        RunManager.instance.ChangeLevel(LevelKind.Level);
        Host.Step();
        Choose("moveSpeed");
        // The max health of 102 stays, and the single-stage moveSpeed raises the speed from 2 to
        // 2.4.
        Assert.Equal((102, 2.4f), (Health.maxHealth, PlayerController.instance.speedCurrent));
        RunManager.instance.ChangeLevel(LevelKind.Shop);
        Finish();
        // Moving to the shop ends moveSpeed, but the permanent maxHp stays.
        Assert.Equal((102, 2f), (Health.maxHealth, PlayerController.instance.speedCurrent));
        RunManager.instance.ChangeLevel(LevelKind.Level);
        Host.Step();
        Choose("maxHp");
        Assert.Equal(104, Health.maxHealth);
        RunManager.instance.ChangeLevel(LevelKind.Lobby);
        Host.Step();
        RunManager.instance.ChangeLevel(LevelKind.Level);
        Host.Step();
        Choose("heal");
        // Health is back to 100 after passing through the lobby, so the stacks no longer apply.
        Assert.Equal(100, Health.maxHealth);
    }

    [Fact]
    public void StatusPanelShowsWhileTheMapToolIsOut()
    {
        Stage("maxHp");
        // The panel stays hidden until Tab brings out the map tool.
        Assert.DoesNotContain("現在のイベント", Host.Screen);
        Host.Press(KeyCode.Tab);
        Host.Step();
        Assert.Equal("現在のイベント\n頑丈な体 [バフ]\n最大HPが1回につき2増える。\n\n永続効果\n頑丈な体 ×1   最大HP 合計 +2", Host.Screen);
        RunManager.instance.ChangeLevel(LevelKind.Shop);
        Finish();
        Host.Press(KeyCode.Tab);
        Host.Step();
        // After the shop, no current event is shown, but the permanent stack line remains.
        Assert.StartsWith("現在のイベント\nなし\n\n永続効果\n頑丈な体 ×1", Host.Screen);
    }
}
