/*
 * Plays the scene through the GameTest helpers, one job of the game per test, and judges each job
 * only by what a player or the log would see: shown texts, time scale, positions and activity of
 * objects, sounds, PlayerPrefs and log lines. Each test begins with Launch, often after SaveStage
 * to stand for an earlier run. StartRun taps and waits out the 4.2 s countdown. StartQuietRun also
 * turns the spawner off, so figures set down with Place are the only ones about. Tests that change
 * the static GameScene.Stages data put the old value back in a finally block, because every later
 * test launches from those same stage objects.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// One test for each job of the game, played through the example's scene.
/// </summary>
public class JobTests : GameTest
{
    /// <summary>
    /// Each way of starting runs as its own case, and exactly one of the if lines below fires per
    /// case. Each of those helpers steps one frame, so "3" is already showing when it is read.
    /// </summary>
    [Theory]
    [InlineData("tap")]
    [InlineData("space")]
    [InlineData("enter")]
    [InlineData("click")]
    public void StartInputCountsDownThenRuns(string input)
    {
        // Time.timeScale is 0 here and is still 0 at "START!", so the countdown digits advance
        // while game time stands still.
        Launch();
        Assert.Equal("タップでスタート", Shown("CountdownText"));
        Assert.Equal(0f, Time.timeScale);

        if (input == "tap") Tap();
        if (input == "space") Press(Keyboard.current.spaceKey);
        if (input == "enter") Press(Keyboard.current.enterKey);
        if (input == "click") Press(Mouse.current.leftButton);

        Assert.Equal("3", Shown("CountdownText"));
        // Each wait is 1.05 s (63 frames of 1/60 s), a little over one second. This lets each wait
        // cross exactly one digit boundary despite frame rounding, and the four waits add up to
        // the 4.2 s that StartRun uses.
        Wait(1.05f);
        Assert.Equal("2", Shown("CountdownText"));
        Wait(1.05f);
        Assert.Equal("1", Shown("CountdownText"));
        Wait(1.05f);
        Assert.Equal("START!", Shown("CountdownText"));
        Assert.Equal(0f, Time.timeScale);
        Wait(1.05f);

        Assert.Equal(string.Empty, Shown("CountdownText"));
        Assert.Equal(1f, Time.timeScale);
        // The order is one "count" sound for each of 3, 2 and 1, then "start" with "START!".
        Assert.Equal(new[] { "count", "count", "count", "start" }, Stage.audioSource.oneShots.Select(c => c.name));
        Assert.True(Player.CurrentSpeed > 0f);
        Wait(2f);
        Assert.NotEmpty(ActiveCrowd());
        // Two seconds into the run the timer reads "20". In the HUD test it reads "21" after one
        // second, so the timer counts down by whole seconds.
        Assert.Equal("20", Shown("TimerText"));
    }

    [Fact]
    public void IdleStartPromptShowsTypedIntroPages()
    {
        Launch();
        // After 5.2 s of no input at the prompt, the intro's first page is being typed out. The
        // bound from 1 to characterCount - 1 holds only when some characters of the page are
        // revealed but not all of them.
        Wait(5.2f);
        TMP_Text intro = TextObject("IntroText");
        Assert.StartsWith("1/4\n", intro.GetParsedText());
        Assert.InRange(intro.maxVisibleCharacters, 1, intro.textInfo.characterCount - 1);

        // A tap during the intro only closes it and brings back the prompt; it does not start the
        // countdown.
        Tap();
        Assert.Equal(string.Empty, Shown("IntroText"));
        Assert.Equal("タップでスタート", Shown("CountdownText"));

        // Left idle again, the intro comes back and runs through pages 2/4 to 4/4, then gives way
        // to the prompt on its own.
        Wait(5.2f);
        Assert.True(RunUntil(() => Shown("IntroText").StartsWith("2/4"), 5f));
        Assert.True(RunUntil(() => Shown("IntroText").StartsWith("4/4"), 8f));
        Assert.True(RunUntil(() => Shown("CountdownText") == "タップでスタート", 5f));
        Assert.Equal(string.Empty, Shown("IntroText"));
    }

    [Fact]
    public void PauseOnSecondStageOffersContinueOrNewGameAtNextStart()
    {
        // Stage indices are zero-based, so a saved index of 1 shows as "STAGE 2". A plain launch
        // with that save offers no choice. Only after Host.Pause(true), which stands for the app
        // being paused, does the next launch show Continue and New Game.
        SaveStage(1);
        Launch();
        Assert.Equal("STAGE 2", Shown("StageText"));
        Assert.False(IsShown("ContinueButton"));
        Host.Pause(true);

        Launch();
        Assert.True(IsShown("ContinueButton"));
        Assert.True(IsShown("NewGameButton"));
        Tap();
        // While the choice is up, a tap shows neither the prompt nor a digit, so input waits for
        // one of the two buttons.
        Assert.Equal(string.Empty, Shown("CountdownText"));

        // The button's onClick is invoked directly. The step after it lets the countdown and the
        // buttons update before they are read.
        Find("ContinueButton").GetComponent<Button>().onClick.Invoke();
        Host.Step(Frame);
        Assert.Equal("3", Shown("CountdownText"));
        Assert.Equal("STAGE 2", Shown("StageText"));
        Assert.False(IsShown("ContinueButton"));

        Host.Pause(true);
        Launch();
        // New Game goes back to stage 1 and the tap prompt. A few frames pass before the texts are
        // read.
        Find("NewGameButton").GetComponent<Button>().onClick.Invoke();
        Wait(0.1f);
        Assert.Equal("STAGE 1", Shown("StageText"));
        Assert.Equal("タップでスタート", Shown("CountdownText"));
    }

    [Fact]
    public void HudShowsTimerDistanceSpeedStageAndWarnsNearGoal()
    {
        Launch();
        StartRun();
        Wait(1f);
        Assert.Equal("STAGE 1", Shown("StageText"));
        Assert.Equal("21", Shown("TimerText"));
        // U+2007 is a figure space, a blank as wide as a digit, and it sits in front of the number
        // in both lines. The regex accepts any remaining distance from 110 to 119 m.
        Assert.Matches(@"^GOALまで\n\u200711[0-9] m$", Shown("DistanceText"));
        Assert.Equal("時速 \u200718.0 km", Shown("DistanceDetailText"));

        TMP_Text distance = TextObject("DistanceText");
        // The left Shift key is held to sprint so the goal comes within 40 s. The condition also
        // waits for a frame where the player is not crowd-slowed, and one more frame lets the HUD
        // turn the distance red before its colour is read.
        Host.Hold(Keyboard.current.leftShiftKey);
        Assert.True(RunUntil(() => Stage.GetRemainingDistance() < 10f && !Player.IsCrowdSlowed, 40f));
        Host.Step(Frame);
        Assert.Equal(Color.red, distance.color);
    }

    [Fact]
    public void CrowdsSpawnInLanesAtTheRightEdgeAndLeavePastTheLeft()
    {
        // testStartStage is one-based, so 2 starts "STAGE 2", which is Stages[1]. Its burst period
        // is set to 5 s for this launch only. The finally block restores it even if Launch throws,
        // and the burst checks below still expect the 5 s period.
        StageCrowdSettings crowdSettings = GameScene.Stages[1].crowd;
        float burstEverySec = crowdSettings.burstEverySec;
        crowdSettings.burstEverySec = 5f;
        try
        {
            Launch(testStartStage: 2);
        }
        finally
        {
            crowdSettings.burstEverySec = burstEverySec;
        }
        StartRun();
        // Lane 0 is at y -1.1, lane 1 at -2.0 and lane 2 at -2.9, as Place sets them with
        // LaneCenterY + (1 - lane) * 0.9. For example, lane 2 gives -2 + (-1) * 0.9 = -2.9.
        float[] laneYs = { -1.1f, -2f, -2.9f };
        bool seenOnLeft = false;
        var lanesSeen = new System.Collections.Generic.HashSet<int>();
        // The loop runs 25 * 60 = 1500 frames, or 25 s. Every frame it checks the maxActive cap,
        // that only Normal and Heavy clones are present, lane heights to 3 decimals, and that x
        // stays within (-11.5, 11.4].
        for (int i = 0; i < 25 * 60; i++)
        {
            Host.Step(Frame);
            CrowdController[] active = ActiveCrowd();
            Assert.True(active.Length <= GameScene.Stages[1].crowd.maxActive);
            foreach (CrowdController crowd in active)
            {
                Assert.Contains(crowd.name, new[] { "CrowdNormal(Clone)", "CrowdHeavy(Clone)" });
                Assert.Equal(laneYs[crowd.CurrentLaneIndex], crowd.transform.position.y, 3);
                Assert.True(crowd.transform.position.x > -11.4f - 0.1f);
                Assert.True(crowd.transform.position.x <= 11.4f);
                // A figure seen below x = -10 shows that figures get past the player before they
                // leave.
                seenOnLeft |= crowd.transform.position.x < -10f;
                lanesSeen.Add(crowd.CurrentLaneIndex);
            }
        }
        Assert.True(seenOnLeft);
        Assert.Contains("Spawn tick: k=1.00", Log.ToString());
        Assert.Equal(3, lanesSeen.Count);

        // Bursts come every 5 s of run time and end within their 1.2 s.
        string bursts = string.Concat(System.Text.RegularExpressions.Regex.Matches(Log.ToString(), @"burst=(True|False)").Select(m => m.Groups[1].Value[0]));
        // Each logged burst flag becomes one letter, so a log reading burst=False, burst=True,
        // burst=True, burst=False gives "FTTF". Each "FT" is a burst beginning, and 25 s at a 5 s
        // period must give at least three. "TTTT" would mean one burst lasted four logged ticks.
        // The letter string is passed as the failure message.
        Assert.True(System.Text.RegularExpressions.Regex.Matches(bursts, "FT").Count >= 3, bursts);
        Assert.DoesNotContain("TTTT", bursts);
    }

    [Fact]
    public void PunchKnocksOutNormalAtOnceAndHeavyOnSecondHit()
    {
        Launch();
        StartQuietRun();
        // At x = -3.8 a Normal figure is within punch reach. Within 0.2 s of the punch it is
        // tilted and shrinking, and by 0.7 s it is gone.
        CrowdController normal = Place(GameScene.NormalPrefab, -3.8f);
        Press(Keyboard.current.spaceKey);
        Wait(0.2f);
        Assert.NotEqual(0f, normal.transform.rotation.z);
        Assert.True(normal.transform.localScale.x < 1f);
        Wait(0.5f);
        Assert.False(normal.gameObject.activeSelf);
        // An internal score of 100 shows as 10, a tenth of it.
        Assert.Equal("SCORE :\n10", TextObject("ScoreText").text);
        Assert.Equal(1, ScoreManager.Instance.TotalKnockouts);
        Assert.Equal(1, Player.CrowdKoCount);
        Wait(0.5f);
        // Once the knockout's effect has settled, speed is base speed plus one boost.
        Assert.Equal(Player.baseSpeed + Player.crowdKoBoostPerHit, Player.CurrentSpeed, 3);

        // The first punch only pushes the Heavy figure back, to a larger x, and scores nothing.
        // The second punch knocks it out.
        CrowdController heavy = Place(GameScene.HeavyPrefab, -3.8f);
        Press(Keyboard.current.spaceKey);
        Wait(0.7f);
        Assert.True(heavy.gameObject.activeSelf);
        Assert.True(heavy.transform.position.x > -3.8f);
        Assert.Equal(1, ScoreManager.Instance.TotalKnockouts);
        Press(Keyboard.current.spaceKey);
        Wait(0.7f);
        Assert.False(heavy.gameObject.activeSelf);
        Assert.Equal(2, ScoreManager.Instance.TotalKnockouts);
    }

    [Fact]
    public void CrowdOnThePlayerSlowsItCutsTheBoostAndBreaksTheCombo()
    {
        Launch();
        StartQuietRun();
        // Two knockouts give a combo of 2 and a knockout count of 2, which the contact below wipes
        // out.
        KnockOutNormals(2);
        Assert.Equal(2, ComboManager.Instance.ComboCount);
        Assert.Equal(2, Player.CrowdKoCount);

        // At x = -5, short of the -3.8 punch spot, the figure is on the player. The combo breaks
        // on the very next frame, the slow starts between 0.5 and 0.7 s later, and after 0.5 s
        // more it deepens to the heavy slow.
        Place(GameScene.NormalPrefab, -5f);
        Host.Step(Frame);
        Assert.Equal(0, ComboManager.Instance.ComboCount);
        Wait(0.5f);
        Assert.False(Player.IsCrowdSlowed);
        Wait(0.2f);
        Assert.True(Player.IsCrowdSlowed);
        Assert.Equal(0, Player.CrowdKoCount);
        Assert.Equal(Player.baseSpeed * Player.crowdSlowMultiplier, Player.CurrentSpeed, 3);
        Wait(0.5f);
        Assert.True(Player.IsCrowdHeavySlowed);
        Assert.Equal(Player.baseSpeed * Player.crowdHeavySlowMultiplier, Player.CurrentSpeed, 3);
    }

    [Fact]
    public void LanesChangeByKeysAndSwipesAndOtherLanesDoNotCount()
    {
        Launch(testStartStage: 2);
        StartQuietRun();
        Assert.Equal(1, Player.CurrentLaneIndex);
        // W moves up to lane 0 at y -1.1. Down arrow and then S each move one lane down, 0 to 2,
        // because every Press steps its own frame.
        Press(Keyboard.current.wKey);
        Wait(0.2f);
        Assert.Equal(0, Player.CurrentLaneIndex);
        Assert.Equal(-1.1f, Player.transform.position.y, 3);
        Press(Keyboard.current.downArrowKey);
        Press(Keyboard.current.sKey);
        Assert.Equal(2, Player.CurrentLaneIndex);
        // Screen y grows upward, so a swipe from y 400 to 640 moves up a lane, 2 to 1. The reverse
        // swipe after the up arrow brings 0 back to 1.
        Touch(new Vector2(960f, 400f), new Vector2(960f, 640f));
        Assert.Equal(1, Player.CurrentLaneIndex);
        Press(Keyboard.current.upArrowKey);
        Touch(new Vector2(960f, 640f), new Vector2(960f, 400f));
        Assert.Equal(1, Player.CurrentLaneIndex);
        Wait(0.2f);

        // Beside the player at -5 in lane 2 and ahead of it at -3.8 in lane 0: both would count in
        // the player's own lane, as the tests above show, but the player is in lane 1, so neither
        // slows it or is punched.
        CrowdController beside = Place(GameScene.NormalPrefab, -5f, lane: 2);
        CrowdController ahead = Place(GameScene.NormalPrefab, -3.8f, lane: 0);
        Press(Keyboard.current.spaceKey);
        Wait(1.5f);
        Assert.False(Player.IsCrowdSlowed);
        Assert.True(ahead.gameObject.activeSelf);
        Assert.Equal(0, ScoreManager.Instance.TotalKnockouts);
    }

    [Fact]
    public void KnockoutsWithinTheWindowBuildComboAndMultiplyScore()
    {
        Launch();
        StartQuietRun();
        // Knockouts score 100, 100 and 200, since the third one starts the x2 multiplier.
        KnockOutNormals(3);
        // At 240 fps the combo line stays the same over consecutive frames.
        for (int i = 0; i < 30; i++)
        {
            // 30 frames at 1/240 s cover 0.125 s. The combo line must read the same on each of
            // them.
            Host.Step(1f / 240f);
            Assert.Equal("3 COMBO!\nSCORE x2", Shown("DistanceComboText"));
        }
        Assert.Equal(100 + 100 + 200, ScoreManager.Instance.score);
        // The line clears once the combo window of about 2 s has run out.
        Wait(2.1f);
        Assert.Equal(string.Empty, Shown("DistanceComboText"));
    }

    [Fact]
    public void GoalStopsSpawningBringsStationAndLoadsNextStageKeepingScore()
    {
        Launch();
        StartRun();
        // Sprinting and pressing Space on every frame of RunUntil clears the way. RunUntil steps
        // the frames itself, so Host.Press is used instead of Press.
        Host.Hold(Keyboard.current.leftShiftKey);
        Assert.True(RunUntil(() => Stage.GetRemainingDistance() <= 30f, 40f, () => Host.Press(Keyboard.current.spaceKey)));
        Host.Step(Frame);
        Assert.Contains("[CrowdSpawnerCC] SpawnLoop STOP", Log.ToString());
        // After spawning stops, the station appears and moves left until the goal is reached.
        Assert.True(RunUntil(() => IsShown("Station(Clone)"), 10f));
        Transform station = Find("Station(Clone)").transform;
        float stationX = station.position.x;
        Assert.True(RunUntil(() => Stage.GoalReached, 10f));
        Assert.True(station.position.x < stationX);
        // A run started again on the same player takes input again.
        Player.StartRun();
        Press(Keyboard.current.digit1Key);
        Assert.True(Player.GetComponent<Animator>().GetBool("punch"));
        int score = ScoreManager.Instance.score;
        Assert.True(score > 0);

        Assert.True(RunUntil(() => !Player.gameObject.activeSelf, 5f));
        Host.Step(Frame);
        Assert.True(IsShown("GoalImage"));
        // Once the player is hidden and the goal image is up, stage 2 loads within 3 s. The
        // internal score carries over, and its display is score / 10 with integer division, so
        // 1234 would show as 123.
        Assert.True(RunUntil(() => Shown("StageText") == "STAGE 2", 3f));
        Assert.Same(GameScene.Stages[1], Stage.CurrentStageData);
        Assert.True(Player.LaneGameplayEnabled);
        Assert.Equal(score, ScoreManager.Instance.score);
        Assert.Equal($"SCORE :\n{score / 10}", TextObject("ScoreText").text);
    }

    [Fact]
    public void LastStageEndsOnFinalResultAndTapRestartsAtStageOne()
    {
        // A saved index of 2 is the last stage, "STAGE 3". Punching on every frame carries the run
        // through to the final result within 50 s.
        SaveStage(2);
        Launch();
        Assert.Equal("STAGE 3", Shown("StageText"));
        StartRun();
        Assert.True(RunUntil(() => Shown("FinalResultText").Length > 0, 50f, () => Host.Press(Keyboard.current.spaceKey)));
        string result = Shown("FinalResultText");
        Assert.StartsWith("ALL CLEAR\n\nFINAL SCORE\n" + ScoreManager.Instance.DisplayScore + "\n\n", result);
        Assert.Contains($"最高時速  {ScoreManager.Instance.MaxSpeedKmh:0.0} km/h", result);
        Assert.Contains($"撃破数  {ScoreManager.Instance.TotalKnockouts}", result);
        Assert.True(ScoreManager.Instance.TotalKnockouts > 0);
        // The final result freezes time, and the goal image is not shown over it.
        Assert.Equal(0f, Time.timeScale);
        Assert.False(IsShown("GoalImage"));

        // A tap on the final result starts over at stage 1 with the score back to 0.
        Tap();
        Host.Step(Frame);
        Assert.Equal("STAGE 1", Shown("StageText"));
        Assert.Equal(0, ScoreManager.Instance.score);
    }

    [Fact]
    public void TimeOutShowsGameOverAndTapRetriesWithScoreReset()
    {
        float timeLimit = GameScene.Stages[0].timeLimit;
        // The time limit of stage 1 is cut to 3 s so the timer runs out during the test. The
        // finally block restores it after the whole test, because Launch runs inside the try.
        GameScene.Stages[0].timeLimit = 3f;
        try
        {
            Launch();
            StartQuietRun();
            KnockOutNormals(1);
            // One Normal knockout is 100 internally, and it must not survive the retry below.
            Assert.Equal(100, ScoreManager.Instance.score);
            Assert.True(RunUntil(() => Stage.IsGameOverAwaitingRetry, 3f));
            Host.Step(Frame);

            Assert.Equal("0", Shown("TimerText"));
            Assert.True(IsShown("GameOverImage"));
            Transform retry = Find("RetryPromptImage").transform;
            Vector3 scale = retry.localScale;
            // The retry prompt's scale changes within 0.3 s, so the prompt is animated.
            Wait(0.3f);
            Assert.NotEqual(scale.x, retry.localScale.x);
            Assert.Equal("player_down", Player.GetComponent<SpriteRenderer>().sprite.name);

            // A tap on game over goes back to the stage 1 prompt with the score reset.
            Tap();
            Host.Step(Frame);
            Assert.False(IsShown("GameOverImage"));
            Assert.Equal("タップでスタート", Shown("CountdownText"));
            Assert.Equal("STAGE 1", Shown("StageText"));
            Assert.Equal(0, ScoreManager.Instance.score);
        }
        finally
        {
            GameScene.Stages[0].timeLimit = timeLimit;
        }
    }

    [Fact]
    public void ScoreShowsATenthOfTheInternalScoreAndResetsOnAFreshStart()
    {
        Launch();
        // AddScore(1234) shows "123": the display is a tenth of the score, rounded down.
        ScoreManager.Instance.AddScore(1234);
        Assert.Equal("SCORE :\n123", TextObject("ScoreText").text);

        // The scene is reloaded through SceneManager rather than Launch, so only the progress
        // reset, and not the reflection reset of statics, comes before the reload. Two frames pass
        // before the score is read.
        Stage.ResetStageSequenceProgress();
        UnityEngine.SceneManagement.SceneManager.LoadScene(GameScene.Name);
        Host.Step(Frame);
        Host.Step(Frame);
        Assert.Equal(0, ScoreManager.Instance.score);
        Assert.Equal("SCORE :\n0", TextObject("ScoreText").text);
    }

    [Fact]
    public void MidgroundTilesScrollsWithTheRunAndWraps()
    {
        Launch();
        // Sorted by x, the tiles start with a left edge at -8.89, each left edge meets the
        // previous right edge, and the last right edge lies past 8.89, so the row has no gaps
        // across that span.
        MidPart[] parts = Object.FindObjectsOfType<MidPart>().OrderBy(p => p.transform.position.x).ToArray();
        Assert.Equal(-8.89f, parts[0].transform.position.x - parts[0].WorldWidth / 2f, 2);
        for (int i = 1; i < parts.Length; i++)
            Assert.Equal(parts[i - 1].transform.position.x + parts[i - 1].WorldWidth / 2f, parts[i].transform.position.x - parts[i].WorldWidth / 2f, 3);
        Assert.True(parts[parts.Length - 1].transform.position.x + parts[parts.Length - 1].WorldWidth / 2f > 8.89f);

        StartRun();
        MidPart building = parts.First(p => p.GetComponent<BGPart>() == null);
        MidPart tree = parts.First(p => p.GetComponent<BGPart>() != null);
        float buildingX = building.transform.position.x;
        float treeX = tree.transform.position.x;
        Wait(0.5f);
        // The expected scroll speed is scrollSpeed scaled by CurrentSpeed / baseSpeed. Over 0.5 s
        // a tile without BGPart moves speed * 0.5, and a tile with BGPart moves 1.5 times that.
        float speed = Stage.scrollSpeed * Player.CurrentSpeed / Player.baseSpeed;
        Assert.Equal(buildingX - speed * 0.5f, building.transform.position.x, 1);
        Assert.Equal(treeX - speed * 1.5f * 0.5f, tree.transform.position.x, 1);

        MidPart first = parts[0];
        // The first tile started on the far left and scrolls left, so finding it wholly right of x
        // = 0 shows it was moved to the other end.
        Assert.True(RunUntil(() => first.transform.position.x > 0f, 5f));
        Assert.True(first.transform.position.x - first.WorldWidth / 2f > 0f);
    }

    [Fact]
    public void BgmLoopsStopsResumesAndFadesOut()
    {
        Launch();
        BGMController bgm = Object.FindObjectOfType<BGMController>();
        // Music is already playing and looping at launch, before any tap. Stop and resume act at
        // once, with no frame stepped.
        Assert.True(bgm.audioSource.isPlaying);
        Assert.True(bgm.audioSource.loop);
        bgm.StopBGM();
        Assert.False(bgm.audioSource.isPlaying);
        bgm.ResumeBGM();
        Assert.True(bgm.audioSource.isPlaying);

        StartRun();
        // Halfway through a 1 s fade the volume is about 0.5 and the music still plays. After it
        // ends, playback stops and the volume is back at 1.
        bgm.FadeOut(1f);
        Wait(0.5f);
        Assert.InRange(bgm.audioSource.volume, 0.4f, 0.6f);
        Assert.True(bgm.audioSource.isPlaying);
        Wait(0.6f);
        Assert.False(bgm.audioSource.isPlaying);
        Assert.Equal(1f, bgm.audioSource.volume);
    }

    [Fact]
    public void DebugKeysSprintToggleLogsDumpForcePunchAndRun()
    {
        Launch();
        StartQuietRun();
        Host.Hold(Keyboard.current.leftShiftKey);
        Wait(0.5f);
        // Holding left Shift gives baseSpeed * sprintMultiplier, and releasing it gives base speed
        // again.
        Assert.Equal(Player.baseSpeed * Player.sprintMultiplier, Player.CurrentSpeed, 3);
        Host.Release(Keyboard.current.leftShiftKey);
        Wait(0.5f);
        Assert.Equal(Player.baseSpeed, Player.CurrentSpeed, 3);

        Animator animator = Player.GetComponent<Animator>();
        // Key 2 sets punchType 1 and key 1 sets punchType 0, and both set "punch".
        Press(Keyboard.current.digit2Key);
        Assert.Equal(1, animator.GetInteger("punchType"));
        Assert.True(animator.GetBool("punch"));
        Press(Keyboard.current.digit1Key);
        Assert.Equal(0, animator.GetInteger("punchType"));

        // The trigger is cleared first, so the check after R sees a trigger set by R itself.
        animator.ResetTrigger(Animator.StringToHash("StartRun"));
        Press(Keyboard.current.rKey);
        Assert.True(animator.GetBool("StartRun"));

        Press(Keyboard.current.pKey);
        Assert.Contains("name='punchType', type=Int, value=0", Log.ToString());

        // L turns verbose logging off. Only the log written after that point is searched, so the
        // earlier "StartRun trigger fired" line does not count.
        Press(Keyboard.current.lKey);
        Assert.Contains("[PlayerController] verbose = False", Log.ToString());
        int logged = Log.ToString().Length;
        Press(Keyboard.current.rKey);
        Assert.DoesNotContain("StartRun trigger fired", Log.ToString().Substring(logged));
    }

    [Fact]
    public void AndroidBackQuitsAndSavesProgress()
    {
        SaveStage(1);
        // On Android, Escape asks to quit, and progress is saved, so the next launch offers
        // Continue. Compare EscapeQuitsOnlyOnAndroid.
        Launch(platform: RuntimePlatform.Android);
        Press(Keyboard.current.escapeKey);
        Assert.True(Host.QuitRequested);

        Launch(platform: RuntimePlatform.Android);
        Assert.True(IsShown("ContinueButton"));
    }

    [Fact]
    public void TestStartStageStartsThereAndLeavesSavedProgressAlone()
    {
        SaveStage(0);
        // A test start stage of 3 shows "STAGE 3" but is not written to PlayerPrefs. After a pause
        // and quit, the next launch is stage 1 with the saved index still 0.
        Launch(testStartStage: 3);
        Assert.Equal("STAGE 3", Shown("StageText"));
        Host.Pause(true);
        Application.Quit();

        Launch();
        Assert.Equal("STAGE 1", Shown("StageText"));
        Assert.False(IsShown("ContinueButton"));
        Assert.Equal(0, PlayerPrefs.GetInt("StageManager.SavedStageIndex", -1));
    }
}
