/*
 * Drives the end of a stage from StageManager's state each frame. While the run is on, it stops
 * the spawner once the remaining distance reaches stopSpawnDistance, spawns the station at
 * stationStartDistance and scrolls it left with the run. After GoalReached the station stands
 * still until the player is past the camera's right edge or gone. At that point it shows the goal
 * image once and calls OnGoalSequenceComplete. Until ApplyStageData supplies goal settings, Update
 * does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs a stage's goal sequence: stops spawning near the goal, scrolls the station in, and once the
/// player has run off after the goal shows the goal image and hands over to StageManager.
/// </summary>
public class GoalStationStopper : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] StageManager stageManager;
    [SerializeField] CrowdSpawnerCC spawner;
    [SerializeField] Camera targetCam;

    [Header("Goal Image")]
    public Vector2 goalImageSize = new Vector2(640f, 320f);

    StageGoalSettings goal;
    GameObject stationInstance;
    Image goalImage;
    /// <summary>
    /// One-shot latches: once set, the spawn stop and the goal completion are not repeated.
    /// </summary>
    bool spawnStopped;
    bool goalSequenceCompleted;

    void Awake()
    {
        // References that were not assigned are looked up here, inactive objects included.
        if (!stageManager) stageManager = FindObjectOfType<StageManager>(true);
        if (!spawner) spawner = FindObjectOfType<CrowdSpawnerCC>(true);
        if (!targetCam) targetCam = Camera.main;
    }

    public void ApplyStageData(StageData stageData)
    {
        if (stageData == null)
            return;

        goal = stageData.goal;
    }

    void Update()
    {
        // goal stays null until ApplyStageData receives a stage, so nothing runs before then.
        if (stageManager == null || goal == null)
            return;

        // After the goal the station stands still; the sequence ends once the player has run off.
        if (stageManager.GoalReached)
        {
            if (!goalSequenceCompleted && IsPlayerGoalRunOver())
            {
                goalSequenceCompleted = true;
                ShowGoalImage();
                Debug.Log("[GoalStationStopper] Goal sequence complete");
                stageManager.OnGoalSequenceComplete();
            }
            return;
        }

        if (!StageManager.IsRunning)
            return;

        float remaining = stageManager.GetRemainingDistance();
        // With the shared numbers, 30 and 20, spawning stops 10 of distance before the station
        // comes into view.
        if (!spawnStopped && remaining <= goal.stopSpawnDistance)
        {
            spawnStopped = true;
            if (spawner != null)
                spawner.SetActive(false);
            Debug.Log($"[GoalStationStopper] Spawning stopped at {remaining:0.0} m");
        }

        // Checking stationInstance keeps this to a single station.
        if (stationInstance == null && goal.stationPrefab != null && remaining <= goal.stationStartDistance)
            SpawnStation();

        if (stationInstance != null)
        {
            // Same speed ratio as StageManager's distance, so the station closes in with the run.
            float speed = stageManager.scrollSpeed * goal.stationScrollSpeedMultiplier;
            PlayerController player = stageManager.player;
            // Scaled by current over base player speed, e.g. base 4 and current 2 halve the
            // station's speed; a negative ratio is held at 0, so the station never drifts right.
            if (player != null && player.baseSpeed > 0f)
                speed *= Mathf.Max(0f, player.CurrentSpeed / player.baseSpeed);

            stationInstance.transform.position -= new Vector3(speed * Time.deltaTime, 0f, 0f);
        }
    }

    /// <summary>
    /// Places the station just past the camera's right edge, showing the stage's station texture
    /// when one is set.
    /// </summary>
    void SpawnStation()
    {
        stationInstance = Instantiate(goal.stationPrefab);
        SpriteRenderer sr = stationInstance.GetComponentInChildren<SpriteRenderer>();
        Texture2D texture = goal.stationBackgroundTexture;
        if (sr != null && texture != null)
            sr.sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);

        // Without a camera the right edge is taken as 0.
        float rightEdge = targetCam ? targetCam.ViewportToWorldPoint(new Vector3(1f, 0.5f, 0f)).x : 0f;
        float halfWidth = sr != null ? sr.bounds.extents.x : 0f;
        Vector3 position = stationInstance.transform.position;
        // Puts the sprite's left edge on the camera's right edge, e.g. a 300 pixel texture at 100
        // per unit is 3 wide, so its centre lands 1.5 past the edge.
        stationInstance.transform.position = new Vector3(rightEdge + halfWidth, position.y, position.z);
        Debug.Log("[GoalStationStopper] Station in view");
    }

    bool IsPlayerGoalRunOver()
    {
        PlayerController player = stageManager.player;
        // A missing or inactive player counts as run off, so the sequence can still finish.
        if (player == null || !player.gameObject.activeInHierarchy)
            return true;

        // Without a camera this stays false and the sequence waits.
        return targetCam && player.transform.position.x > targetCam.ViewportToWorldPoint(new Vector3(1f, 0.5f, 0f)).x;
    }

    void ShowGoalImage()
    {
        if (goal.goalSprite == null)
            return;

        // Made once under the first canvas found, then reused for later shows.
        if (goalImage == null)
        {
            Canvas canvas = FindObjectOfType<Canvas>(true);
            if (canvas == null)
                return;

            GameObject imageObject = new GameObject("GoalImage", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            imageObject.transform.SetParent(canvas.transform, false);

            RectTransform rect = imageObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = goalImageSize;

            goalImage = imageObject.GetComponent<Image>();
            goalImage.preserveAspect = true;
            // With raycastTarget off, the image does not block clicks on buttons beneath it.
            goalImage.raycastTarget = false;
        }

        goalImage.sprite = goal.goalSprite;
        goalImage.gameObject.SetActive(true);
    }

    public void HideGoalImage()
    {
        if (goalImage != null)
            goalImage.gameObject.SetActive(false);
    }
}
