/*
 * Shows the distance left to the goal on the main text, a smoothed speed line in a child detail
 * text, and a combo line in a sibling text, rebuilding all three each frame from StageManager, the
 * player and ComboManager. Update builds rich-text strings and hands them to the Set methods,
 * which touch TextMeshPro only when a string differs from the one cached last. The detail text is
 * found or created under the main text, and the combo text beside it under the same parent; combo
 * objects are destroyed whenever no combo shows, the goal is reached, or the game waits for a
 * retry. The main text blinks while the player is slowed by a crowd and turns to the warning
 * colour under 10 m left.
 */
using UnityEngine;
using TMPro;

public class DistanceUI : MonoBehaviour
{
    public StageManager stageManager;
    public TextMeshProUGUI distanceText;

    public Color normalColor = Color.white;
    public Color warningColor = Color.red;
    public float blinkSpeed = 6f;
    private const string DetailTextObjectName = "DistanceDetailText";
    private const string ComboTextObjectName = "DistanceComboText";

    /// <summary>
    /// A figure space is as wide as a digit, so padding with it keeps numbers the same width as
    /// they shrink.
    /// </summary>
    private const char FigureSpace = '\u2007';
    /// <summary>
    /// The speed shown, which jumps up at once and eases down toward the real speed.
    /// </summary>
    private float displayedSpeedKmh;
    private TextMeshProUGUI detailText;
    private TextMeshProUGUI comboText;
    /// <summary>
    /// The caches start empty, so a first empty string writes nothing.
    /// </summary>
    private string lastMainText = string.Empty;
    private string lastDetailText = string.Empty;
    private string lastComboText = string.Empty;

    public bool showSpeed = true;
    public int speedDecimals = 1;
    public float speedDisplaySmoothness = 12f;
    public float speedColorMaxKmh = 60f;
    public Color speedLowColor = Color.white;
    public Color speedHighColor = new Color(1f, 0.85f, 0.2f);

    public bool showCombo = true;
    public Color comboLowColor = new Color(1f, 0.85f, 0.25f);
    public Color comboHighColor = new Color(1f, 0.35f, 0.15f);

    public float detailTextYOffset = -120f;
    public float detailTextHeight = 86f;
    public float comboTextYOffset = -150f;
    public float comboTextHeight = 54f;

    void Awake()
    {
        ConfigurePrimaryText();
        EnsureDetailText();
    }

    void Update()
    {
        if (stageManager == null || distanceText == null)
            return;

        // Blanks the texts and removes combo objects, then returns before any detail text is
        // recreated.
        if (stageManager.GoalReached || stageManager.IsGameOverAwaitingRetry)
        {
            SetMainText(string.Empty);
            SetDetailText(string.Empty);
            DestroyAllComboTextObjects();
            return;
        }

        // Runs every frame, so the detail text is rebuilt if it was destroyed and restyled from
        // the main text.
        EnsureDetailText();

        float remaining = stageManager.GetRemainingDistance();
        // Rounds up and clamps at zero: 12.3 m left shows 13, and a negative remainder shows 0.
        int remainingInt = Mathf.Max(0, Mathf.CeilToInt(remaining));

        float speedNorm = 0f;
        if (stageManager != null)
        {
            // Scroll speed is scaled by the player's current-to-base speed ratio, which is left
            // out when the base speed is zero; scrollSpeed 5 with current 6 and base 4 gives 7.5,
            // shown as 27 km/h.
            speedNorm = stageManager.scrollSpeed;
            if (stageManager.player != null && stageManager.player.baseSpeed > 0f)
                speedNorm *= Mathf.Max(0f, stageManager.player.CurrentSpeed / stageManager.player.baseSpeed);
        }

        // ゲーム内スケール→表示用km/h（5.0 = 18.0km/h）
        float targetSpeedKmh = speedNorm * 3.6f;
        // Frame-rate independent easing: the factor 1 - exp(-k·dt) with k 12 and dt 1/60 is about
        // 0.18, closing 18% of the gap each frame.
        if (targetSpeedKmh >= displayedSpeedKmh)
        {
            displayedSpeedKmh = targetSpeedKmh;
        }
        else
        {
            float speedLerp = 1f - Mathf.Exp(-speedDisplaySmoothness * Time.deltaTime);
            displayedSpeedKmh = Mathf.Lerp(displayedSpeedKmh, targetSpeedKmh, speedLerp);
        }

        string speedDetailLine = string.Empty;

        if (showSpeed)
        {
            // Decimals are clamped to 0–2; width 5 fits "100.0", so 7.5 becomes two figure spaces
            // and "7.5", and width 3 fits whole numbers.
            int safeSpeedDecimals = Mathf.Clamp(speedDecimals, 0, 2);
            float quantizedSpeedKmh = QuantizeSpeed(displayedSpeedKmh, safeSpeedDecimals);
            // InverseLerp clamps, so speeds above speedColorMaxKmh keep the high colour.
            float speedColorT = Mathf.InverseLerp(0f, speedColorMaxKmh, displayedSpeedKmh);
            string speedColorHex = ColorUtility.ToHtmlStringRGB(Color.Lerp(speedLowColor, speedHighColor, speedColorT));
            string speedFormat = $"F{safeSpeedDecimals}";
            int speedWidth = safeSpeedDecimals > 0 ? 5 : 3;
            string speedString = quantizedSpeedKmh.ToString(speedFormat).PadLeft(speedWidth, FigureSpace);

            speedDetailLine = $"<color=#{speedColorHex}>時速 <mspace=0.68em>{speedString}</mspace> km</color>";
        }

        string comboLine = string.Empty;

        if (showCombo && ComboManager.Instance != null && ComboManager.Instance.IsComboVisible)
        {
            // As ComboRemain01 falls from 1 to 0, the colour moves from the low colour to the high
            // colour.
            float comboColorT = 1f - ComboManager.Instance.ComboRemain01;
            string comboColorHex = ColorUtility.ToHtmlStringRGB(Color.Lerp(comboLowColor, comboHighColor, comboColorT));
            // The multiplier line is added only when the multiplier is above 1.
            string comboScoreText = ComboManager.Instance.CurrentScoreMultiplier > 1
                ? $"\n<size=80%>SCORE x{ComboManager.Instance.CurrentScoreMultiplier}</size>"
                : string.Empty;

            comboLine = $"<color=#{comboColorHex}><size=118%>{ComboManager.Instance.ComboCount} COMBO!</size>{comboScoreText}</color>";
        }

        string distanceLabel = "GOALまで";
        // Padded to four digits, so values up to 9999 keep the same width.
        string distanceValue = remainingInt.ToString().PadLeft(4, FigureSpace);
        string distanceValueLine = $"<size=115%><mspace=0.7em>{distanceValue}</mspace> m</size>";

        SetMainText(distanceLabel + "\n" + distanceValueLine);
        SetDetailText(speedDetailLine);

        // Combo objects exist only while there is a combo line and are destroyed otherwise.
        if (!string.IsNullOrEmpty(comboLine))
        {
            EnsureComboText();
            SetComboText(comboLine);
        }
        else
        {
            DestroyAllComboTextObjects();
        }

        // Crowd slowdown takes priority over the near-goal warning; PingPong at blinkSpeed 6 goes
        // there and back every 1/3 second.
        if (stageManager != null && stageManager.player != null && stageManager.player.IsCrowdSlowed)
        {
            float t = Mathf.PingPong(Time.time * blinkSpeed, 1f);
            distanceText.color = Color.Lerp(normalColor, warningColor, t);
        }
        else if (remaining < 10f)
        {
            distanceText.color = warningColor;
        }
        else
        {
            distanceText.color = normalColor;
        }

        // The detail colours come from its rich-text tags, so the base stays white.
        if (detailText != null)
            detailText.color = Color.white;
    }

    void ConfigurePrimaryText()
    {
        if (distanceText == null)
            return;

        // No wrapping and overflow allowed, so the two-line string is never wrapped or cut off.
        distanceText.textWrappingMode = TextWrappingModes.NoWrap;
        distanceText.overflowMode = TextOverflowModes.Overflow;
    }

    void EnsureDetailText()
    {
        if (distanceText == null)
            return;

        if (detailText == null)
        {
            // An existing child with the name is reused before a new one is made, so repeated
            // calls don't create duplicates.
            Transform existing = distanceText.transform.Find(DetailTextObjectName);
            if (existing != null)
                detailText = existing.GetComponent<TextMeshProUGUI>();
        }

        if (detailText == null)
        {
            GameObject detailObject = new GameObject(DetailTextObjectName, typeof(RectTransform));
            detailObject.transform.SetParent(distanceText.transform, false);
            detailText = detailObject.AddComponent<TextMeshProUGUI>();
        }

        // Font settings are copied on every call, so changes to the main text carry over; the size
        // is 70% of the main text.
        detailText.font = distanceText.font;
        detailText.fontSharedMaterial = distanceText.fontSharedMaterial;
        detailText.fontSize = distanceText.fontSize * 0.7f;
        detailText.fontStyle = FontStyles.Bold;
        detailText.alignment = TextAlignmentOptions.TopLeft;
        detailText.raycastTarget = false;
        detailText.textWrappingMode = TextWrappingModes.NoWrap;
        detailText.overflowMode = TextOverflowModes.Overflow;

        RectTransform detailRect = detailText.rectTransform;
        // Anchored across the top edge of the main text with a top-left pivot, then moved down by
        // detailTextYOffset with a fixed height.
        detailRect.anchorMin = new Vector2(0f, 1f);
        detailRect.anchorMax = new Vector2(1f, 1f);
        detailRect.pivot = new Vector2(0f, 1f);
        detailRect.anchoredPosition = new Vector2(0f, detailTextYOffset);
        detailRect.sizeDelta = new Vector2(0f, detailTextHeight);
        detailText.transform.SetAsLastSibling();
    }

    void EnsureComboText()
    {
        if (distanceText == null)
            return;

        RectTransform mainRect = distanceText.rectTransform;
        Transform parent = mainRect.parent;

        // Never create combo text at root.
        if (parent == null)
            return;

        if (comboText == null)
        {
            // The parent is searched first, then the main text's children; a copy found under the
            // main text is moved to the parent below.
            Transform existingAtMainParent = parent.Find(ComboTextObjectName);
            if (existingAtMainParent != null)
            {
                comboText = existingAtMainParent.GetComponent<TextMeshProUGUI>();
            }
            else
            {
                Transform existingAsMainChild = distanceText.transform.Find(ComboTextObjectName);
                if (existingAsMainChild != null)
                    comboText = existingAsMainChild.GetComponent<TextMeshProUGUI>();
            }
        }

        if (comboText == null)
        {
            GameObject comboObject = new GameObject(ComboTextObjectName, typeof(RectTransform));
            comboObject.transform.SetParent(parent, false);
            comboText = comboObject.AddComponent<TextMeshProUGUI>();
        }

        // Reparenting keeps local values rather than world position.
        if (comboText.transform.parent != parent)
            comboText.transform.SetParent(parent, false);

        comboText.font = distanceText.font;
        comboText.fontSharedMaterial = distanceText.fontSharedMaterial;
        comboText.fontSize = distanceText.fontSize * 0.72f;
        comboText.fontStyle = FontStyles.Bold;
        comboText.alignment = TextAlignmentOptions.TopLeft;
        comboText.raycastTarget = false;
        comboText.textWrappingMode = TextWrappingModes.NoWrap;
        comboText.overflowMode = TextOverflowModes.Overflow;
        // Keeps the line last written, since SetComboText skips unchanged strings.
        comboText.text = lastComboText;

        RectTransform comboRect = comboText.rectTransform;
        // Copies the main text's anchors and width and sits comboTextYOffset below it: a main
        // position of (0, -40) puts the combo at (0, -190).
        comboRect.anchorMin = mainRect.anchorMin;
        comboRect.anchorMax = mainRect.anchorMax;
        comboRect.pivot = new Vector2(0f, 1f);
        comboRect.anchoredPosition = mainRect.anchoredPosition + new Vector2(0f, comboTextYOffset);
        comboRect.sizeDelta = new Vector2(mainRect.sizeDelta.x, comboTextHeight);
        // Drawn after its siblings so it appears on top.
        comboText.transform.SetAsLastSibling();
    }

    void SetMainText(string nextText)
    {
        if (distanceText == null)
            return;

        if (nextText == lastMainText)
            return;

        distanceText.text = nextText;
        // Rebuilds the text mesh right away rather than waiting for the canvas update.
        distanceText.ForceMeshUpdate();
        lastMainText = nextText;
    }

    void SetDetailText(string nextText)
    {
        if (detailText == null)
            return;

        // Visibility is set before the equality check, so an empty string hides the object even
        // when it is already cached.
        bool shouldShow = !string.IsNullOrEmpty(nextText);
        if (detailText.gameObject.activeSelf != shouldShow)
            detailText.gameObject.SetActive(shouldShow);

        if (nextText == lastDetailText)
            return;

        detailText.text = nextText;
        detailText.ForceMeshUpdate();
        lastDetailText = nextText;
    }

    void SetComboText(string nextText)
    {
        if (comboText == null)
            return;

        if (nextText == lastComboText)
            return;

        comboText.text = nextText;
        comboText.ForceMeshUpdate();
        lastComboText = nextText;
    }

    /// <summary>
    /// Removes every object named for the combo under both the parent and the main text, counting
    /// down by index.
    /// </summary>
    void DestroyAllComboTextObjects()
    {
        if (distanceText == null)
        {
            comboText = null;
            lastComboText = string.Empty;
            return;
        }

        Transform parent = distanceText.rectTransform.parent;
        if (parent != null)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (child != null && child.name == ComboTextObjectName)
                    Destroy(child.gameObject);
            }
        }

        // Also clean up combo text created under the main text.
        for (int i = distanceText.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = distanceText.transform.GetChild(i);
            if (child != null && child.name == ComboTextObjectName)
                Destroy(child.gameObject);
        }

        comboText = null;

        // Clearing the cache lets the next combo object get its first string rather than have it
        // skipped as unchanged.
        lastComboText = string.Empty;
    }

    float QuantizeSpeed(float value, int decimals)
    {
        // Rounds to the given decimals: 18.04 with one decimal becomes 180.4, then 180, then 18.0.
        float unit = Mathf.Pow(10f, decimals);
        if (unit <= 0f)
            return value;

        return Mathf.Round(value * unit) / unit;
    }
}
