/*
 * Runs a one-shot knockout on a pooled crowd figure. Apply starts a coroutine that turns off the
 * controller and colliders, frees the rigidbody to the caller's gravity and impulse, then spins
 * and shrinks the figure to zero, optionally fading its sprites. When the shrink ends it reports
 * score and combo and deactivates the object. Awake and OnEnable pin the body in its walking state
 * so a pooled figure can be reused, and the busy flag refuses a second knockout while one runs.
 */
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(Rigidbody2D))]
public class CrowdKnockback : MonoBehaviour
{
    [Header("Optional refs")]
    public MonoBehaviour controller;
    public Animator anim;
    public bool debugLogs;
    public string hitTriggerName = "hit";

    [Header("Reset on enable (Pool)")]
    public bool resetTransformOnEnable = true;

    Rigidbody2D rb;
    Collider2D[] cols;
    SpriteRenderer[] srs;

    CrowdController crowdController;

    Vector3 initScale;
    Quaternion initRotation;
    RigidbodyConstraints2D initConstraints;
    /// <summary>
    /// Set for the whole knockout so Apply refuses overlapping calls. OnEnable clears it only when
    /// resetTransformOnEnable is on.
    /// </summary>
    bool busy;

    void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        cols = GetComponentsInChildren<Collider2D>(true);
        srs = GetComponentsInChildren<SpriteRenderer>(true);
        crowdController = GetComponent<CrowdController>();

        if (!controller)
            controller = crowdController;

        if (!anim)
            anim = GetComponentInChildren<Animator>();

        initScale = transform.localScale;
        initRotation = transform.localRotation;
        // Captured before the freezes below are added, so the knockout can restore the body's
        // unfrozen constraints.
        initConstraints = rb.constraints;

        rb.gravityScale = 0f;
        rb.constraints |= RigidbodyConstraints2D.FreezeRotation;
        rb.constraints |= RigidbodyConstraints2D.FreezePositionY;
    }

    void OnEnable()
    {
        if (!resetTransformOnEnable)
            return;

        busy = false;

        transform.localScale = initScale;
        transform.localRotation = initRotation;

        rb.gravityScale = 0f;
        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
        // Rebuilt from the captured original rather than OR-ed onto the current value, so whatever
        // the knockout changed is dropped.
        rb.constraints = initConstraints
                         | RigidbodyConstraints2D.FreezeRotation
                         | RigidbodyConstraints2D.FreezePositionY;

        if (cols != null)
        {
            foreach (var cc in cols)
                cc.enabled = true;
        }

        if (srs != null)
        {
            foreach (var ss in srs)
            {
                // Only alpha is restored, undoing the fade while keeping each sprite's tint.
                var c = ss.color;
                c.a = 1f;
                ss.color = c;
            }
        }

        if (!controller)
        {
            crowdController = crowdController != null ? crowdController : GetComponent<CrowdController>();
            controller = crowdController;
        }

        if (controller)
            controller.enabled = true;
    }

    public bool Apply(Vector2 impulse, float spinDegPerSec, float shrinkSeconds, float gravityScale, bool fadeOut)
    {
        // False means nothing started: StartCoroutine needs an active object, and busy blocks a
        // repeat.
        if (!gameObject.activeInHierarchy) return false;
        if (busy) return false;

        if (debugLogs)
            Debug.Log($"[CrowdKnockback] KO impulse={impulse}, spin={spinDegPerSec}, shrink={shrinkSeconds}");

        StartCoroutine(IE_Knockback(impulse, spinDegPerSec, shrinkSeconds, gravityScale, fadeOut));
        return true;
    }

    IEnumerator IE_Knockback(Vector2 impulse, float spinDegPerSec, float shrinkSeconds, float gravityScale, bool fadeOut)
    {
        busy = true;

        // A disabled Behaviour gets no Update, so the controller stops driving the figure while it
        // flies.
        if (controller)
            controller.enabled = false;

        if (anim && !string.IsNullOrEmpty(hitTriggerName))
            anim.SetTrigger(hitTriggerName);

        if (cols != null)
        {
            foreach (var c in cols)
                c.enabled = false;
        }

        // Restoring the original constraints lifts the Y and rotation freezes. Velocity is zeroed
        // so the impulse alone sets the launch.
        rb.constraints = initConstraints;
        rb.gravityScale = gravityScale;
        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
        rb.AddForce(impulse, ForceMode2D.Impulse);

        float t = 0f;
        Vector3 startScale = transform.localScale;

        // If shrinkSeconds is zero or less, the loop is skipped and scoring runs at once. Example:
        // shrinkSeconds 0.5 at t 0.25 gives u 0.5, which means half the start scale and alpha 0.5.
        while (t < shrinkSeconds)
        {
            float dt = Time.deltaTime;
            t += dt;

            transform.Rotate(0f, 0f, spinDegPerSec * dt, Space.Self);

            // Clamped because t can overshoot shrinkSeconds on the last frame.
            float u = Mathf.Clamp01(t / shrinkSeconds);
            transform.localScale = Vector3.Lerp(startScale, Vector3.zero, u);

            if (fadeOut && srs != null)
            {
                float a = 1f - u;
                foreach (var ss in srs)
                {
                    var c = ss.color;
                    c.a = a;
                    ss.color = c;
                }
            }

            yield return null;
        }

        // The combo turns the base value into the amount added to the score. With no ScoreManager,
        // the combo still registers and its return is unused.
        if (ScoreManager.Instance != null)
        {
            int baseScoreValue = GetKoScoreValue();
            int finalScoreValue = baseScoreValue;

            if (ComboManager.Instance != null)
                finalScoreValue = ComboManager.Instance.RegisterKnockout(baseScoreValue);

            ScoreManager.Instance.RegisterKnockout();
            ScoreManager.Instance.AddScore(finalScoreValue);
        }
        else if (ComboManager.Instance != null)
        {
            ComboManager.Instance.RegisterKnockout(GetKoScoreValue());
        }

        gameObject.SetActive(false);
        busy = false;
    }

    int GetKoScoreValue()
    {
        if (crowdController == null)
            crowdController = GetComponent<CrowdController>();

        // Falls back to 100 when no CrowdController is found.
        return crowdController != null ? crowdController.ScoreOnKo : 100;
    }
}
