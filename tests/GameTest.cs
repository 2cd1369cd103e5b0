using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the example's scene on the engine stand-in, with PlayerPrefs in a file of the test's own
/// and the log kept for reading.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected const float Frame = 1f / 60f;
    readonly string prefsPath = Path.Combine(Path.GetTempPath(), $"prefs-{Guid.NewGuid():N}.txt");
    readonly TextWriter standardError = Console.Error;
    protected readonly StringWriter Log = new StringWriter();

    protected GameTest()
    {
        Console.SetError(Log);
        UnityEngine.Random.InitState(7);
        Host.Reset(prefsPath);
        GameScene.Register();
    }

    public void Dispose()
    {
        Console.SetError(standardError);
        File.Delete(prefsPath);
        Assert.Empty(Host.Exceptions);
    }

    /// <summary>
    /// A start of the program: engine, statics and scene anew, PlayerPrefs as the last run left them.
    /// </summary>
    protected void Launch(int testStartStage = 0, RuntimePlatform platform = RuntimePlatform.LinuxPlayer)
    {
        Host.Reset(prefsPath);
        Host.SetPlatform(platform);
        foreach (string name in new[] { "persistedStageIndex", "resumeStageSequence" })
        {
            FieldInfo field = typeof(StageManager).GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
            field.SetValue(null, Activator.CreateInstance(field.FieldType));
        }
        GameScene.Register(testStartStage);
        Host.LoadScene(GameScene.Name);
        Host.Step(Frame);
    }

    /// <summary>
    /// PlayerPrefs as an earlier run on that stage would have saved them.
    /// </summary>
    protected static void SaveStage(int stageIndex)
    {
        PlayerPrefs.SetInt("StageManager.SavedStageIndex", stageIndex);
        PlayerPrefs.Save();
    }

    protected static StageManager Stage => Object.FindObjectOfType<StageManager>();
    protected static PlayerController Player => Stage.player;
    protected static CrowdSpawnerCC Spawner => Object.FindObjectOfType<CrowdSpawnerCC>();

    protected static void Wait(float seconds) => Host.Run(seconds, Frame);

    protected static void Press(ButtonControl control)
    {
        Host.Press(control);
        Host.Step(Frame);
    }

    protected static void Touch(Vector2 from, Vector2 to)
    {
        Host.TouchDown(from);
        Host.Step(Frame);
        Host.TouchUp(to);
        Host.Step(Frame);
    }

    protected static void Tap() => Touch(new Vector2(960f, 540f), new Vector2(960f, 540f));

    /// <summary>
    /// Taps and waits out the countdown.
    /// </summary>
    protected static void StartRun()
    {
        Tap();
        Wait(4.2f);
    }

    /// <summary>
    /// Runs frames until the condition holds, at most the given game seconds.
    /// </summary>
    protected static bool RunUntil(Func<bool> condition, float seconds, Action everyFrame = null)
    {
        for (float t = 0f; t < seconds; t += Frame)
        {
            if (condition())
                return true;
            everyFrame?.Invoke();
            Host.Step(Frame);
        }
        return condition();
    }

    protected static TMP_Text TextObject(string name) => Object.FindObjectsOfType<TMP_Text>(true).FirstOrDefault(t => t.name == name);

    /// <summary>
    /// The text as it reads on screen, or empty when its object is hidden.
    /// </summary>
    protected static string Shown(string name)
    {
        TMP_Text text = TextObject(name);
        return text != null && text.gameObject.activeInHierarchy ? text.GetParsedText() : string.Empty;
    }

    /// <summary>
    /// The active object of that name, or null.
    /// </summary>
    protected static GameObject Find(string name) => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;

    protected static bool IsShown(string name) => Find(name) != null;

    protected static CrowdController[] ActiveCrowd() => Object.FindObjectsOfType<CrowdController>();

    /// <summary>
    /// A figure standing still at x in a lane, as the spawner would set it up.
    /// </summary>
    protected static CrowdController Place(CrowdController prefab, float x, int lane = 1, float speed = 0f)
    {
        CrowdController crowd = Object.Instantiate(prefab);
        crowd.transform.position = new Vector3(x, Player.LaneCenterY + (1 - lane) * 0.9f, 0f);
        crowd.InitializeSpeed(speed, true);
        crowd.SetLaneIndex(lane);
        return crowd;
    }

    /// <summary>
    /// Punches out Normal figures placed one after another in front of the player.
    /// </summary>
    protected static void KnockOutNormals(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Place(GameScene.NormalPrefab, -3.8f);
            Press(Keyboard.current.spaceKey);
            Wait(0.6f);
        }
    }

    /// <summary>
    /// Starts the run with the spawner off, so only placed figures are about.
    /// </summary>
    protected static void StartQuietRun()
    {
        StartRun();
        Spawner.SetActive(false);
        foreach (CrowdController crowd in ActiveCrowd())
            crowd.gameObject.SetActive(false);
    }
}
