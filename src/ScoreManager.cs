/*
 * Keeps the run's score, knockout count and top speed in a singleton that survives scene loads;
 * any later instance destroys itself. On each scene load it finds the text named "ScoreText" again
 * and resets the stats unless the StageManager it finds is resuming a stage sequence. The HUD
 * shows the score divided by ten.
 */
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

public class ScoreManager : MonoBehaviour
{
    public static ScoreManager Instance;

    public int score;
    public TMP_Text scoreText;

    private int totalKnockouts;
    private float maxSpeedKmh;

    public int TotalKnockouts => totalKnockouts;
    public float MaxSpeedKmh => maxSpeedKmh;
    public int DisplayScore => GetHudDisplayScore();

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Only the surviving instance subscribes, and it unsubscribes in OnDestroy.
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        RebindScoreText();
    }

    void Start()
    {
        UpdateScoreUI();
    }

    public void AddScore(int amount)
    {
        score += amount;
        UpdateScoreUI();
    }

    public void RegisterKnockout()
    {
        totalKnockouts++;
    }

    public void RegisterSpeedKmh(float speedKmh)
    {
        if (speedKmh > maxSpeedKmh)
            maxSpeedKmh = speedKmh;
    }

    public void ResetRunStats()
    {
        score = 0;
        totalKnockouts = 0;
        maxSpeedKmh = 0f;
        UpdateScoreUI();
    }

    void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        RebindScoreText();

        StageManager stageManager = FindObjectOfType<StageManager>(true);
        // Stats are kept when the stage is resuming; with no StageManager the text is only
        // refreshed.
        if (stageManager != null && !stageManager.IsResumingStageSequence)
        {
            ResetRunStats();
            return;
        }

        UpdateScoreUI();
    }

    void RebindScoreText()
    {
        // Inactive objects are included, and the first text with the name wins.
        TMP_Text[] texts = FindObjectsOfType<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] != null && texts[i].name == "ScoreText")
            {
                scoreText = texts[i];
                return;
            }
        }
    }

    void OnDestroy()
    {
        if (Instance == this)
            SceneManager.sceneLoaded -= HandleSceneLoaded;
    }

    void UpdateScoreUI()
    {
        if (scoreText != null)
        {
            scoreText.text = "SCORE :\n" + DisplayScore;
        }
    }

    int GetHudDisplayScore()
    {
        // Integer division: 1234 shows 123, and a negative score such as -15 gives -1, clamped to
        // 0.
        return Mathf.Max(0, score / 10);
    }
}
