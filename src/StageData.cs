/*
 * Holds one stage's tuning as a Unity asset: a time limit, goal distance and scroll speed, plus
 * nested groups for crowd spawning, midground prefabs, lane gameplay and the goal sequence. The
 * nested classes are plain serializable data, so Unity stores them inside the StageData asset and
 * shows them inline in the inspector. IntroPageData stands apart as a sprite paired with a
 * message.
 */
using UnityEngine;

/// <summary>
/// Adds a ShukkinMan &gt; Stage Data entry to the Assets &gt; Create menu, so new assets start with
/// the default name StageData.
/// </summary>
[CreateAssetMenu(fileName = "StageData", menuName = "ShukkinMan/Stage Data")]
public class StageData : ScriptableObject
{
    [Header("Stage Info")]
    public string stageId = "stage_1";
    public string stageDisplayName = "Stage 1";

    [Header("Core")]
    public float timeLimit = 60f;
    public float goalDistance = 350f;
    public float scrollSpeed = 5f;

    [Header("Crowd")]
    public StageCrowdSettings crowd = new StageCrowdSettings();

    [Header("Background")]
    public StageBackgroundSettings background = new StageBackgroundSettings();

    [Header("Lane Gameplay")]
    public StageLaneSettings lanes = new StageLaneSettings();

    [Header("Goal Sequence")]
    public StageGoalSettings goal = new StageGoalSettings();
}

/// <summary>
/// Without [System.Serializable], Unity would neither save these fields nor show them under the
/// owning asset.
/// </summary>
[System.Serializable]
public class StageBackgroundSettings
{
    public MidPart[] midgroundPrefabs;
}

[System.Serializable]
public class StageCrowdSettings
{
    public CrowdController[] crowdPrefabs;

    [Header("Spawn Rate")]
    public float minInterval = 3f;
    public float maxInterval = 10f;
    public float minSpeed = 1f;
    public float maxSpeed = 3f;

    [Header("Difficulty Over Time")]
    public float difficultyDurationSec = 10f;
    public float endMinInterval = 20f;
    public float endMaxInterval = 30f;
    public float endMinSpeed = 10f;
    public float endMaxSpeed = 6f;

    [Header("Batch")]
    public int startBatchCount = 1;
    public int endBatchCount = 6;

    [Header("KO Pressure")]
    public float koIntervalScalePerKill = 0.05f;
    public float koMinIntervalScale = 0.25f;
    public float koExtraBatchPerKill = 0.2f;
    public float playerKoBoostGainMultiplier = 1f;
    /// <summary>
    /// A value of zero or less means no override, so the player's own crowdKoBoostMax applies.
    /// </summary>
    public float playerKoBoostMaxOverride = 0f;

    [Header("Bursts")]
    public bool enableBursts = true;
    public float burstEverySec = 28f;
    public float burstDurationSec = 1.2f;
    public float burstIntervalScale = 0.35f;
    public float burstSpeedScale = 1.1f;
    public float burstBatchScale = 2f;

    [Header("Pool")]
    public int maxActive = 220;
    public int initialPoolTotal = 240;
}

[System.Serializable]
public class StageLaneSettings
{
    public bool enableLaneGameplay;
    public StageCrowdLaneProfile[] crowdLaneProfiles;
    public int laneCount = 3;
    public float laneHeight = 0.9f;
    public float laneSwitchSeconds = 0.1f;
    public int startLane = 1;
}

[System.Serializable]
public class StageCrowdLaneProfile
{
    public CrowdController[] crowdPrefabs;
    public string laneLabel = "Lane";
    public float spawnWeight = 1f;
    public float speedMultiplier = 1f;
}

[System.Serializable]
public class StageGoalSettings
{
    public GameObject stationPrefab;
    public Texture2D stationBackgroundTexture;
    public Sprite goalSprite;
    public float stationStartDistance = 20f;
    public float stopSpawnDistance = 100f;
    public float stationScrollSpeedMultiplier = 0.5f;
}

[System.Serializable]
public class IntroPageData
{
    public Sprite sprite;
    /// <summary>
    /// In the inspector the message gets a text box that starts two lines tall and grows to four
    /// before it scrolls.
    /// </summary>
    [TextArea(2, 4)]
    public string message;
}
