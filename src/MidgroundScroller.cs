using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tiles the stage's midground parts across the view and scrolls them with the run speed, moving
/// each part that leaves on the left to the right end of the row.
/// </summary>
public class MidgroundScroller : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] StageManager stageManager;
    [SerializeField] Camera targetCam;

    [Header("Scroll")]
    public float speedMultiplier = 1f;

    readonly List<MidPart> parts = new List<MidPart>();

    void Awake()
    {
        ResolveRefs();
    }

    /// <summary>
    /// Replaces the row with the stage's prefabs, side by side from the camera's left edge to past
    /// its right edge.
    /// </summary>
    public void ApplyStageData(StageData stageData)
    {
        if (stageData == null || stageData.background == null)
            return;

        ResolveRefs();
        foreach (MidPart part in parts)
        {
            if (part != null)
                Destroy(part.gameObject);
        }
        parts.Clear();

        MidPart[] prefabs = stageData.background.midgroundPrefabs;
        if (prefabs == null || prefabs.Length == 0 || targetCam == null)
            return;

        float x = GetViewEdgeX(0f);
        float rightEdge = GetViewEdgeX(1f);
        for (int i = 0; x <= rightEdge; i++)
        {
            MidPart part = Instantiate(prefabs[i % prefabs.Length], transform);
            float width = part.WorldWidth;
            Vector3 position = part.transform.position;
            part.transform.position = new Vector3(x + width * 0.5f, position.y, position.z);
            parts.Add(part);

            // A part without width would never fill the row.
            if (width <= 0f)
                break;
            x += width;
        }
    }

    void Update()
    {
        if (parts.Count == 0 || stageManager == null)
            return;

        float speed = stageManager.scrollSpeed * speedMultiplier;
        PlayerController player = stageManager.player;
        if (player != null && player.baseSpeed > 0f)
            speed *= Mathf.Max(0f, player.CurrentSpeed / player.baseSpeed);

        foreach (MidPart part in parts)
        {
            BGPart bgPart = part.GetComponent<BGPart>();
            float partSpeed = bgPart != null ? speed * bgPart.speedMultiplier : speed;
            part.transform.position -= new Vector3(partSpeed * Time.deltaTime, 0f, 0f);
        }

        float leftEdge = GetViewEdgeX(0f);
        foreach (MidPart part in parts)
        {
            float halfWidth = part.WorldWidth * 0.5f;
            if (part.transform.position.x + halfWidth >= leftEdge)
                continue;

            float rowEnd = leftEdge;
            foreach (MidPart other in parts)
                rowEnd = Mathf.Max(rowEnd, other.transform.position.x + other.WorldWidth * 0.5f);

            Vector3 position = part.transform.position;
            part.transform.position = new Vector3(rowEnd + halfWidth, position.y, position.z);
        }
    }

    void ResolveRefs()
    {
        if (!stageManager) stageManager = FindObjectOfType<StageManager>(true);
        if (!targetCam) targetCam = Camera.main;
    }

    float GetViewEdgeX(float viewportX)
    {
        return targetCam.ViewportToWorldPoint(new Vector3(viewportX, 0.5f, 0f)).x;
    }
}
