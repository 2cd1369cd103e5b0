using UnityEngine;

/// <summary>
/// Counts knockouts made within a time window of each other and multiplies their score.
/// </summary>
public class ComboManager : MonoBehaviour
{
    public static ComboManager Instance;

    [Header("Combo Window")]
    [SerializeField] float comboWindowSeconds = 2f;

    [Header("Score Multiplier")]
    [SerializeField] int knockoutsPerMultiplierStep = 3;
    [SerializeField] int maxScoreMultiplier = 4;

    int comboCount;
    float comboTimer;

    public int ComboCount => comboCount;
    public bool IsComboVisible => comboCount >= 2 && comboTimer > 0f;
    public float ComboRemain01 => comboWindowSeconds > 0f ? Mathf.Clamp01(comboTimer / comboWindowSeconds) : 0f;
    /// <summary>
    /// Steps up every knockoutsPerMultiplierStep knockouts of the combo: with 3, knockouts 1 to 2
    /// score x1 and 3 to 5 score x2, up to maxScoreMultiplier.
    /// </summary>
    public int CurrentScoreMultiplier => Mathf.Min(maxScoreMultiplier, 1 + comboCount / Mathf.Max(1, knockoutsPerMultiplierStep));

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    void Update()
    {
        if (comboTimer <= 0f)
            return;

        comboTimer -= Time.deltaTime;
        if (comboTimer <= 0f)
            BreakCombo();
    }

    /// <summary>
    /// Adds one to the combo, restarts the window and returns the score with the new multiplier.
    /// </summary>
    public int RegisterKnockout(int baseScore)
    {
        comboCount++;
        comboTimer = comboWindowSeconds;
        return baseScore * CurrentScoreMultiplier;
    }

    public void BreakCombo()
    {
        comboCount = 0;
        comboTimer = 0f;
    }
}
