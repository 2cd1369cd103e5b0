/*
 * Drives a 2D runner character: each frame it turns keyboard and touch input into lane changes and
 * punches, eases the running speed toward a target, and feeds that speed to an Animator. The
 * physics trigger callbacks collect crowd overlaps into a set. RefreshCrowdContactsFromLane
 * filters that set by lane every frame, and Update then uses the result to slow the player, drain
 * KO boost and apply a one-time contact penalty. Punches set Animator triggers and start a hitbox
 * coroutine and a recovery coroutine that punishes misses; a sequence id lets a newer punch cancel
 * an older recovery. Other code steers the run through SetCanMove, StartRun, ApplyStageData,
 * AddCrowdKoBoost, RunToGoal and ShowGameOverSprite.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Awake fetches the Animator and most methods use it without a null check, so the attribute keeps
/// one on the object.
/// </summary>
[RequireComponent(typeof(Animator))]
public class PlayerController : MonoBehaviour
{
    [Header("Move Animation")]
    public float baseSpeed = 6f;
    /// <summary>
    /// Applied while either Shift key is held, e.g. 6 × 1.35 = 8.1.
    /// </summary>
    public float sprintMultiplier = 1.35f;
    /// <summary>
    /// Rate in units per second squared used when speeding up outside crowd recovery.
    /// </summary>
    public float acceleration = 20f;

    [Header("Crowd Pressure")]
    public float crowdSlowStartDelay = 0.6f;
    /// <summary>
    /// Delay used once the world speed reference reaches 2.5 times baseSpeed.
    /// </summary>
    public float crowdFastSlowStartDelay = 0.18f;
    /// <summary>
    /// Target-speed multiplier once IsCrowdSlowed is true.
    /// </summary>
    public float crowdSlowMultiplier = 0.35f;
    /// <summary>
    /// Extra seconds past the slow delay before the heavy multiplier replaces crowdSlowMultiplier.
    /// </summary>
    public float crowdPunchGraceSeconds = 0.45f;
    //重い観客に接触してる時の強い減速（低ければ低いほど遅く）
    public float crowdHeavySlowMultiplier = 0.08f;
    /// <summary>
    /// Used whenever the target is below current speed, so crowd slowdowns take hold faster than
    /// normal acceleration.
    /// </summary>
    public float crowdBrakeAcceleration = 45f;
    /// <summary>
    /// Slower acceleration used while recoveringFromCrowdPenalty is set after a contact or whiff
    /// penalty.
    /// </summary>
    public float crowdRecoveryAcceleration = 8f;
    /// <summary>
    /// Seconds that contact stays effective after the last valid crowd overlap ends.
    /// </summary>
    public float crowdExitLingerSeconds = 0.35f;

    [Header("Crowd KO Boost")]
    public float crowdKoBoostPerHit = 0.65f;
    /// <summary>
    /// Default cap; ApplyStageData copies it into stageCrowdKoBoostMax unless the stage overrides
    /// it.
    /// </summary>
    public float crowdKoBoostMax = 14f;
    public float heavyCrowdKoBoostMultiplier = 1.75f;
    /// <summary>
    /// Scales each KO gain while any valid crowd contact exists.
    /// </summary>
    public float crowdKoBoostWhileCrowdedMultiplier = 0.35f;
    [Range(0f, 1f)]
    public float crowdKoBoostRetainedOnContact = 0.7f;
    public float crowdKoBoostLossOnContact = 1.5f;
    public int crowdKoCountLossOnContact = 3;
    /// <summary>
    /// Boost drained per second for as long as the player stays crowd-slowed.
    /// </summary>
    public float crowdKoBoostDecayOnContactPerSecond = 2.5f;

    [Header("Crowd Punch Relief")]
    public float crowdPunchReliefSeconds = 0.16f;
    /// <summary>
    /// Seconds added to crowdPunchGapTimer when a punch misses during contact.
    /// </summary>
    public float crowdWhiffPressurePenaltySeconds = 0.08f;

    [Header("Punch")]
    public float punchCooldown = 0.25f;
    public PunchHitbox punchHitbox;
    [Header("VFX")]
    public GameObject punchFxPrefab;
    /// <summary>
    /// Passed to the hitbox coroutine as its active time.
    /// </summary>
    public float punchHitboxActiveTime = 0.08f;
    /// <summary>
    /// Wait before the recovery coroutine checks whether the punch connected.
    /// </summary>
    public float punchHoldSeconds = 0.18f;
    /// <summary>
    /// Extra wait after a miss before the run state is restored.
    /// </summary>
    public float whiffRecoverySeconds = 0.18f;
    /// <summary>
    /// Cooldown extension after a miss, measured from the moment the miss is judged.
    /// </summary>
    public float whiffExtraCooldown = 0.2f;
    /// <summary>
    /// Applied once to current speed on a miss, and to the target speed each frame while
    /// whiffSlowTimer runs.
    /// </summary>
    public float whiffSlowMultiplier = 0.7f;
    public float whiffSlowSeconds = 0.35f;

    [Header("Animator")]
    public string runStateName = "Run";

    [Header("Lanes")]
    public bool enableLaneGameplay = false;
    /// <summary>
    /// Lane indices run from 0 to laneCount - 1, and index 0 is placed highest on screen.
    /// </summary>
    public int laneCount = 3;
    public float laneHeight = 0.9f;
    /// <summary>
    /// Time to move one laneHeight; sets the vertical speed in UpdateLanePosition.
    /// </summary>
    public float laneSwitchSeconds = 0.1f;
    public int startLane = 1;
    /// <summary>
    /// Sorting layer forced on every cached renderer in lane mode when its ID is nonzero.
    /// </summary>
    public string laneGameplaySortingLayerName = "Crowd";

    [Header("Touch Input")]
    public float laneSwipeMinDistance = 80f;

    [Header("Goal Exit")]
    public float goalRunSpeed = 5f;
    /// <summary>
    /// Distance beyond the camera's right viewport edge that the player runs to in RunRightEdge.
    /// </summary>
    public float goalExitOffset = 2.5f;
    public bool hideAfterGoalExit = true;

    [Header("Game Over")]
    public Sprite gameOverDownSprite;

    [Header("Animator Param Names")]
    [SerializeField] string speedParam = "speed";
    [SerializeField] string startRunParam = "StartRun";
    [SerializeField] string punchTriggerParam = "punch";
    [SerializeField] string punchTypeParam = "punchType";

    [Header("Debug")]
    [SerializeField] bool verbose = true;
    [SerializeField] bool debugGui = true;

    Animator anim;
    float currentSpeed = 0f;
    /// <summary>
    /// Base speed, sprint and KO boost, taken before the whiff and crowd multipliers; it scales the
    /// crowd slow delay.
    /// </summary>
    float worldSpeedReference = 0f;
    /// <summary>
    /// Extra target speed earned by KOs, capped by stageCrowdKoBoostMax and drained by crowd
    /// contact.
    /// </summary>
    float crowdKoBoost = 0f;
    /// <summary>
    /// Seconds of contact without relief; it grows only while real overlaps exist and is compared
    /// with the slow delays.
    /// </summary>
    float crowdPunchGapTimer = 0f;
    /// <summary>
    /// Counts down after overlaps end so that contact effects last a moment longer.
    /// </summary>
    float crowdContactLingerTimer = 0f;
    float whiffSlowTimer = 0f;
    /// <summary>
    /// Stage multiplier on KO gain; it is 1 unless ApplyStageData reads a positive value.
    /// </summary>
    float stageCrowdKoBoostGainMultiplier = 1f;
    float stageCrowdKoBoostMax = 14f;
    /// <summary>
    /// Y of the middle lane, captured once from the starting transform.
    /// </summary>
    float laneCenterY = 0f;
    /// <summary>
    /// Y that UpdateLanePosition eases toward.
    /// </summary>
    float laneTargetY = 0f;
    /// <summary>
    /// Overlapping crowd colliders whose crowd is in the current lane, recounted each frame.
    /// </summary>
    int crowdContacts = 0;
    int crowdKoCount = 0;
    int currentLaneIndex = 0;
    Vector2 touchStartPosition;
    SpriteRenderer primarySpriteRenderer;
    SpriteRenderer[] spriteRenderers;
    int[] baseSortingOrders;
    int[] baseSortingLayerIds;
    Sprite defaultPrimarySprite;
    /// <summary>
    /// Makes ApplyCrowdContactPenalty run once per contact episode.
    /// </summary>
    bool crowdContactPenaltyApplied = false;
    /// <summary>
    /// Selects crowdRecoveryAcceleration until current speed catches up with the target.
    /// </summary>
    bool recoveringFromCrowdPenalty = false;
    /// <summary>
    /// When false, speed, punches and lane input are blocked; set by SetCanMove, StartRun and
    /// RunToGoal.
    /// </summary>
    bool canMove = false;
    bool gameOverVisualActive;
    bool isGoalRunning;
    bool touchGestureActive;
    /// <summary>
    /// Keeps laneCenterY at its first value across later ApplyStageData calls.
    /// </summary>
    bool laneAnchorInitialized;
    /// <summary>
    /// Incremented per punch so that a recovery coroutine from an older punch exits when it
    /// resumes.
    /// </summary>
    int punchSequenceId;

    /// <summary>
    /// Handles kept so that CancelPunchRecovery can stop both coroutines.
    /// </summary>
    Coroutine punchRecoveryCoroutine;
    Coroutine punchHitboxCoroutine;

    // Animator param ids
    int animSpeedHash;
    int animPunchHash;
    int animStartRunHash;
    int animPunchTypeHash;

    // State tracking
    int lastStateHash = 0;
    float lastNormalizedTime = -1f;

    /// <summary>
    /// Filled by the trigger callbacks with no lane check; destroyed or inactive colliders are
    /// pruned in RefreshCrowdContactsFromLane.
    /// </summary>
    readonly HashSet<Collider2D> overlappingCrowdColliders = new HashSet<Collider2D>();
    /// <summary>
    /// Scratch list for removals, because the set cannot be changed while it is enumerated.
    /// </summary>
    readonly List<Collider2D> staleCrowdColliders = new List<Collider2D>();
    float lastPunchTime = -999f;
    /// <summary>
    /// Earliest Time.time at which a punch is accepted; the initial -999 lets the first punch
    /// through at once.
    /// </summary>
    float nextPunchAllowedTime = -999f;

    public float CurrentSpeed => currentSpeed;
    public float WorldSpeedReference => worldSpeedReference;
    public float LaneCenterY => laneCenterY;
    public bool LaneGameplayEnabled => enableLaneGameplay;
    public int CurrentLaneIndex => currentLaneIndex;
    public string CurrentLaneLabel => GetCurrentLaneLabel();
    /// <summary>
    /// True once contact has lasted the effective delay, e.g. 0.6 s at base speed.
    /// </summary>
    public bool IsCrowdSlowed => HasEffectiveCrowdContact && crowdPunchGapTimer >= GetEffectiveCrowdSlowStartDelay();
    /// <summary>
    /// Heavy slowing starts crowdPunchGraceSeconds after normal slowing, e.g. 0.6 + 0.45 = 1.05 s.
    /// </summary>
    public bool IsCrowdHeavySlowed => HasEffectiveCrowdContact && crowdPunchGapTimer >= GetEffectiveCrowdSlowStartDelay() + crowdPunchGraceSeconds;
    public int CrowdKoCount => crowdKoCount;
    /// <summary>
    /// The linger timer keeps contact effective briefly after overlaps drop to zero.
    /// </summary>
    bool HasEffectiveCrowdContact => crowdContacts > 0 || crowdContactLingerTimer > 0f;

    /// <summary>
    /// Anchors lanes to the placed Y before snapping to the start lane, caches renderer data for
    /// sorting and the game-over sprite swap, hides the hitbox, then hashes and checks Animator
    /// parameters; a missing parameter only logs a warning.
    /// </summary>
    void Awake()
    {
        anim = GetComponent<Animator>();
        currentSpeed = 0f;
        EnsureLaneAnchorInitialized();
        SnapToLane(Mathf.Clamp(startLane, 0, Mathf.Max(0, laneCount - 1)));
        CacheSortingRenderers();
        CachePrimarySpriteRenderer();
        UpdateVisualSorting();
        if (punchHitbox != null) punchHitbox.gameObject.SetActive(false);

        animSpeedHash = Animator.StringToHash(speedParam);
        animPunchHash = Animator.StringToHash(punchTriggerParam);
        animStartRunHash = Animator.StringToHash(startRunParam);
        animPunchTypeHash = Animator.StringToHash(punchTypeParam);

        bool hSpeed = HasParam(speedParam, AnimatorControllerParameterType.Float);
        bool hStartRun = HasParam(startRunParam, AnimatorControllerParameterType.Trigger);
        bool hPunch = HasParam(punchTriggerParam, AnimatorControllerParameterType.Trigger);
        bool hType = HasParam(punchTypeParam, AnimatorControllerParameterType.Int);

        if (verbose)
            Debug.Log($"[PlayerController] Awake param check: " +
                      $"speed({speedParam})={hSpeed}, " +
                      $"StartRun({startRunParam})={hStartRun}, " +
                      $"punch({punchTriggerParam})={hPunch}, " +
                      $"punchType({punchTypeParam})={hType}");
        if (!hSpeed)   Debug.LogWarning($"[PlayerController] Animator param '{speedParam}'(Float) is missing.");
        if (!hStartRun) Debug.LogWarning($"[PlayerController] Animator param '{startRunParam}'(Trigger) is missing.");
        if (!hPunch)    Debug.LogWarning($"[PlayerController] Animator param '{punchTriggerParam}'(Trigger) is missing.");
        if (!hType)     Debug.LogWarning($"[PlayerController] Animator param '{punchTypeParam}'(Int) is missing.");
    }

    /// <summary>
    /// Lane motion and the crowd refresh run first so that the speed logic sees this frame's
    /// contacts; the debug keys work even while movement is disabled; the whole method is skipped
    /// during the goal run.
    /// </summary>
    void Update()
    {
        if (isGoalRunning) return;

        if (enableLaneGameplay)
        {
            if (canMove)
                HandleLaneInput();

            UpdateLanePosition();
        }

        RefreshCrowdContactsFromLane();
        UpdateVisualSorting();

        if (Keyboard.current != null && Keyboard.current.lKey.wasPressedThisFrame)
        {
            verbose = !verbose;
            Debug.Log($"[PlayerController] verbose = {verbose}");
        }
        if (Keyboard.current != null && Keyboard.current.pKey.wasPressedThisFrame)
        {
            DumpAnimatorParams();
        }
        if (Keyboard.current != null && Keyboard.current.digit1Key.wasPressedThisFrame)
        {
            ForcePunch(0);
        }
        if (Keyboard.current != null && Keyboard.current.digit2Key.wasPressedThisFrame)
        {
            ForcePunch(1);
        }

        // While stopped only the Animator speed is zeroed; lane motion and the crowd refresh above
        // have already run.
        if (!canMove)
        {
            if (anim.enabled) anim.SetFloat(animSpeedHash, 0f);
            return;
        }

        float targetSpeed = baseSpeed;

        if (Keyboard.current?.leftShiftKey.isPressed == true ||
            Keyboard.current?.rightShiftKey?.isPressed == true)
            targetSpeed *= sprintMultiplier;

        // The KO boost is added after sprint, so sprint does not multiply it.
        targetSpeed += crowdKoBoost;
        worldSpeedReference = targetSpeed;

        // Whiff slow scales the target for its remaining time, e.g. 8.1 × 0.7 = 5.67.
        if (whiffSlowTimer > 0f)
        {
            whiffSlowTimer = Mathf.Max(0f, whiffSlowTimer - Time.deltaTime);
            targetSpeed *= whiffSlowMultiplier;
        }

        // Any live overlap keeps the linger timer full; it only counts down after contacts reach
        // zero.
        if (crowdContacts > 0)
            crowdContactLingerTimer = crowdExitLingerSeconds;
        else
            crowdContactLingerTimer = Mathf.Max(0f, crowdContactLingerTimer - Time.deltaTime);

        if (HasEffectiveCrowdContact)
        {
            // Gap time grows only during real overlaps, not during linger, yet a slowdown already
            // reached stays in force through the linger.
            if (crowdContacts > 0)
                crowdPunchGapTimer += Time.deltaTime;

            if (IsCrowdSlowed)
            {
                // The penalty fires once per episode; the flag is cleared on crowd entry and when
                // effective contact ends.
                if (!crowdContactPenaltyApplied)
                {
                    ApplyCrowdContactPenalty();
                    crowdContactPenaltyApplied = true;
                }

                crowdKoBoost = Mathf.MoveTowards(crowdKoBoost, 0f, crowdKoBoostDecayOnContactPerSecond * Time.deltaTime);
                float contactMultiplier = IsCrowdHeavySlowed ? crowdHeavySlowMultiplier : crowdSlowMultiplier;
                targetSpeed *= contactMultiplier;
            }
        }
        else
        {
            // Leaving all contact resets the whole episode.
            crowdPunchGapTimer = 0f;
            crowdContactPenaltyApplied = false;
            crowdContactLingerTimer = 0f;
        }

        // Braking wins whenever the target is lower; otherwise the recovery rate applies after a
        // penalty, else normal acceleration. Example: current 2.8, target 8.1, recovering: speed
        // rises at 8 units per second squared and reaches the target in about 0.66 s.
        float speedDelta = acceleration;
        if (targetSpeed < currentSpeed)
            speedDelta = crowdBrakeAcceleration;
        else if (recoveringFromCrowdPenalty)
            speedDelta = crowdRecoveryAcceleration;

        currentSpeed = Mathf.MoveTowards(currentSpeed, targetSpeed, speedDelta * Time.deltaTime);

        // The 0.01 tolerance ends recovery once speed has effectively reached the target.
        if (recoveringFromCrowdPenalty && currentSpeed >= targetSpeed - 0.01f)
            recoveringFromCrowdPenalty = false;

        // Touch and Space punches are read only while movement is allowed.
        HandleTouchInput();
        if (Keyboard.current?.spaceKey?.wasPressedThisFrame == true) TryPunch();

        if (anim.enabled) anim.SetFloat(animSpeedHash, Mathf.Abs(currentSpeed));

        // Rキー：走りに戻す
        if (Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame)
        {
            anim.ResetTrigger(animStartRunHash);
            anim.SetTrigger(animStartRunHash);
            if (verbose) Debug.Log("[PlayerController] StartRun trigger fired.");
        }

        // 状態が変わった瞬間ログ
        var st = anim.GetCurrentAnimatorStateInfo(0);
        if (st.fullPathHash != lastStateHash)
        {
            if (verbose) Debug.Log($"[PlayerController] State changed -> hash:{st.fullPathHash}, norm:{st.normalizedTime:0.00}");
            lastStateHash = st.fullPathHash;
            lastNormalizedTime = st.normalizedTime;
        }
        else
        {
            lastNormalizedTime = st.normalizedTime;
        }
    }

    /// <summary>
    /// Requires movement and an elapsed cooldown. Then it picks punch type 0 or 1 (the int overload
    /// of Random.Range excludes the upper bound), cancels any earlier recovery, fires the Animator
    /// triggers, spawns VFX 0.4 units to the right, starts the hitbox and schedules
    /// ResumeRunAfterPunch with the new sequence id.
    /// </summary>
    void TryPunch()
    {
        if (!canMove || isGoalRunning) return;

        if (Time.time < nextPunchAllowedTime)
        {
            if (verbose)
                Debug.Log($"[PlayerController] Punch blocked by cooldown. remain={nextPunchAllowedTime - Time.time:0.00}s");
            return;
        }

        lastPunchTime = Time.time;
        nextPunchAllowedTime = Time.time + punchCooldown;

        punchSequenceId++;

        int punchType = Random.Range(0, 2);
        anim.SetInteger(animPunchTypeHash, punchType);
        if (verbose) Debug.Log($"[PlayerController] Punch input -> set {punchTypeParam}={punchType}, now={anim.GetInteger(animPunchTypeHash)}");

        // Stops the earlier hitbox and recovery coroutines and hides the hitbox so the new
        // activation starts from a clean state.
        CancelPunchRecovery(true);

        // トリガーの取りこぼし防止
        anim.ResetTrigger(animStartRunHash);
        anim.ResetTrigger(animPunchHash);
        anim.SetTrigger(animPunchHash);

        if (punchFxPrefab != null)
        {
            Instantiate(punchFxPrefab, transform.position + Vector3.right * 0.4f, Quaternion.identity);
        }

        if (punchHitbox != null)
        {
            punchHitboxCoroutine = StartCoroutine(punchHitbox.ActivateForSeconds(punchHitboxActiveTime));
        }

        punchRecoveryCoroutine = StartCoroutine(ResumeRunAfterPunch(punchSequenceId));
    }

    /// <summary>
    /// After punchHoldSeconds it checks the sequence id, then reads the hitbox's
    /// LastActivationConnected. A miss, or no hitbox at all, applies the speed penalty, crowd
    /// pressure and extra cooldown, then waits whiffRecoverySeconds. The id is checked again after
    /// every wait so that a newer punch takes over. The run state is restored only if movement is
    /// still allowed.
    /// </summary>
    System.Collections.IEnumerator ResumeRunAfterPunch(int sequenceId)
    {
        yield return new WaitForSeconds(punchHoldSeconds);

        if (sequenceId != punchSequenceId)
            yield break;

        bool connected = punchHitbox != null && punchHitbox.LastActivationConnected;

        if (!connected)
        {
            ApplyWhiffSpeedPenalty();
            ApplyCrowdWhiffPressure();
            // Max keeps whichever cooldown ends later; e.g. a punch at t = 10 allows 10.25, and a
            // miss judged at 10.18 moves that to 10.38.
            nextPunchAllowedTime = Mathf.Max(nextPunchAllowedTime, Time.time + whiffExtraCooldown);

            yield return new WaitForSeconds(whiffRecoverySeconds);

            if (sequenceId != punchSequenceId)
                yield break;
        }

        if (!canMove)
            yield break;

        RestoreRunStateAfterPunch();

        if (verbose)
            Debug.Log(connected
                ? "[PlayerController] ResumeRunAfterPunch -> Play Run"
                : "[PlayerController] Whiff recovery -> Play Run");

        punchRecoveryCoroutine = null;
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        // Only the Crowd layer is tracked; lane filtering happens later in the frame.
        if (other.gameObject.layer != LayerMask.NameToLayer("Crowd")) return;
        overlappingCrowdColliders.Add(other);
    }

    void OnTriggerExit2D(Collider2D other)
    {
        if (other.gameObject.layer != LayerMask.NameToLayer("Crowd")) return;
        overlappingCrowdColliders.Remove(other);
    }

    /// <summary>
    /// Disabling clears speed, boost, KO count, contact and penalty state and both collider
    /// collections; enabling only flips the flag and keeps the current values.
    /// </summary>
    public void SetCanMove(bool value)
    {
        canMove = value;
        if (!value)
        {
            CancelPunchRecovery(true);
            currentSpeed = 0f;
            worldSpeedReference = 0f;
            crowdKoBoost = 0f;
            crowdPunchGapTimer = 0f;
            crowdContactLingerTimer = 0f;
            whiffSlowTimer = 0f;
            crowdKoCount = 0;
            crowdContacts = 0;
            overlappingCrowdColliders.Clear();
            staleCrowdColliders.Clear();
            crowdContactPenaltyApplied = false;
            recoveringFromCrowdPenalty = false;
            if (anim.enabled) anim.SetFloat(animSpeedHash, 0f);
            if (verbose) Debug.Log("[PlayerController] SetCanMove(false) -> stop anim speed");
        }
        else
        {
            if (verbose) Debug.Log("[PlayerController] SetCanMove(true)");
        }
    }
    /// <summary>
    /// Cancels punches, undoes the game-over visual, clears contact state and whiff slow, snaps to
    /// the start lane in lane mode and crossfades to the run state. KO boost and count are kept.
    /// Speed starts at no less than 70% of base, e.g. 4.2 for a base of 6.
    /// </summary>
    public void StartRun()
    {
        CancelPunchRecovery(true);
        RestoreDefaultVisual();
        canMove = true;
        isGoalRunning = false;
            crowdPunchGapTimer = 0f;
            crowdContactLingerTimer = 0f;
            whiffSlowTimer = 0f;
            crowdContacts = 0;
            overlappingCrowdColliders.Clear();
            staleCrowdColliders.Clear();
            crowdContactPenaltyApplied = false;
            recoveringFromCrowdPenalty = false;
            worldSpeedReference = baseSpeed;
            if (baseSpeed <= 0f) baseSpeed = 6f;
            if (enableLaneGameplay)
                SnapToLane(Mathf.Clamp(startLane, 0, Mathf.Max(0, laneCount - 1)));

        anim.ResetTrigger(animPunchHash);
        anim.ResetTrigger(animStartRunHash);
        anim.SetTrigger(animStartRunHash);
        anim.CrossFade(runStateName, 0.05f, 0, 0f);

        currentSpeed = Mathf.Max(currentSpeed, baseSpeed * 0.7f);
        anim.SetFloat(animSpeedHash, Mathf.Abs(currentSpeed));

        if (verbose) Debug.Log("[PlayerController] StartRun() called -> trigger fired & crossfade to Run");
    }

    /// <summary>
    /// Each KO raises the count and adds boost: the per-hit value × the stage multiplier (at least
    /// 0.01), × the heavy multiplier (at least 1) for a heavy crowd, × the crowded multiplier
    /// during contact, then capped. Example with defaults: a heavy KO during contact adds 0.65 ×
    /// 1.75 × 0.35 ≈ 0.40.
    /// </summary>
    public void AddCrowdKoBoost(CrowdType crowdType = CrowdType.Normal)
    {
        crowdKoCount++;

        float boostToAdd = crowdKoBoostPerHit;
        boostToAdd *= Mathf.Max(0.01f, stageCrowdKoBoostGainMultiplier);

        if (crowdType == CrowdType.Heavy)
            boostToAdd *= Mathf.Max(1f, heavyCrowdKoBoostMultiplier);

        bool crowded = crowdContacts > 0;
        if (crowded)
            boostToAdd *= crowdKoBoostWhileCrowdedMultiplier;

        float effectiveMax = Mathf.Max(0f, stageCrowdKoBoostMax);
        crowdKoBoost = Mathf.Min(effectiveMax, crowdKoBoost + boostToAdd);

        if (verbose)
            Debug.Log($"[PlayerController] Crowd KO boost -> type={crowdType}, +{boostToAdd:0.00}, total={crowdKoBoost:0.00}, koCount={crowdKoCount}, crowded={crowded}");
    }

    /// <summary>
    /// Does nothing unless both the renderer and the sprite are set; otherwise it stops punches and
    /// disables the Animator so the Animator cannot overwrite the swapped sprite.
    /// RestoreDefaultVisual reverses this.
    /// </summary>
    public void ShowGameOverSprite()
    {
        if (primarySpriteRenderer == null || gameOverDownSprite == null)
            return;

            CancelPunchRecovery(true);
            anim.ResetTrigger(animPunchHash);
            anim.ResetTrigger(animStartRunHash);
            anim.SetFloat(animSpeedHash, 0f);
            anim.enabled = false;
            primarySpriteRenderer.sprite = gameOverDownSprite;
            gameOverVisualActive = true;
        }

    /// <summary>
    /// Resets the stage KO values to defaults, then applies only positive overrides. Lane values
    /// are clamped to valid ranges, and lanes are disabled when the stage has no lane block. It
    /// ends by snapping to the start lane around the Y anchored on the first call.
    /// </summary>
    public void ApplyStageData(StageData stageData)
    {
        EnsureLaneAnchorInitialized();

        stageCrowdKoBoostGainMultiplier = 1f;
        stageCrowdKoBoostMax = crowdKoBoostMax;

        if (stageData != null && stageData.crowd != null && stageData.crowd.playerKoBoostGainMultiplier > 0f)
            stageCrowdKoBoostGainMultiplier = stageData.crowd.playerKoBoostGainMultiplier;

        if (stageData != null && stageData.crowd != null && stageData.crowd.playerKoBoostMaxOverride > 0f)
            stageCrowdKoBoostMax = stageData.crowd.playerKoBoostMaxOverride;

        // Shorts/非整合ステージ設定では、ここで一貫して上限へクランプして即時反映する。
        crowdKoBoost = Mathf.Min(crowdKoBoost, Mathf.Max(0f, stageCrowdKoBoostMax));

        StageLaneSettings lanes = stageData != null ? stageData.lanes : null;
        enableLaneGameplay = lanes != null && lanes.enableLaneGameplay;

        if (lanes != null)
        {
            laneCount = Mathf.Max(1, lanes.laneCount);
            laneHeight = Mathf.Max(0.01f, lanes.laneHeight);
            laneSwitchSeconds = Mathf.Max(0.01f, lanes.laneSwitchSeconds);
            startLane = Mathf.Clamp(lanes.startLane, 0, laneCount - 1);
        }

        // Lane mode uses the start lane already clamped from the stage data; otherwise the start
        // lane is clamped here.
        SnapToLane(enableLaneGameplay ? startLane : Mathf.Clamp(startLane, 0, Mathf.Max(0, laneCount - 1)));
    }

    /// <summary>
    /// Example: boost 5 becomes max(0, 5 × 0.7 − 1.5) = 2 and KO count 10 becomes 7; the speed cap
    /// is then (6 + 2) × 0.35 = 2.8 at normal slow. Current speed is cut to the cap at once and
    /// recovery acceleration takes over.
    /// </summary>
    void ApplyCrowdContactPenalty()
    {
        crowdKoBoost = Mathf.Max(0f, crowdKoBoost * crowdKoBoostRetainedOnContact - crowdKoBoostLossOnContact);
        crowdKoCount = Mathf.Max(0, crowdKoCount - crowdKoCountLossOnContact);

        float contactMultiplier = IsCrowdHeavySlowed ? crowdHeavySlowMultiplier : crowdSlowMultiplier;
        float contactSpeed = (baseSpeed + crowdKoBoost) * contactMultiplier;
        currentSpeed = Mathf.Min(currentSpeed, contactSpeed);
        recoveringFromCrowdPenalty = true;

        if (verbose)
            Debug.Log($"[PlayerController] Crowd contact penalty -> boost={crowdKoBoost:0.00}, koCount={crowdKoCount}");
    }

    /// <summary>
    /// With defaults each call removes 0.16 s of gap, never going below 0; it does nothing without
    /// effective contact.
    /// </summary>
    public void RegisterCrowdPunchContact()
    {
        if (!HasEffectiveCrowdContact)
            return;

        crowdPunchGapTimer = Mathf.Max(0f, crowdPunchGapTimer - crowdPunchReliefSeconds);
    }

    void ApplyCrowdWhiffPressure()
    {
        if (!HasEffectiveCrowdContact)
            return;

        crowdPunchGapTimer += crowdWhiffPressurePenaltySeconds;
    }

    /// <summary>
    /// The timer keeps the longer of the remaining and the full duration; the instant cut and the
    /// recovery flag make speed come back at crowdRecoveryAcceleration.
    /// </summary>
    void ApplyWhiffSpeedPenalty()
    {
        whiffSlowTimer = Mathf.Max(whiffSlowTimer, whiffSlowSeconds);
        currentSpeed *= whiffSlowMultiplier;
        recoveringFromCrowdPenalty = true;

        if (verbose)
            Debug.Log($"[PlayerController] Whiff speed penalty -> currentSpeed={currentSpeed:0.00}");
    }

    /// <summary>
    /// Recounts valid contacts from the overlap set. Null or inactive colliders are removed, and in
    /// lane mode only crowds in the current lane count. Entering resets the gap timer and the
    /// penalty flag and breaks the combo; exiting starts the linger timer.
    /// </summary>
    void RefreshCrowdContactsFromLane()
    {
        // An empty set is the fast path; it still registers an exit if contacts were counted
        // before.
        if (overlappingCrowdColliders.Count == 0)
        {
            if (crowdContacts > 0)
            {
                crowdContacts = 0;
                crowdContactLingerTimer = crowdExitLingerSeconds;
                if (verbose)
                    Debug.Log("[PlayerController] Crowd exit -> contacts=0");
            }
            return;
        }

        staleCrowdColliders.Clear();
        int validContacts = 0;

        foreach (Collider2D crowdCollider in overlappingCrowdColliders)
        {
            if (crowdCollider == null || !crowdCollider.gameObject.activeInHierarchy)
            {
                staleCrowdColliders.Add(crowdCollider);
                continue;
            }

            CrowdController crowd = GetCrowdFromCollider(crowdCollider);
            if (IsCrowdInteractableInCurrentLane(crowd))
                validContacts++;
        }

        for (int i = 0; i < staleCrowdColliders.Count; i++)
            overlappingCrowdColliders.Remove(staleCrowdColliders[i]);

        int previousContacts = crowdContacts;
        bool wasInCrowd = previousContacts > 0;
        crowdContacts = validContacts;

        if (!wasInCrowd && crowdContacts > 0)
        {
            crowdPunchGapTimer = 0f;
            crowdContactPenaltyApplied = false;
            crowdContactLingerTimer = crowdExitLingerSeconds;
            if (ComboManager.Instance != null)
                ComboManager.Instance.BreakCombo();
            if (verbose)
                Debug.Log($"[PlayerController] Crowd enter -> contacts={crowdContacts}");
        }
        else if (wasInCrowd && crowdContacts == 0)
        {
            crowdContactLingerTimer = crowdExitLingerSeconds;
            if (verbose)
                Debug.Log("[PlayerController] Crowd exit -> contacts=0");
        }
        else if (wasInCrowd && previousContacts != crowdContacts && verbose)
        {
            Debug.Log($"[PlayerController] Crowd overlap update -> contacts={crowdContacts}");
        }
    }

    bool IsCrowdInteractableInCurrentLane(CrowdController crowd)
    {
        if (crowd == null) return false;
        if (!enableLaneGameplay) return true;

        return crowd.CurrentLaneIndex == currentLaneIndex;
    }

    /// <summary>
    /// Looks for the controller on the collider's object or one of its parents.
    /// </summary>
    CrowdController GetCrowdFromCollider(Collider2D other)
    {
        if (other == null) return null;

        return other.GetComponentInParent<CrowdController>()
               ?? other.GetComponent<CrowdController>();
    }

    /// <summary>
    /// Up and down pressed in the same frame cancel out; up moves to a lower lane index.
    /// </summary>
    void HandleLaneInput()
    {
        bool moveUp = Keyboard.current?.wKey?.wasPressedThisFrame == true || Keyboard.current?.upArrowKey?.wasPressedThisFrame == true;
        bool moveDown = Keyboard.current?.sKey?.wasPressedThisFrame == true || Keyboard.current?.downArrowKey?.wasPressedThisFrame == true;

        if (moveUp == moveDown) return;

        TryChangeLane(moveUp ? -1 : 1);
    }

    /// <summary>
    /// A gesture starts on press and is judged on release. In lane mode a mostly vertical swipe at
    /// least laneSwipeMinDistance long changes lane, with a swipe up giving lane index − 1; any
    /// other release, a tap included, punches. Example with a minimum of 80: delta (30, 100)
    /// changes lane, while (120, 90) punches.
    /// </summary>
    void HandleTouchInput()
    {
        if (Touchscreen.current == null) return;

        var primaryTouch = Touchscreen.current.primaryTouch;
        bool pressedThisFrame = primaryTouch.press.wasPressedThisFrame;
        bool releasedThisFrame = primaryTouch.press.wasReleasedThisFrame;
        Vector2 currentPosition = primaryTouch.position.ReadValue();

        if (pressedThisFrame)
        {
            touchStartPosition = primaryTouch.startPosition.ReadValue();
            // A zero start position falls back to the current position.
            if (touchStartPosition == Vector2.zero)
                touchStartPosition = currentPosition;

            touchGestureActive = true;
        }

        if (!touchGestureActive || !releasedThisFrame)
            return;

        Vector2 swipeDelta = currentPosition - touchStartPosition;
        touchGestureActive = false;

        if (enableLaneGameplay && Mathf.Abs(swipeDelta.y) >= laneSwipeMinDistance && Mathf.Abs(swipeDelta.y) > Mathf.Abs(swipeDelta.x))
        {
            TryChangeLane(swipeDelta.y > 0f ? -1 : 1);
            return;
        }

        TryPunch();
    }

    /// <summary>
    /// Clamped, so a move past an edge lane is ignored; only the target Y changes here, and
    /// UpdateLanePosition does the motion.
    /// </summary>
    void TryChangeLane(int direction)
    {
        int targetLane = currentLaneIndex + direction;
        targetLane = Mathf.Clamp(targetLane, 0, Mathf.Max(0, laneCount - 1));

        if (targetLane == currentLaneIndex) return;

        currentLaneIndex = targetLane;
        laneTargetY = GetLaneY(currentLaneIndex);

        if (verbose)
            Debug.Log($"[PlayerController] Lane change -> lane={currentLaneIndex}");
    }

    /// <summary>
    /// Vertical speed covers one lane in laneSwitchSeconds, e.g. 0.9 / 0.1 = 9 units per second;
    /// times of 0.01 or less move almost instantly.
    /// </summary>
    void UpdateLanePosition()
    {
        float maxMove = laneSwitchSeconds <= 0.01f ? 999f : Mathf.Max(0.01f, laneHeight / laneSwitchSeconds);
        Vector3 position = transform.position;
        position.y = Mathf.MoveTowards(position.y, laneTargetY, maxMove * Time.deltaTime);
        transform.position = position;
    }

    /// <summary>
    /// laneCount / 2 is integer division; with 3 lanes of height 0.9, lanes 0, 1 and 2 sit at
    /// center +0.9, 0 and −0.9.
    /// </summary>
    float GetLaneY(int laneIndex)
    {
        float laneOffset = (laneCount / 2 - laneIndex) * laneHeight;
        return laneCenterY + laneOffset;
    }

    /// <summary>
    /// Moves straight to the lane with no easing.
    /// </summary>
    void SnapToLane(int laneIndex)
    {
        currentLaneIndex = Mathf.Clamp(laneIndex, 0, Mathf.Max(0, laneCount - 1));
        laneTargetY = GetLaneY(currentLaneIndex);

        Vector3 position = transform.position;
        position.y = laneTargetY;
        transform.position = position;
    }

    void EnsureLaneAnchorInitialized()
    {
        if (laneAnchorInitialized)
            return;

        laneCenterY = transform.position.y;
        laneAnchorInitialized = true;
    }

    /// <summary>
    /// Names the first three lanes; any other lane shows a one-based number.
    /// </summary>
    string GetCurrentLaneLabel()
    {
        if (!enableLaneGameplay)
            return string.Empty;

        switch (currentLaneIndex)
        {
            case 0:
                return "SAFE";
            case 1:
                return "RUSH";
            case 2:
                return "FAST";
            default:
                return $"LANE {currentLaneIndex + 1}";
        }
    }

    /// <summary>
    /// Caches each child renderer's original layer and order, inactive ones included, so that
    /// sorting offsets are always added to fixed bases.
    /// </summary>
    void CacheSortingRenderers()
    {
        spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
        baseSortingOrders = new int[spriteRenderers.Length];
        baseSortingLayerIds = new int[spriteRenderers.Length];

        for (int i = 0; i < spriteRenderers.Length; i++)
        {
            baseSortingOrders[i] = spriteRenderers[i].sortingOrder;
            baseSortingLayerIds[i] = spriteRenderers[i].sortingLayerID;
        }
    }

    /// <summary>
    /// Prefers a renderer on this object, else the first one among its children, and remembers its
    /// sprite for RestoreDefaultVisual.
    /// </summary>
    void CachePrimarySpriteRenderer()
    {
        primarySpriteRenderer = GetComponent<SpriteRenderer>();
        if (primarySpriteRenderer == null)
            primarySpriteRenderer = GetComponentInChildren<SpriteRenderer>(true);

        if (primarySpriteRenderer != null)
            defaultPrimarySprite = primarySpriteRenderer.sprite;
    }

    void UpdateVisualSorting()
    {
        if (spriteRenderers == null || baseSortingOrders == null || baseSortingLayerIds == null)
            return;

        // Lower Y draws in front: y = −2.5 adds 250 to each base order, and y = 1 subtracts 100.
        int dynamicOrder = Mathf.RoundToInt(-transform.position.y * 100f);
        int laneSortingLayerId = SortingLayer.NameToID(laneGameplaySortingLayerName);

        for (int i = 0; i < spriteRenderers.Length; i++)
        {
            if (spriteRenderers[i] == null) continue;

            // An ID of 0 keeps the cached layer.
            spriteRenderers[i].sortingLayerID = enableLaneGameplay && laneSortingLayerId != 0
                ? laneSortingLayerId
                : baseSortingLayerIds[i];
            spriteRenderers[i].sortingOrder = baseSortingOrders[i] + dynamicOrder;
        }
    }

    /// <summary>
    /// Example: base 6, sprint 8.1 plus boost 3 gives a reference of 11.1 and a ratio of 1.85; the
    /// blend is (1.85 − 1) / 1.5 ≈ 0.57, so the delay is 0.6 − 0.42 × 0.57 ≈ 0.36 s. A ratio of 1
    /// or less uses the slow delay, and 2.5 or more the fast one.
    /// </summary>
    float GetEffectiveCrowdSlowStartDelay()
    {
        if (baseSpeed <= 0f)
            return crowdSlowStartDelay;

        float speedRatio = Mathf.Max(1f, worldSpeedReference / baseSpeed);
        float speedBlend = Mathf.InverseLerp(1f, 2.5f, speedRatio);
        return Mathf.Lerp(crowdSlowStartDelay, crowdFastSlowStartDelay, speedBlend);
    }

    /// <summary>
    /// Name and type must both match, so a parameter with the right name and the wrong type is
    /// reported as missing.
    /// </summary>
    bool HasParam(string name, AnimatorControllerParameterType type)
    {
        foreach (var p in anim.parameters)
            if (p.name == name && p.type == type) return true;
        return false;
    }

    /// <summary>
    /// Bound to the P key; triggers have no readable value and are printed as a placeholder.
    /// </summary>
    void DumpAnimatorParams()
    {
        Debug.Log("[PlayerController] --- Animator Parameters ---");
        foreach (var p in anim.parameters)
        {
            string val = "?";
            switch (p.type)
            {
                case AnimatorControllerParameterType.Float: val = anim.GetFloat(p.name).ToString("0.###"); break;
                case AnimatorControllerParameterType.Int:   val = anim.GetInteger(p.name).ToString();      break;
                case AnimatorControllerParameterType.Bool:  val = anim.GetBool(p.name).ToString();         break;
                case AnimatorControllerParameterType.Trigger: val = "(Trigger)"; break;
            }
            Debug.Log($"  name='{p.name}', type={p.type}, value={val}");
        }
    }

    /// <summary>
    /// Debug punch for keys 1 and 2 with a fixed type. It bumps the sequence id and cancels
    /// recovery, but skips the cooldown and canMove checks, the VFX, the hitbox and the recovery
    /// coroutine.
    /// </summary>
    void ForcePunch(int type)
    {
        punchSequenceId++;

        // 走りモーション中でも割り込ませたければリセット系も
        CancelPunchRecovery(true);
        RestoreDefaultVisual();
        anim.ResetTrigger(animStartRunHash);
        anim.SetInteger(animPunchTypeHash, type);
        anim.ResetTrigger(animPunchHash);
        anim.SetTrigger(animPunchHash);

        if (verbose) Debug.Log($"[PlayerController] ForcePunch({type}) fired");
    }

    /// <summary>
    /// Once isGoalRunning is set, Update returns at once, so only RunRightEdge moves the player
    /// from here on.
    /// </summary>
    public void RunToGoal()
    {
        CancelPunchRecovery(true);
        RestoreDefaultVisual();
        isGoalRunning = true;
        canMove = false;
        StartCoroutine(RunRightEdge());
    }

    System.Collections.IEnumerator RunRightEdge()
    {
        anim.ResetTrigger(animPunchHash);
        anim.SetTrigger(animStartRunHash);     // Runに戻す
        anim.CrossFade(runStateName, 0f, 0, 0f);
        anim.SetFloat(animSpeedHash, baseSpeed); // 足踏みしない

        // World X of the right screen edge plus the offset; the loop moves right at goalRunSpeed
        // each frame until the player is past it.
        float targetX = Camera.main.ViewportToWorldPoint(new Vector3(1f, 0f, 0f)).x + goalExitOffset;

        while (transform.position.x < targetX)
        {
            transform.Translate(Vector2.right * goalRunSpeed * Time.deltaTime);
            yield return null;
        }

        if (hideAfterGoalExit)
        {
            gameObject.SetActive(false);
        }

        Debug.Log("GOAL!");
    }

    /// <summary>
    /// Restarts the run state from its beginning and keeps the speed parameter at 0.01 or more.
    /// </summary>
    void RestoreRunStateAfterPunch()
    {
        anim.ResetTrigger(animPunchHash);
        anim.ResetTrigger(animStartRunHash);
        anim.SetTrigger(animStartRunHash);
        anim.Play(runStateName, 0, 0f);
        anim.SetFloat(animSpeedHash, Mathf.Max(Mathf.Abs(currentSpeed), 0.01f));
    }

    /// <summary>
    /// The hitbox coroutine runs on this component, so it is stopped here; the hitbox is hidden
    /// only when requested, and each call in this class passes true.
    /// </summary>
    void CancelPunchRecovery(bool deactivateHitbox)
    {
        if (punchRecoveryCoroutine != null)
        {
            StopCoroutine(punchRecoveryCoroutine);
            punchRecoveryCoroutine = null;
        }

        if (punchHitboxCoroutine != null)
        {
            StopCoroutine(punchHitboxCoroutine);
            punchHitboxCoroutine = null;
        }

        if (deactivateHitbox && punchHitbox != null)
            punchHitbox.gameObject.SetActive(false);
    }

    /// <summary>
    /// Acts only after ShowGameOverSprite: it restores the cached sprite, re-enables the Animator
    /// and evaluates it with a zero step so the pose updates immediately.
    /// </summary>
    void RestoreDefaultVisual()
    {
        if (!gameOverVisualActive)
            return;

        if (primarySpriteRenderer != null && defaultPrimarySprite != null)
            primarySpriteRenderer.sprite = defaultPrimarySprite;

        if (anim != null && !anim.enabled)
        {
            anim.enabled = true;
            anim.Update(0f);
        }

        gameOverVisualActive = false;
    }
}
