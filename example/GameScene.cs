/*
 * Builds the game's assets and its one scene in code. Register defines the crowd layer, hands
 * MakeAssets to Host.Assets while Stages is still null, and registers Build under Name as a
 * closure over the test start stage. MakeAssets fills the static sprite, clip, prefab and stage
 * fields that Build later reads, so Build depends on them being set. Build makes every scene
 * object and links most of them by direct field assignment. Private serialized fields are set
 * through Host.Set by name, and a few objects are left to find their own references in Awake.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// The host's part: the game's assets (prefabs, stage data, blank placeholder art) and its one
/// scene, built in code where the editor would load them.
/// </summary>
public static class GameScene
{
    public const string Name = "Main";
    /// <summary>
    /// Used both as the crowd prefabs' layer and in the punch hitbox's mask, so the two stay
    /// matched; 8 gives a mask of 1 &lt;&lt; 8 = 256.
    /// </summary>
    public const int CrowdLayer = 8;
    /// <summary>
    /// Shared by the player's start position and the spawner's fixedY, so crowds spawn on the
    /// player's line.
    /// </summary>
    public const float PlayerY = -2f;

    public static CrowdController NormalPrefab;
    public static CrowdController HeavyPrefab;
    /// <summary>
    /// Stays null until MakeAssets assigns it at its end, and Register reads that null as "assets
    /// not made yet".
    /// </summary>
    public static StageData[] Stages;
    public static AudioClip CountClip;
    public static AudioClip StartClip;
    public static AudioClip BgmClip;
    static Sprite playerSprite;
    static Sprite downSprite;
    static Sprite gameOverSprite;
    static Sprite retrySprite;

    /// <summary>
    /// Makes the assets and registers the scene; testStartStage above 0 turns on StageManager's
    /// test start stage.
    /// </summary>
    public static void Register(int testStartStage = 0)
    {
        Host.DefineLayer(CrowdLayer, "Crowd");
        Host.DefineSortingLayer("Crowd");
        // A second Register call skips MakeAssets, so the same prefabs and stage objects are
        // reused rather than remade.
        if (Stages == null)
            Host.Assets(MakeAssets);
        // Build is not called here; it is registered under Name with testStartStage captured, so
        // the value given to Register is the one Build sees.
        Host.RegisterScene(Name, () => Build(testStartStage));
    }

    /// <summary>
    /// Gives a centred sprite at 100 pixels per unit, so a 64 by 128 texture becomes a sprite 0.64
    /// by 1.28 world units.
    /// </summary>
    static Sprite Blank(string name, int width, int height)
    {
        var texture = new Texture2D(width, height) { name = name };
        return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
    }

    static void MakeAssets()
    {
        playerSprite = Blank("player", 64, 128);
        downSprite = Blank("player_down", 128, 64);
        gameOverSprite = Blank("game_over", 520, 220);
        retrySprite = Blank("retry_prompt", 420, 180);
        CountClip = new AudioClip { name = "count" };
        StartClip = new AudioClip { name = "start" };
        BgmClip = new AudioClip { name = "bgm" };

        // Normal takes 1 punch and Heavy 2; the collider sizes are set apart from the art, e.g.
        // 0.6 by 1.0 against the 0.64 by 1.28 normal sprite.
        NormalPrefab = MakeCrowd("CrowdNormal", CrowdType.Normal, 1, Blank("crowd_normal", 64, 128), new Vector2(0.6f, 1.0f));
        HeavyPrefab = MakeCrowd("CrowdHeavy", CrowdType.Heavy, 2, Blank("crowd_heavy", 96, 160), new Vector2(0.9f, 1.3f));

        MidPart building = MakeMidPart("MidBuilding", Blank("mid_building", 400, 160), 1.2f);
        MidPart tree = MakeMidPart("MidTree", Blank("mid_tree", 300, 200), 1.4f);
        // Only the tree gets a BGPart, so MidgroundScroller moves it at 1.5 times the row speed
        // while buildings move at the base speed.
        tree.gameObject.AddComponent<BGPart>().speedMultiplier = 1.5f;

        var station = new GameObject("Station", typeof(SpriteRenderer));
        // Only y and z of this position survive a spawn, since GoalStationStopper replaces x with
        // the camera's right edge plus half the sprite width.
        station.transform.position = new Vector3(0f, -1f, 0f);
        // One settings object is passed to all three stages, so a change to it changes every
        // stage's goal; spawning stops at 30 remaining, before the station appears at 20.
        var goal = new StageGoalSettings
        {
            stationPrefab = station,
            stationBackgroundTexture = new Texture2D(300, 300) { name = "station" },
            goalSprite = Blank("goal", 600, 300),
            stationStartDistance = 20f,
            stopSpawnDistance = 30f
        };

        // Stage 1 covers 120 of distance in a 22 limit, with the midground alternating building
        // and tree.
        StageData stage1 = MakeStage("stage_1", "STAGE 1", 22f, 120f, goal, building, tree);
        // Only the prefab list is replaced; every other crowd value keeps MakeStage's defaults, so
        // this has to follow MakeStage.
        stage1.crowd.crowdPrefabs = new[] { NormalPrefab };

        StageData stage2 = MakeStage("stage_2", "STAGE 2", 25f, 130f, goal, tree, building);
        stage2.crowd.crowdPrefabs = new[] { NormalPrefab };
        // Only stage 2 turns lanes on: three profiles for laneCount 3, the middle one weighted 2
        // against 1 for each side and the only one that lists Heavy.
        stage2.lanes = new StageLaneSettings
        {
            enableLaneGameplay = true,
            laneCount = 3,
            crowdLaneProfiles = new[]
            {
                new StageCrowdLaneProfile { laneLabel = "SAFE", crowdPrefabs = new[] { NormalPrefab }, spawnWeight = 1f, speedMultiplier = 0.8f },
                new StageCrowdLaneProfile { laneLabel = "RUSH", crowdPrefabs = new[] { NormalPrefab, HeavyPrefab }, spawnWeight = 2f, speedMultiplier = 1f },
                new StageCrowdLaneProfile { laneLabel = "FAST", crowdPrefabs = new[] { NormalPrefab }, spawnWeight = 1f, speedMultiplier = 1.4f }
            }
        };

        // MidgroundScroller cycles prefabs by index modulo the count, so the row repeats building,
        // building, tree from the left edge.
        StageData stage3 = MakeStage("stage_3", "STAGE 3", 30f, 140f, goal, building, building, tree);
        // Listing Heavy twice gives it two of the three entries.
        stage3.crowd.crowdPrefabs = new[] { NormalPrefab, HeavyPrefab, HeavyPrefab };
        // Stage 3 overrides the defaults of intervals 1.5 to 3, batches 1 to 2 and 12 active with
        // tighter, larger waves.
        stage3.crowd.minInterval = 1f;
        stage3.crowd.maxInterval = 2f;
        stage3.crowd.startBatchCount = 2;
        stage3.crowd.endBatchCount = 3;
        stage3.crowd.maxActive = 16;

        // This array order is the stage order StageManager receives as stageSequence in Build.
        Stages = new[] { stage1, stage2, stage3 };
    }

    static CrowdController MakeCrowd(string name, CrowdType type, int punches, Sprite sprite, Vector2 size)
    {
        // The layer is set on the prefab so its copies carry the Crowd layer that the hitbox's
        // crowdMask selects.
        var go = new GameObject(name, typeof(Rigidbody2D), typeof(BoxCollider2D), typeof(SpriteRenderer)) { layer = CrowdLayer };
        go.GetComponent<BoxCollider2D>().size = size;
        go.GetComponent<SpriteRenderer>().sprite = sprite;
        CrowdController crowd = go.AddComponent<CrowdController>();
        // type and punchesToKo are private serialized fields, so they are written by their names
        // as strings; renaming either field breaks this without a compile error.
        Host.Set(crowd, "type", type);
        Host.Set(crowd, "punchesToKo", punches);
        go.AddComponent<CrowdKnockback>();
        return crowd;
    }

    static MidPart MakeMidPart(string name, Sprite sprite, float y)
    {
        var go = new GameObject(name, typeof(SpriteRenderer));
        go.GetComponent<SpriteRenderer>().sprite = sprite;
        // Only y is meaningful: MidgroundScroller sets x on each copy and keeps this y, 1.2 for
        // buildings and 1.4 for trees.
        go.transform.localPosition = new Vector3(0f, y, 0f);
        return go.AddComponent<MidPart>();
    }

    static StageData MakeStage(string id, string displayName, float timeLimit, float goalDistance, StageGoalSettings goal, params MidPart[] midground)
    {
        StageData stage = ScriptableObject.CreateInstance<StageData>();
        stage.name = id;
        stage.stageId = id;
        stage.stageDisplayName = displayName;
        stage.timeLimit = timeLimit;
        stage.goalDistance = goalDistance;
        stage.goal = goal;
        // background is not created here, so StageData must already hold one for this assignment
        // to work.
        stage.background.midgroundPrefabs = midground;
        // These are the defaults every stage starts from; callers override single fields
        // afterwards, which only works because this runs first.
        stage.crowd = new StageCrowdSettings
        {
            minInterval = 1.5f,
            maxInterval = 3f,
            minSpeed = 1.5f,
            maxSpeed = 3f,
            difficultyDurationSec = 20f,
            endMinInterval = 0.8f,
            endMaxInterval = 1.6f,
            endMinSpeed = 2.5f,
            endMaxSpeed = 4f,
            startBatchCount = 1,
            endBatchCount = 2,
            maxActive = 12,
            initialPoolTotal = 16
        };
        return stage;
    }

    /// <summary>
    /// Objects that look up their own references in Awake, such as GoalStationStopper and
    /// MidgroundScroller, are only created here, not wired.
    /// </summary>
    static void Build(int testStartStage)
    {
        // The MainCamera tag is what Camera.main finds, and z of -10 keeps the camera in front of
        // sprites at z 0.
        var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 0f, -10f);

        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        TextMeshProUGUI countdownText = MakeText(canvas, "CountdownText");
        TextMeshProUGUI timerText = MakeText(canvas, "TimerText");
        TextMeshProUGUI distanceText = MakeText(canvas, "DistanceText");
        MakeText(canvas, "ScoreText");

        new GameObject("ScoreManager", typeof(ScoreManager));
        new GameObject("ComboManager", typeof(ComboManager));

        var player = new GameObject("Player", typeof(Animator), typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(Rigidbody2D)) { tag = "Player" };
        player.transform.position = new Vector3(-5f, PlayerY, 0f);
        player.GetComponent<Animator>().parameters = new[]
        {
            new AnimatorControllerParameter { name = "speed", type = AnimatorControllerParameterType.Float },
            new AnimatorControllerParameter { name = "StartRun", type = AnimatorControllerParameterType.Trigger },
            new AnimatorControllerParameter { name = "punch", type = AnimatorControllerParameterType.Trigger },
            new AnimatorControllerParameter { name = "punchType", type = AnimatorControllerParameterType.Int }
        };
        player.GetComponent<SpriteRenderer>().sprite = playerSprite;
        player.GetComponent<BoxCollider2D>().isTrigger = true;
        player.GetComponent<BoxCollider2D>().size = new Vector2(0.6f, 1.0f);
        // A gravity scale of 0 keeps the body from falling away from PlayerY.
        player.GetComponent<Rigidbody2D>().gravityScale = 0f;

        var hitbox = new GameObject("PunchHitbox", typeof(BoxCollider2D));
        hitbox.transform.SetParent(player.transform, false);
        // The hitbox is centred 0.9 ahead of the player, so its width of 1.0 covers 0.4 to 1.4 on
        // x, just past the player's own half width of 0.3.
        hitbox.transform.localPosition = new Vector3(0.9f, 0f, 0f);
        hitbox.GetComponent<BoxCollider2D>().isTrigger = true;
        hitbox.GetComponent<BoxCollider2D>().size = new Vector2(1.0f, 0.9f);
        PunchHitbox punchHitbox = hitbox.AddComponent<PunchHitbox>();
        // 1 << 8 = 256 selects the Crowd layer alone.
        punchHitbox.crowdMask = 1 << CrowdLayer;
        punchHitbox.deactivateOnStart = false;

        PlayerController playerController = player.AddComponent<PlayerController>();
        playerController.gameOverDownSprite = downSprite;
        playerController.punchHitbox = punchHitbox;

        var manager = new GameObject("StageManager", typeof(AudioSource));
        StageManager stageManager = manager.AddComponent<StageManager>();
        stageManager.stageSequence = Stages;
        stageManager.player = playerController;
        stageManager.countdownText = countdownText;
        stageManager.timerText = timerText;
        stageManager.audioSource = manager.GetComponent<AudioSource>();
        stageManager.countSE = CountClip;
        stageManager.startSE = StartClip;
        stageManager.gameOverSprite = gameOverSprite;
        stageManager.retryPromptSprite = retrySprite;
        // For example, 0 gives a test start that is off with number 1, and 3 gives a test start
        // that is on with number 3; the number never drops below 1.
        stageManager.useTestStartStage = testStartStage > 0;
        stageManager.testStartStageNumber = Mathf.Max(1, testStartStage);

        DistanceUI distanceUi = distanceText.gameObject.AddComponent<DistanceUI>();
        distanceUi.stageManager = stageManager;
        distanceUi.distanceText = distanceText;

        CrowdSpawnerCC spawner = new GameObject("CrowdSpawner").AddComponent<CrowdSpawnerCC>();
        // Spawns are held at PlayerY, the same height as the player.
        Host.Set(spawner, "fixedY", PlayerY);
        // A curve field left unset in the inspector is serialized as an empty curve.
        Host.Set(spawner, "difficultyCurve", new AnimationCurve());

        new GameObject("GoalStationStopper", typeof(GoalStationStopper));
        new GameObject("Midground", typeof(MidgroundScroller));

        var bgm = new GameObject("BGM", typeof(AudioSource));
        bgm.GetComponent<AudioSource>().clip = BgmClip;
        // BGMController gets the same AudioSource that holds the BGM clip.
        bgm.AddComponent<BGMController>().audioSource = bgm.GetComponent<AudioSource>();

        new GameObject("AdManager", typeof(AdManager));
    }

    static TextMeshProUGUI MakeText(GameObject canvas, string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(canvas.transform, false);
        return go.GetComponent<TextMeshProUGUI>();
    }
}
