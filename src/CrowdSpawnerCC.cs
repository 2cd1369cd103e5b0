/*
 * Spawns pooled crowd figures in batches just past the right edge of the camera and deactivates
 * each once it crosses a left bound. Awake applies stage data, finds the player and camera,
 * validates prefabs and fills the pool. Start calls SetActive, which runs or stops SpawnLoop. Each
 * loop tick derives interval, speed and batch size from run time on a difficulty curve, scales
 * them by the player's crowd KO count and by periodic bursts, and spawns while below maxActive.
 * SpawnBatch picks a Y (fixed, lane or player-relative), a prefab and a speed for each figure,
 * places it, and starts a DespawnWhenOut watcher.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CrowdSpawnerCC : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] Transform player;
    [SerializeField] Camera targetCam;
    PlayerController playerController;

    [Header("Crowd Prefabs")]
    [SerializeField] CrowdController[] crowdPrefabs;

    [Header("Spawn Settings")]
    [SerializeField] float minInterval = 0.25f;
    [SerializeField] float maxInterval = 0.80f;
    [SerializeField] float minSpeed = 2f;
    [SerializeField] float maxSpeed = 4f;
    [SerializeField] float spawnMarginX = 2.5f;
    [SerializeField] float yOffset;

    [Header("Y Spawn Options")]
    [SerializeField] bool lockY = true;
    [SerializeField] float fixedY = 3f;
    [SerializeField] float yJitter;

    [Header("Difficulty Over Time")]
    [SerializeField] float difficultyDurationSec = 120f;
    [SerializeField] AnimationCurve difficultyCurve;
    [SerializeField] float endMinInterval = 0.08f;
    [SerializeField] float endMaxInterval = 0.20f;
    [SerializeField] float endMinSpeed = 4.5f;
    [SerializeField] float endMaxSpeed = 6.0f;

    [Header("Batch Spawn")]
    [SerializeField] int startBatchCount = 2;
    [SerializeField] int endBatchCount = 8;
    [SerializeField] float intraBatchSpacingX = 0.35f;

    [Header("KO Pressure")]
    [SerializeField] float koIntervalScalePerKill = 0.05f;
    [SerializeField] float koMinIntervalScale = 0.25f;
    [SerializeField] float koExtraBatchPerKill = 0.2f;

    [Header("Lane Spawn")]
    [SerializeField] bool useLanes = true;
    [SerializeField] int laneCount = 3;
    [SerializeField] float laneHeight = 0.7f;
    [SerializeField] float laneCenterYOffset;
    StageLaneSettings stageLaneSettings;

    [Header("Burst Spawn")]
    [SerializeField] bool enableBursts = true;
    [SerializeField] float burstEverySec = 28f;
    [SerializeField] float burstDurationSec = 1.2f;
    [SerializeField] float burstIntervalScale = 0.35f;
    [SerializeField] float burstSpeedScale = 1.10f;
    [SerializeField] float burstBatchScale = 2f;

    [Header("Pool / Limits")]
    [SerializeField] int maxActive = 220;
    /// <summary>
    /// Number of figures created in Awake. GetFromPool may later grow the pool to twice this.
    /// </summary>
    [SerializeField] int initialPoolTotal = 240;

    [Header("Startup")]
    [SerializeField] bool startActive;

    [Header("Debug")]
    [SerializeField] bool verbose = true;

    /// <summary>
    /// SetActive ignores calls that repeat this value.
    /// </summary>
    bool isActive;
    bool inBurst;
    /// <summary>
    /// Set by RecalcBounds: figures appear at rightSpawnX and are deactivated at or left of
    /// leftBoundX.
    /// </summary>
    float leftBoundX;
    float rightSpawnX;

    /// <summary>
    /// Seconds spent waiting inside SpawnLoop. It drives the difficulty curve, while burstTimer
    /// measures the gap to the next burst and then the burst's length.
    /// </summary>
    float runTime;
    float burstTimer;

    Coroutine loopCo;
    /// <summary>
    /// Every instantiated figure, active or not; an active one is in use.
    /// </summary>
    readonly List<CrowdController> pool = new();
    /// <summary>
    /// Non-null prefabs from crowdPrefabs and the lane profiles, each kept once.
    /// </summary>
    readonly List<CrowdController> validPrefabs = new();

    void Awake()
    {
        // Runs first so the pool below is built from the stage's prefabs and initialPoolTotal.
        TryApplyStageDataFromScene();

        if (!targetCam) targetCam = Camera.main;
        if (!player)
        {
            var go = GameObject.FindGameObjectWithTag("Player");
            if (go) player = go.transform;
        }
        if (!playerController && player)
            playerController = player.GetComponent<PlayerController>();
        if (!playerController)
            playerController = FindObjectOfType<PlayerController>();
        if (!player && playerController)
            player = playerController.transform;

        ValidatePrefabs();

        RecalcBounds();

        int createdInPool = 0;
        if (validPrefabs.Count > 0 && initialPoolTotal > 0)
        {
            // Round-robin over valid prefabs: 3 prefabs and 240 slots give 80 of each, parented
            // here and inactive.
            for (int i = 0; i < initialPoolTotal; i++)
            {
                var prefab = validPrefabs[i % validPrefabs.Count];
                var inst = Instantiate(prefab, transform);
                inst.gameObject.SetActive(false);
                pool.Add(inst);
                createdInPool++;
            }
        }

        if (verbose)
            Debug.Log($"[CrowdSpawnerCC] Awake: validPrefabs={validPrefabs.Count}, pooled={createdInPool}, " +
                      $"player={(player ? player.name : "null")}, cam={(targetCam ? targetCam.name : "null")}, " +
                      $"bounds(R={rightSpawnX:0.00}, L={leftBoundX:0.00})");
    }

    /// <summary>
    /// Overwrites the spawn tuning with the stage's values. It returns unchanged if stageData or
    /// its crowd block is null. Prefabs are replaced only by a non-empty array, and lane gameplay
    /// switches Y from fixed to lanes. The pool is not rebuilt here.
    /// </summary>
    public void ApplyStageData(StageData stageData)
    {
        if (!stageData)
            return;

        var crowd = stageData.crowd;
        if (crowd == null)
            return;

        stageLaneSettings = stageData.lanes;

        if (crowd.crowdPrefabs != null && crowd.crowdPrefabs.Length > 0)
            crowdPrefabs = crowd.crowdPrefabs;

        minInterval = crowd.minInterval;
        maxInterval = crowd.maxInterval;
        minSpeed = crowd.minSpeed;
        maxSpeed = crowd.maxSpeed;

        difficultyDurationSec = crowd.difficultyDurationSec;
        endMinInterval = crowd.endMinInterval;
        endMaxInterval = crowd.endMaxInterval;
        endMinSpeed = crowd.endMinSpeed;
        endMaxSpeed = crowd.endMaxSpeed;

        startBatchCount = crowd.startBatchCount;
        endBatchCount = crowd.endBatchCount;

        koIntervalScalePerKill = crowd.koIntervalScalePerKill;
        koMinIntervalScale = crowd.koMinIntervalScale;
        koExtraBatchPerKill = crowd.koExtraBatchPerKill;

        enableBursts = crowd.enableBursts;
        burstEverySec = crowd.burstEverySec;
        burstDurationSec = crowd.burstDurationSec;
        burstIntervalScale = crowd.burstIntervalScale;
        burstSpeedScale = crowd.burstSpeedScale;
        burstBatchScale = crowd.burstBatchScale;

        maxActive = crowd.maxActive;
        initialPoolTotal = crowd.initialPoolTotal;

        if (stageLaneSettings != null && stageLaneSettings.enableLaneGameplay)
        {
            useLanes = true;
            lockY = false;
            laneCount = Mathf.Max(1, stageLaneSettings.laneCount);
            laneHeight = Mathf.Max(0.01f, stageLaneSettings.laneHeight);
        }

        // Re-run so lane-profile prefabs join validPrefabs.
        ValidatePrefabs();
    }

    void TryApplyStageDataFromScene()
    {
        // The true argument lets an inactive StageManager be found.
        var stageManager = FindObjectOfType<StageManager>(true);
        if (stageManager != null && stageManager.CurrentStageData != null)
            ApplyStageData(stageManager.CurrentStageData);
    }

    IEnumerator SpawnLoop()
    {
        while (true)
        {
            // A non-positive duration means full difficulty at once. Example: runTime 60 of 120
            // gives t 0.5, and the default EaseInOut curve gives k 0.5. That puts curMinInterval
            // at 0.165 (between 0.25 and 0.08) and the batch at round(5) = 5.
            float t = difficultyDurationSec <= 0f ? 1f : Mathf.Clamp01(runTime / difficultyDurationSec);
            float k = Mathf.Clamp01(difficultyCurve.Evaluate(t));

            float curMinInterval = Mathf.Lerp(minInterval, endMinInterval, k);
            float curMaxInterval = Mathf.Lerp(maxInterval, endMaxInterval, k);
            float curMinSpeed = Mathf.Lerp(minSpeed, endMinSpeed, k);
            float curMaxSpeed = Mathf.Lerp(maxSpeed, endMaxSpeed, k);
            int curBatch = Mathf.RoundToInt(Mathf.Lerp(startBatchCount, endBatchCount, k));

            int ko = playerController ? playerController.CrowdKoCount : 0;
            if (ko > 0)
            {
                // Example: 10 KOs at 0.05 per kill scales intervals by 0.5, floored at
                // koMinIntervalScale. The batch grows by floor(10 × 0.2) = 2.
                float koScale = Mathf.Max(koMinIntervalScale, 1f - ko * koIntervalScalePerKill);
                curMinInterval *= koScale;
                curMaxInterval *= koScale;

                curBatch += Mathf.FloorToInt(ko * koExtraBatchPerKill);
            }

            if (enableBursts)
            {
                // Starting a burst resets burstTimer, so from then on the timer measures the
                // burst's length.
                if (!inBurst && burstTimer >= burstEverySec)
                {
                    inBurst = true;
                    burstTimer = 0f;
                }
            }

            if (inBurst)
            {
                curMinInterval *= burstIntervalScale;
                curMaxInterval *= burstIntervalScale;
                curMinSpeed *= burstSpeedScale;
                curMaxSpeed *= burstSpeedScale;
                // The burst scales the batch after the KO additions, rounding to the nearest whole
                // figure.
                curBatch = Mathf.RoundToInt(curBatch * burstBatchScale);
            }

            // At or over the cap the tick spawns nothing but still waits its interval.
            int active = GetActiveCount();
            if (active < maxActive)
            {
                int spawned = SpawnBatch(curBatch, curMinSpeed, curMaxSpeed);
                if (verbose)
                    Debug.Log($"[CrowdSpawnerCC] Spawn tick: k={k:0.00}, batch={curBatch}->spawned={spawned}, " +
                              $"interval[{curMinInterval:0.00},{curMaxInterval:0.00}], " +
                              $"speed[{curMinSpeed:0.00},{curMaxSpeed:0.00}], " +
                              $"active={active + spawned}/{maxActive}, burst={inBurst}, ko={ko}");
            }
            else if (verbose)
            {
                Debug.Log($"[CrowdSpawnerCC] Backpressure: active={active}/{maxActive}");
            }

            // burstTimer restarts when a burst begins, so the burst ends at the first tick after
            // burstDurationSec.
            if (inBurst && burstTimer >= burstDurationSec)
                inBurst = false;

            float wait = Random.Range(curMinInterval, curMaxInterval);
            float elapsed = 0f;
            // runTime and burstTimer advance only while waiting here, so difficulty and bursts
            // stop while the loop is stopped.
            while (elapsed < wait)
            {
                float dt = Time.deltaTime;
                elapsed += dt;
                runTime += dt;
                burstTimer += dt;
                yield return null;
            }
        }
    }

    int SpawnBatch(int batchCount, float curMinSpeed, float curMaxSpeed)
    {
        if (batchCount <= 0)
            return 0;

        int spawned = 0;
        // Several lanes only when Y is unlocked and lanes are on; otherwise one.
        int lanes = (!lockY && useLanes) ? Mathf.Max(1, laneCount) : 1;

        for (int i = 0; i < batchCount; i++)
        {
            if (GetActiveCount() >= maxActive)
                break;

            float baseY;
            // The default is the middle lane (lanes/2, so 1 of 3). It is kept for fixed Y, where
            // it still selects the prefab and speed profile.
            int laneIndex = Mathf.Clamp(lanes / 2, 0, Mathf.Max(0, lanes - 1));
            if (lockY)
            {
                baseY = fixedY + (yJitter == 0f ? 0f : Random.Range(-yJitter, yJitter));
            }
            else
            {
                float desiredY;
                if (useLanes)
                {
                    laneIndex = ChooseLaneIndex(lanes);
                    desiredY = GetLaneAnchorY() + GetLaneOffsetY(laneIndex, lanes);
                }
                else
                {
                    desiredY = player.position.y + yOffset;
                }
                float jitter = (yJitter == 0f ? 0f : Random.Range(-yJitter, yJitter));
                baseY = desiredY + jitter;
            }

            CrowdController prefab = GetPrefabForLane(laneIndex);
            var c = GetFromPool(prefab);
            // An exhausted pool ends the batch early; spawned counts only placed figures.
            if (!c) break;

            // Each later figure in a batch sits further left: with spacing 0.35, the third is 0.7
            // left of rightSpawnX.
            float xOffset = -i * Mathf.Abs(intraBatchSpacingX);

            c.transform.position = new Vector3(rightSpawnX + xOffset, baseY, 0f);
            c.transform.rotation = Quaternion.identity;
            c.transform.localScale = Vector3.one;

            float laneSpeedMultiplier = GetLaneSpeedMultiplier(laneIndex);
            // A random speed in the current range, times the lane multiplier, never below 0.01.
            float spd = Mathf.Max(0.01f, Random.Range(curMinSpeed, curMaxSpeed) * laneSpeedMultiplier);
            c.InitializeSpeed(spd, true);

            // The prefab's own baseYOffset is added, so the position is set again with the final
            // Y.
            float finalY = baseY + c.baseYOffset;
            c.SetLaneIndex(laneIndex);
            if (verbose)
            {
                float py = player ? player.position.y : float.NaN;
                Debug.Log($"[CrowdSpawnerCC] Y calc -> lockY={lockY}, fixedY={fixedY}, yOffset={yOffset}, " +
                          $"yJitter={yJitter}, playerY={py:0.00}, baseYOffset={c.baseYOffset:0.00}, " +
                          $"lane={laneIndex}, spawnY={baseY:0.00}, finalY={finalY:0.00}");
            }
            c.transform.position = new Vector3(rightSpawnX + xOffset, finalY, 0f);

            c.gameObject.SetActive(true);
            // Started after activation; a watcher started on the inactive figure would end at once.
            StartCoroutine(DespawnWhenOut(c));
            spawned++;
        }

        return spawned;
    }

    IEnumerator DespawnWhenOut(CrowdController cc)
    {
        // Waits until the figure is destroyed, deactivated elsewhere (for instance by a knockout),
        // or at or past leftBoundX. It only deactivates, so the figure returns to the pool.
        while (cc && cc.gameObject.activeSelf && cc.transform.position.x > leftBoundX)
            yield return null;

        if (cc) cc.gameObject.SetActive(false);
    }

    CrowdController GetFromPool(CrowdController preferredPrefab = null)
    {
        // Search order: an inactive instance of the preferred prefab, then any inactive instance,
        // then a new one.
        if (preferredPrefab != null)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var p = pool[i];
                if (p && !p.gameObject.activeSelf && PrefabMatches(p, preferredPrefab))
                    return p;
            }
        }

        for (int i = 0; i < pool.Count; i++)
        {
            var p = pool[i];
            if (p && !p.gameObject.activeSelf)
                return p;
        }

        // Growth stops at twice initialPoolTotal, so a total of 0 allows none.
        if (validPrefabs.Count > 0 && pool.Count < initialPoolTotal * 2)
        {
            var instantiatePrefab = preferredPrefab != null ? preferredPrefab : validPrefabs[Random.Range(0, validPrefabs.Count)];
            var extra = Instantiate(instantiatePrefab, transform);
            extra.gameObject.SetActive(false);
            pool.Add(extra);
            if (verbose)
                Debug.Log("[CrowdSpawnerCC] Pool extended by 1");
            return extra;
        }

        if (verbose) Debug.LogWarning("[CrowdSpawnerCC] Pool exhausted.");
        return null;
    }

    void RecalcBounds()
    {
        if (targetCam)
        {
            // Viewport x 0 and 1 at mid-height give the screen edges. The margin moves spawn
            // further right and despawn further left.
            float right = targetCam.ViewportToWorldPoint(new Vector3(1f, 0.5f, 0f)).x;
            float left = targetCam.ViewportToWorldPoint(new Vector3(0f, 0.5f, 0f)).x;

            rightSpawnX = right + spawnMarginX;
            leftBoundX = left - spawnMarginX;
        }
        else
        {
            // Without a camera, bounds are taken around the player's X, or 0: margin + 10 to the
            // right and margin + 20 to the left.
            float cx = player ? player.position.x : 0f;
            rightSpawnX = cx + Mathf.Abs(spawnMarginX) + 10f;
            leftBoundX = cx - (Mathf.Abs(spawnMarginX) + 20f);
            if (verbose) Debug.LogWarning("[CrowdSpawnerCC] targetCam missing. Using fallback bounds.");
        }
    }

    /// <summary>
    /// Any running loop is stopped and a fresh one started. runTime is not reset, so difficulty
    /// resumes where it was.
    /// </summary>
    public void SetActive(bool active)
    {
        if (isActive == active) return;
        isActive = active;

        if (loopCo != null)
            StopCoroutine(loopCo);

        loopCo = null;

        if (isActive)
        {
            if (verbose) Debug.Log("[CrowdSpawnerCC] SpawnLoop START");
            loopCo = StartCoroutine(SpawnLoop());
        }
        else
        {
            if (verbose) Debug.Log("[CrowdSpawnerCC] SpawnLoop STOP");
        }
    }

    [ContextMenu("TEST Spawn Batch Now")]
    void TestSpawnBatchNow()
    {
        SpawnBatch(Mathf.Max(1, startBatchCount), (minSpeed + maxSpeed) * 0.5f, (minSpeed + maxSpeed) * 0.5f);
    }

    [ContextMenu("Recalc Bounds Now")]
    void RecalcBoundsNow()
    {
        RecalcBounds();
        if (verbose) Debug.Log($"[CrowdSpawnerCC] RecalcBounds: bounds(R={rightSpawnX:0.00}, L={leftBoundX:0.00})");
    }

    [ContextMenu("Dump Prefabs")]
    void DumpPrefabs()
    {
        if (crowdPrefabs == null)
        {
            Debug.Log("[CrowdSpawnerCC] Prefabs: null");
            return;
        }

        for (int i = 0; i < crowdPrefabs.Length; i++)
            Debug.Log($"[CrowdSpawnerCC] crowdPrefabs[{i}] = {(crowdPrefabs[i] ? crowdPrefabs[i].name : "NULL")}");
    }

    void OnEnable()
    {
        RecalcBounds();
        if (verbose) Debug.Log($"[CrowdSpawnerCC] OnEnable: bounds(R={rightSpawnX:0.00}, L={leftBoundX:0.00})");
    }

    void OnDisable()
    {
        // isActive is cleared too, so a later SetActive(true) is not ignored.
        if (loopCo != null) StopCoroutine(loopCo);
        loopCo = null;
        isActive = false;
        if (verbose) Debug.Log("[CrowdSpawnerCC] OnDisable: loop stopped");
    }

    void Start()
    {
        // An unset or empty curve gets the default, which eases from 0 to 1; applied in Start, after
        // Awake, before the loop starts.
        if (difficultyCurve == null || difficultyCurve.length == 0)
            difficultyCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        // Counters start at zero before the first loop.
        runTime = 0f;
        inBurst = false;
        burstTimer = 0f;

        if (verbose)
            Debug.Log($"[CrowdSpawnerCC] Start: startActive={startActive}, " +
                      $"interval[{minInterval:0.00},{maxInterval:0.00}]=>[{endMinInterval:0.00},{endMaxInterval:0.00}], " +
                      $"speed[{minSpeed:0.00},{maxSpeed:0.00}]=>[{endMinSpeed:0.00},{endMaxSpeed:0.00}], " +
                      $"batch[{startBatchCount},{endBatchCount}], maxActive={maxActive}");

        SetActive(startActive);
    }

    void ValidatePrefabs()
    {
        // Rebuilt from scratch on each call. If nothing is valid the error is logged and the pool
        // stays empty.
        validPrefabs.Clear();

        if (crowdPrefabs != null)
        {
            for (int i = 0; i < crowdPrefabs.Length; i++)
            {
                AddValidPrefab(crowdPrefabs[i], $"crowdPrefabs[{i}]");
            }
        }

        if (stageLaneSettings != null && stageLaneSettings.crowdLaneProfiles != null)
        {
            for (int laneIndex = 0; laneIndex < stageLaneSettings.crowdLaneProfiles.Length; laneIndex++)
            {
                var profile = stageLaneSettings.crowdLaneProfiles[laneIndex];
                if (profile == null || profile.crowdPrefabs == null)
                    continue;

                for (int i = 0; i < profile.crowdPrefabs.Length; i++)
                    AddValidPrefab(profile.crowdPrefabs[i], $"crowdLaneProfiles[{laneIndex}].crowdPrefabs[{i}]");
            }
        }

        if (validPrefabs.Count == 0)
        {
            Debug.LogError("[CrowdSpawnerCC] crowdPrefabs is empty. Assign at least one prefab.");
            return;
        }
    }

    void AddValidPrefab(CrowdController prefab, string label)
    {
        if (!prefab)
        {
            Debug.LogWarning($"[CrowdSpawnerCC] {label} is null.");
            return;
        }

        if (!validPrefabs.Contains(prefab))
            validPrefabs.Add(prefab);
    }

    int ChooseLaneIndex(int lanes)
    {
        // Weighted pick with each weight floored at 0.01. Example: weights 1, 2, 1 give a total of
        // 4; a pick of 2.5 drops to 1.5, then to -0.5, selecting lane 1. The last lane is returned
        // if rounding leaves pick above 0.
        if (!HasLaneProfiles(lanes))
            return Random.Range(0, lanes);

        float totalWeight = 0f;
        for (int i = 0; i < lanes; i++)
            totalWeight += Mathf.Max(0.01f, stageLaneSettings.crowdLaneProfiles[i].spawnWeight);

        float pick = Random.value * totalWeight;
        for (int i = 0; i < lanes; i++)
        {
            pick -= Mathf.Max(0.01f, stageLaneSettings.crowdLaneProfiles[i].spawnWeight);
            if (pick <= 0f)
                return i;
        }

        return lanes - 1;
    }

    float GetLaneAnchorY()
    {
        // The anchor is the player's lane center when lane gameplay is on, else the player's Y,
        // else the offset alone.
        if (playerController != null && playerController.LaneGameplayEnabled)
            return playerController.LaneCenterY + laneCenterYOffset;

        return player != null ? player.position.y + laneCenterYOffset : laneCenterYOffset;
    }

    float GetLaneOffsetY(int laneIndex, int lanes)
    {
        // Lane 0 is highest. With 3 lanes of 0.7, offsets are +0.7, 0 and -0.7; with 4 lanes,
        // +1.4, +0.7, 0 and -0.7.
        return ((lanes / 2) - laneIndex) * laneHeight;
    }

    CrowdController GetPrefabForLane(int laneIndex)
    {
        // A lane whose profile has no prefabs falls back to a random valid prefab.
        if (HasLaneProfiles(laneCount))
        {
            var prefabs = stageLaneSettings.crowdLaneProfiles[laneIndex].crowdPrefabs;
            if (prefabs != null && prefabs.Length > 0)
                return prefabs[Random.Range(0, prefabs.Length)];
        }

        return validPrefabs.Count > 0 ? validPrefabs[Random.Range(0, validPrefabs.Count)] : null;
    }

    float GetLaneSpeedMultiplier(int laneIndex)
    {
        if (HasLaneProfiles(laneCount))
            return Mathf.Max(0.1f, stageLaneSettings.crowdLaneProfiles[laneIndex].speedMultiplier);

        return 1f;
    }

    bool HasLaneProfiles(int lanes)
    {
        // Profiles must cover every lane so that indexing by lane stays in range.
        return stageLaneSettings != null
            && stageLaneSettings.enableLaneGameplay
            && stageLaneSettings.crowdLaneProfiles != null
            && stageLaneSettings.crowdLaneProfiles.Length >= lanes;
    }

    bool PrefabMatches(CrowdController instance, CrowdController prefab)
    {
        if (instance == null || prefab == null)
            return false;

        // Instantiate appends "(Clone)" to names, so stripping it matches an instance to its
        // prefab. Two prefabs with the same name count as one.
        string instanceName = instance.name.Replace("(Clone)", string.Empty).Trim();
        string prefabName = prefab.name.Replace("(Clone)", string.Empty).Trim();
        return string.Equals(instanceName, prefabName, System.StringComparison.Ordinal);
    }

    int GetActiveCount()
    {
        int count = 0;
        // A linear scan on each call; SpawnBatch repeats it for every figure.
        for (int i = 0; i < pool.Count; i++)
        {
            var c = pool[i];
            if (c && c.gameObject.activeSelf) count++;
        }
        return count;
    }
}
