using UnityEngine;

public enum CrowdType
{
    Normal,
    Heavy
}

/// <summary>
/// Walks a crowd figure left at its spawn speed and counts the punches it can still take before a
/// knockout.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class CrowdController : MonoBehaviour
{
    [Header("Type")]
    [SerializeField] CrowdType type = CrowdType.Normal;
    [SerializeField] int punchesToKo = 1;
    /// <summary>
    /// Internal score is stored at 10x, so 100 shows as 10 on the HUD.
    /// </summary>
    [SerializeField] int scoreOnKo = 100;

    [Header("Placement")]
    public float baseYOffset;

    [Header("Hit Reaction")]
    [SerializeField] float hitShoveDistance = 0.35f;

    Rigidbody2D rb;
    float moveSpeed;
    float remainingPunches;
    int laneIndex;

    public CrowdType Type => type;
    public int ScoreOnKo => scoreOnKo;
    public int CurrentLaneIndex => laneIndex;

    void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        remainingPunches = punchesToKo;
    }

    public void SetLaneIndex(int index)
    {
        laneIndex = index;
    }

    /// <summary>
    /// Pooled figures come back with resetHits set, so a reused Heavy again takes its full
    /// punches.
    /// </summary>
    public void InitializeSpeed(float speed, bool resetHits)
    {
        moveSpeed = speed;
        if (resetHits)
            remainingPunches = punchesToKo;
    }

    /// <summary>
    /// Runs only while enabled; CrowdKnockback disables this so the knockout's impulse is not
    /// overwritten.
    /// </summary>
    void Update()
    {
        rb.linearVelocity = new Vector2(-moveSpeed, 0f);
    }

    /// <summary>
    /// Returns true when no punches are left. A hit that leaves punches shoves the figure away from
    /// sourceX instead.
    /// </summary>
    public bool TakeHit(float damage, Vector2 force, float sourceX)
    {
        remainingPunches -= damage;
        if (remainingPunches <= 0f)
            return true;

        float away = transform.position.x >= sourceX ? 1f : -1f;
        transform.position += new Vector3(away * hitShoveDistance, 0f, 0f);
        return false;
    }
}
