/*
 * Each test launches, most of them start a quiet run so only placed figures are about, and then
 * one rule of play is checked through speeds, counters, the log or the launch screen. These are
 * the rules the game's jobs depend on.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// The rules and branches the jobs rest on.
/// </summary>
public class RuleTests : GameTest
{
    [Fact]
    public void WhiffSlowsThePlayerAndDelaysTheNextPunch()
    {
        Launch();
        StartQuietRun();
        Press(Keyboard.current.spaceKey);
        Wait(0.2f);
        // A punch with nothing in reach drops speed below 80% of base within 0.2 s. A second punch
        // 0.3 s after the first is refused by the cooldown.
        Assert.True(Player.CurrentSpeed < Player.baseSpeed * 0.8f);
        Assert.Contains("Whiff speed penalty", Log.ToString());

        Wait(0.1f);
        Press(Keyboard.current.spaceKey);
        Assert.Contains("Punch blocked by cooldown", Log.ToString());
    }

    [Fact]
    public void OnePunchKnocksOutOneFigureOnly()
    {
        Launch();
        StartQuietRun();
        CrowdController first = Place(GameScene.NormalPrefab, -3.8f);
        // Both figures, 0.1 apart, are in reach, yet exactly one is knocked out: one stays active
        // and the other does not.
        CrowdController second = Place(GameScene.NormalPrefab, -3.7f);
        Press(Keyboard.current.spaceKey);
        Wait(0.7f);
        Assert.Equal(1, ScoreManager.Instance.TotalKnockouts);
        Assert.NotEqual(first.gameObject.activeSelf, second.gameObject.activeSelf);
    }

    [Fact]
    public void HeavyKnockoutGivesTheLargerBoost()
    {
        Launch();
        StartQuietRun();
        Place(GameScene.HeavyPrefab, -3.8f);
        Press(Keyboard.current.spaceKey);
        Wait(0.3f);
        Press(Keyboard.current.spaceKey);
        Wait(1f);
        // Two punches 0.3 s apart knock out the Heavy figure. The boost is the per-hit boost times
        // the heavy multiplier.
        float boost = Player.crowdKoBoostPerHit * Player.heavyCrowdKoBoostMultiplier;
        Assert.Equal(Player.baseSpeed + boost, Player.CurrentSpeed, 3);
    }

    [Fact]
    public void ComboMultiplierIsCappedAndTheComboEndsWithItsWindow()
    {
        Launch();
        StartQuietRun();
        int[] scores = Enumerable.Range(0, 12).Select(_ => ComboManager.Instance.RegisterKnockout(100)).ToArray();
        // The first two knockouts score x1. Knockouts 3 to 5 score x2, 6 to 8 score x3, and from
        // the 9th on the multiplier stays capped at x4.
        Assert.Equal(new[] { 100, 100, 200, 200, 200, 300, 300, 300, 400, 400, 400, 400 }, scores);
        Assert.True(ComboManager.Instance.IsComboVisible);
        Wait(1f);
        // About half the window is left after 1 s, so the window is about 2 s.
        Assert.InRange(ComboManager.Instance.ComboRemain01, 0.4f, 0.6f);
        Wait(1.1f);
        Assert.Equal(0, ComboManager.Instance.ComboCount);
        Assert.False(ComboManager.Instance.IsComboVisible);
    }

    [Fact]
    public void PauseOnTheFirstStageOffersNoResumeChoice()
    {
        Launch();
        Host.Pause(true);
        Launch();
        // A pause on stage 1 gives a plain tap prompt at the next launch.
        Assert.False(IsShown("ContinueButton"));
        Assert.Equal("タップでスタート", Shown("CountdownText"));
    }

    [Fact]
    public void EscapeQuitsOnlyOnAndroid()
    {
        Launch();
        // The default platform is LinuxPlayer.
        Press(Keyboard.current.escapeKey);
        Assert.False(Host.QuitRequested);
    }
}
