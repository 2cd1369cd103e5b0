/*
 * Animates a UI image as a pulsing, bobbing prompt by driving its scale, vertical position and
 * alpha each frame from sine waves of unscaled time, so it keeps moving while the time scale is
 * zero. The rest pose is captured on enable and restored on enable and disable, so the motion
 * stays relative to that pose.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform), typeof(Image))]
public class RetryPromptAnimator : MonoBehaviour
{
    [Header("Scale Pulse")]
    public float scaleAmplitude = 0.06f;
    public float scaleSpeed = 3.2f;

    [Header("Float")]
    public float floatAmplitude = 10f;
    public float floatSpeed = 2f;

    [Header("Fade")]
    [Range(0f, 1f)] public float minAlpha = 0.8f;
    [Range(0f, 1f)] public float maxAlpha = 1f;

    RectTransform rectTransform;
    Image image;
    Vector2 baseAnchoredPosition;
    Vector3 baseScale;
    Color baseColor;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        image = GetComponent<Image>();
        CacheBaseState();
    }

    void OnEnable()
    {
        // Captured on every enable, so layout changes made while disabled become the new base.
        CacheBaseState();
        ApplyBaseState();
    }

    void OnDisable()
    {
        ApplyBaseState();
    }

    void Update()
    {
        // pulseT runs from 0 to 1; with the defaults the scale goes from 1 to 1.06 and the alpha
        // from 0.8 to 1 in the same phase.
        float pulseT = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * scaleSpeed);
        // A vertical offset of ±floatAmplitude units at its own speed.
        float floatOffset = Mathf.Sin(Time.unscaledTime * floatSpeed) * floatAmplitude;

        rectTransform.localScale = baseScale * Mathf.Lerp(1f, 1f + scaleAmplitude, pulseT);
        rectTransform.anchoredPosition = baseAnchoredPosition + new Vector2(0f, floatOffset);

        Color c = baseColor;
        c.a = Mathf.Lerp(minAlpha, maxAlpha, pulseT);
        image.color = c;
    }

    void CacheBaseState()
    {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();

        if (image == null)
            image = GetComponent<Image>();

        baseAnchoredPosition = rectTransform.anchoredPosition;
        baseScale = rectTransform.localScale;
        baseColor = image.color;
    }

    void ApplyBaseState()
    {
        if (rectTransform != null)
        {
            rectTransform.anchoredPosition = baseAnchoredPosition;
            rectTransform.localScale = baseScale;
        }

        if (image != null)
        {
            image.color = baseColor;
        }
    }
}
