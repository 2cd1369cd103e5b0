/*
 * Trigger hitbox for a punch: ActivateForSeconds enables it for a span, and each frame polls the
 * colliders overlapping it on the crowd layers, alongside the trigger callbacks, passing each one
 * to TryHitCollider. A hit must pass the layer mask, a same-lane check when lane gameplay is on, a
 * once-per-collider guard and a per-activation target cap. The crowd's TakeHit then decides
 * whether the target is knocked out; on a knockout a sound plays and CrowdKnockback runs, and
 * without CrowdKnockback an impulse is put on the rigidbody instead. LastActivationConnected
 * reports whether the latest activation counted a hit.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[RequireComponent(typeof(Collider2D))]
public class PunchHitbox : MonoBehaviour
{
    [Header("Launch")]
    public float knockbackX = 10.0f;
    public float knockupY = 5.0f;

    [Header("KO Motion")]
    public float spinDegPerSec = 720.0f;
    public float shrinkSeconds = 0.5f;
    public float deathGravityScale = 1.2f;
    public bool fadeOut = true;

    [Header("Target Filter")]
    public LayerMask crowdMask;

    [Header("Hit Limit")]
    public int maxTargetsPerActivation = 1;

    [Header("SFX")]
    public AudioClip knockbackHitClip;
    [Range(0f, 1f)] public float knockbackHitVolume = 1f;
    public AudioSource knockbackHitSource;

    [Header("Lifecycle")]
    public bool deactivateOnStart = true;

    [Header("Debug")]
    public bool debugLogs = false;

    // ───────────────────────── runtime fields ─────────────────────────
    Collider2D col;
    Transform owner;
    PlayerController ownerPlayer;
    bool isActiveNow = false;
    int hitsThisActivation = 0;

    /// <summary>
    /// Instance IDs of colliders already handled this activation; cleared when the hitbox activates
    /// and when it is disabled.
    /// </summary>
    readonly HashSet<int> hitOnceCache = new HashSet<int>();      // duplicate-hit guard
    /// <summary>
    /// Fixed buffer: an overlap query returns at most 16 colliders.
    /// </summary>
    readonly Collider2D[] overlapResults = new Collider2D[16];
    bool lastActivationConnected = false;

    public bool LastActivationConnected => lastActivationConnected;

    void Awake()
    {
        col = GetComponent<Collider2D>();
        // Forced to be a trigger so it never pushes bodies and the trigger callbacks fire.
        col.isTrigger = true;

        // The hierarchy root; the sign of its x scale gives the punch direction.
        owner = transform.root;
        ownerPlayer = GetComponentInParent<PlayerController>();
        EnsureKnockbackHitSource();
    }

    void Start()
    {
        if (!deactivateOnStart) return;

        if (debugLogs) Debug.Log("[PunchHitbox] deactivate on Start");
        // Starts hidden until ActivateForSeconds turns it on.
        gameObject.SetActive(false);
    }

    public IEnumerator ActivateForSeconds(float sec)
    {
        if (debugLogs) Debug.Log($"[PunchHitbox] activate {sec}s");

        // State is reset before enabling, so hits from the last punch don't block this one.
        hitOnceCache.Clear();
        isActiveNow = true;
        hitsThisActivation = 0;
        lastActivationConnected = false;

        gameObject.SetActive(true);
        yield return null;
        // Colliders already inside the box when it appears are hit without waiting for an enter
        // event.
        EvaluateCurrentOverlaps();

        float t = 0;
        // Ends after sec seconds of frame time, or sooner once isActiveNow is cleared, as
        // OnDisable does.
        while (t < sec && isActiveNow)
        {
            t += Time.deltaTime;
            EvaluateCurrentOverlaps();
            yield return null;
        }

        if (debugLogs) Debug.Log("[PunchHitbox] deactivate");

        isActiveNow = false;
        gameObject.SetActive(false);
    }

    void OnDisable()
    {
        hitOnceCache.Clear();
        isActiveNow = false;
        hitsThisActivation = 0;
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        TryHitCollider(other);
    }

    void OnTriggerStay2D(Collider2D other)
    {
        if (!isActiveNow) return;
        TryHitCollider(other);
    }

    void TryHitCollider(Collider2D other)
    {
        if (debugLogs)
            Debug.Log("[PunchHitbox] enter with " + other.name + " (layer=" + LayerMask.LayerToName(other.gameObject.layer) + ")");

        if (!isActiveNow || other == null) return;

        // Layer bit test: layer 8 is bit 256, and a zero result means the layer is not in the
        // mask.
        if ((crowdMask.value & (1 << other.gameObject.layer)) == 0)
        {
            if (debugLogs) Debug.Log("[PunchHitbox] filtered by crowdMask");
            return;
        }

        CrowdController crowd = other.GetComponentInParent<CrowdController>() ?? other.GetComponent<CrowdController>();
        // The lane filter applies only when the owner player exists, lane gameplay is on and the
        // target has a CrowdController.
        if (ownerPlayer != null && ownerPlayer.LaneGameplayEnabled && crowd != null &&
            crowd.CurrentLaneIndex != ownerPlayer.CurrentLaneIndex)
        {
            if (debugLogs) Debug.Log("[PunchHitbox] skip other lane crowd");
            return;
        }

        int id = other.GetInstanceID();
        if (hitOnceCache.Contains(id))
        {
            if (debugLogs) Debug.Log("[PunchHitbox] skip duplicate");
            return;
        }
        // The ID is recorded before the cap check, so a collider turned away by the cap is not
        // retried during this activation.
        hitOnceCache.Add(id);

        // The cap is at least 1 even when set to zero or below.
        if (hitsThisActivation >= Mathf.Max(1, maxTargetsPerActivation))
        {
            if (debugLogs) Debug.Log("[PunchHitbox] hit limit reached for this punch");
            return;
        }
        hitsThisActivation++;
        lastActivationConnected = true;

        // Mathf.Sign gives 1 for zero, so the direction is ±1; facing left with the defaults gives
        // a force of (-10, 5).
        float dir = Mathf.Sign(owner ? owner.localScale.x : 1f);
        Vector2 force = new Vector2(knockbackX * dir, knockupY);
        float sourceX = owner != null ? owner.position.x : transform.position.x;

        CrowdKnockback ck = other.GetComponentInParent<CrowdKnockback>() ?? other.GetComponent<CrowdKnockback>();

        if (crowd != null)
        {
            if (ownerPlayer != null)
                ownerPlayer.RegisterCrowdPunchContact();

            // If TakeHit returns false, the crowd survives: no knockout effects follow, but the
            // hit still counts toward the cap and LastActivationConnected.
            if (!crowd.TakeHit(1f, force, sourceX))
            {
                if (debugLogs) Debug.Log($"[PunchHitbox] hit {crowd.Type} crowd, remaining punches not yet zero");
                return;
            }
        }

        if (ck != null)
        {
            if (debugLogs) Debug.Log("[PunchHitbox] apply KO via CrowdKnockback");
            PlayKnockbackHitSfx();
            // The KO boost is granted only when Apply reports success, using CrowdType.Normal when
            // there is no CrowdController.
            if (ck.Apply(force, spinDegPerSec, shrinkSeconds, deathGravityScale, fadeOut) && ownerPlayer != null)
                ownerPlayer.AddCrowdKoBoost(crowd != null ? crowd.Type : CrowdType.Normal);
            return;
        }

        Rigidbody2D rb = other.attachedRigidbody;
        if (rb != null)
        {
            if (debugLogs) Debug.Log("[PunchHitbox] fallback AddForce (no CrowdKnockback)");
            // Velocity is zeroed first so the launch is the same whatever the target's earlier
            // motion.
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
            rb.AddForce(force, ForceMode2D.Impulse);
        }
    }

    void EvaluateCurrentOverlaps()
    {
        if (!isActiveNow || col == null)
            return;

        // Only colliders on the crowd layers are returned, trigger colliders included.
        ContactFilter2D filter = new ContactFilter2D();
        filter.useLayerMask = true;
        filter.layerMask = crowdMask;
        filter.useTriggers = true;

        int count = col.Overlap(filter, overlapResults);
        for (int i = 0; i < count; i++)
        {
            TryHitCollider(overlapResults[i]);
        }
    }

    /// <summary>
    /// Lookup order is the assigned source, then the player's, then the root's, else one is added
    /// to the player, the root or this object. Settings are applied on each call: a flat 2D
    /// one-shot at volume 1, so knockbackHitVolume sets the loudness.
    /// </summary>
    void EnsureKnockbackHitSource()
    {
        if (knockbackHitSource == null && ownerPlayer != null)
            knockbackHitSource = ownerPlayer.GetComponent<AudioSource>();

        if (knockbackHitSource == null && owner != null)
            knockbackHitSource = owner.GetComponent<AudioSource>();

        if (knockbackHitSource == null)
        {
            GameObject sourceRoot = ownerPlayer != null ? ownerPlayer.gameObject :
                owner != null ? owner.gameObject : gameObject;
            knockbackHitSource = sourceRoot.AddComponent<AudioSource>();
        }

        knockbackHitSource.playOnAwake = false;
        knockbackHitSource.loop = false;
        knockbackHitSource.spatialBlend = 0f;
        knockbackHitSource.dopplerLevel = 0f;
        knockbackHitSource.volume = 1f;
    }

    void PlayKnockbackHitSfx()
    {
        if (knockbackHitClip == null)
            return;

        // Checked again before each play in case the source was removed.
        EnsureKnockbackHitSource();
        knockbackHitSource.PlayOneShot(knockbackHitClip, knockbackHitVolume);
    }
}
