/*
 * Runs one stage of a timed run from the start screen to the result. It picks the stage from a
 * sequence and pushes that stage's settings into the player, crowd spawner, goal and scrollers. It
 * then moves through a resume choice or tap-to-start prompt, a tutorial that starts on idle, a
 * realtime countdown, the timed run, and finally game over, goal or the all-clear result. Static
 * fields and two PlayerPrefs keys carry the stage index and a resume flag across scene reloads and
 * app restarts. Time.timeScale stays at 0 until the countdown ends, so every screen before the run
 * uses unscaled time. Missing UI pieces are built on a Canvas found in the scene and fitted to the
 * main camera's viewport.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class StageManager : MonoBehaviour
{
    [Header("Refs")]
    public StageData stageData;
    public PlayerController player;
    public TextMeshProUGUI countdownText;

    [Header("Countdown")]
    public float intervalSeconds = 1.0f;

    [Header("Start Flow")]
    public float introAutoDelaySeconds = 5f;
    public Vector2 tapToStartAnchoredPosition = new Vector2(0f, -36f);
    public Vector2 tapToStartSize = new Vector2(460f, 160f);
    [TextArea(1, 2)]
    public string tapToStartHintMessage = "少し待つと　チュートリアル";
    public Vector2 tapToStartHintAnchoredPosition = new Vector2(0f, -152f);
    public Vector2 tapToStartHintSize = new Vector2(340f, 72f);
    public float tapToStartHintFontSize = 24f;
    public Color tapToStartHintColor = new Color(1f, 1f, 1f, 0.9f);
    [Header("Start Hint Animation")]
    public bool animateTapToStartHint = true;
    public float tapToStartHintScaleAmplitude = 0.025f;
    public float tapToStartHintScaleSpeed = 2.1f;
    public float tapToStartHintFloatAmplitude = 6f;
    public float tapToStartHintFloatSpeed = 1.4f;
    [Range(0f, 1f)]
    public float tapToStartHintMinAlpha = 0.42f;
    [Range(0f, 1f)]
    public float tapToStartHintMaxAlpha = 0.82f;
    public Vector2 introBackdropAnchoredPosition = new Vector2(0f, -10f);
    public Vector2 introBackdropSize = new Vector2(860f, 360f);
    public Color introBackdropColor = new Color(0f, 0f, 0f, 0.72f);
    public Vector2 introPageImageAnchoredPosition = new Vector2(0f, -40f);
    public Vector2 introPageImageSize = new Vector2(620f, 220f);
    public Vector2 introTextAnchoredPosition = new Vector2(0f, 92f);
    public Vector2 introTextSize = new Vector2(760f, 180f);
    public float introTextFontSize = 42f;
    /// <summary>
    /// Reveal speed of the tutorial typewriter. It is floored at 1 when used, so a 56-character
    /// page at 28 chars/s takes about two seconds.
    /// </summary>
    public float introTypewriterCharsPerSecond = 28f;
    /// <summary>
    /// Wait after a page is fully shown before the next page appears. The last page uses
    /// introReturnToStartDelaySeconds instead, and both are floored at 0.05 s.
    /// </summary>
    public float introPageHoldSeconds = 1.1f;
    public float introReturnToStartDelaySeconds = 0.9f;
    public Image introBackdropImage;
    public Image introPageImage;
    public TextMeshProUGUI introText;
    public TMP_FontAsset introFontAsset;
    [TextArea(2, 4)]
    public string[] introFallbackMessages =
    {
        "まずは よけよう！\n上下にスワイプで レーン移動",
        "道が塞がれたら パンチ！\nタップで群衆を ふっとばそう",
        "大きい群衆は しぶとい！\n2回タップで KO！",
        "スピードを保って 駅へ！\n通勤ラッシュを 走り抜けよう"
    };
    /// <summary>
    /// Supplies the sprite for each tutorial page. The page count is the larger of this array's
    /// length and the fallback message count.
    /// </summary>
    public IntroPageData[] introPages;
    public AudioSource audioSource;
    public AudioClip countSE;
    public AudioClip startSE;
    public Sprite tapToStartSprite;
    public Image tapToStartImage;
    public Sprite tapToStartHintSprite;
    public Image tapToStartHintImage;
    public TextMeshProUGUI tapToStartHintText;

    [Header("Timer")]
    public float timeLimit = 60f;
    public TextMeshProUGUI timerText;

    [Header("Goal Settings")]
    public float goalDistance = 500f; // ゴールまでの距離
    public float scrollSpeed = 5f;     // 背景速度
    /// <summary>
    /// When false, TryAdvanceToNextStage returns at once. A goal that still has a next stage then
    /// neither loads it nor shows the final result.
    /// </summary>
    public bool autoAdvanceStages = true;
    public float nextStageLoadDelay = 1.5f;

    [Header("Stage Sequence")]
    public StageData[] stageSequence;

    [Header("Test Start")]
    public bool useTestStartStage;
    [Min(1)]
    public int testStartStageNumber = 1;

    [Header("Resume")]
    public bool useSavedStageProgress = true;
    public Vector2 continueButtonAnchoredPosition = new Vector2(0f, -8f);
    public Vector2 newGameButtonAnchoredPosition = new Vector2(0f, -128f);
    public Vector2 resumeButtonSize = new Vector2(360f, 88f);
    public Color resumeButtonColor = new Color(0.08f, 0.12f, 0.2f, 0.92f);
    public Color resumeButtonTextColor = Color.white;
    public float resumeButtonFontSize = 36f;
    public string continueButtonLabel = "つづきから";
    public string newGameButtonLabel = "はじめから";
    [Header("Resume Choice UI")]
    public Button continueButton;
    public Button newGameButton;
    public Sprite continueButtonSprite;
    public Sprite newGameButtonSprite;
    public Vector2 stageTextAnchoredPosition = new Vector2(0f, -90f);
    public Vector2 stageTextSize = new Vector2(280f, 40f);
    public float stageTextFontSize = 24f;
    public Color stageTextColor = Color.white;
    [Header("Stage UI")]
    public TextMeshProUGUI stageText;
    [Header("HUD Readability")]
    public bool useHudBackdrop = true;
    public Image hudBackdropImage;
    public Color hudBackdropColor = new Color(0.03f, 0.06f, 0.1f, 0.42f);
    public Sprite hudBackdropSprite;
    public float hudBackdropHeight = 228f;
    public float hudBackdropTopInset = 10f;
    public float hudBackdropHorizontalInset = 16f;
    /// <summary>
    /// Upper bound on the HUD width. The lower bound of 320 is applied in GetHudLayoutWidth and
    /// TryGetHudLayout.
    /// </summary>
    public float hudMaxWidth = 980f;
    public float hudInnerPadding = 18f;
    [Header("Retry UI")]
    public Sprite retryPromptSprite;
    public Image retryPromptImage;
    public Vector2 retryPromptAnchoredPosition = new Vector2(0f, -70f);
    public Vector2 retryPromptSize = new Vector2(420f, 180f);
    [Header("Game Over UI")]
    public Sprite gameOverSprite;
    public Image gameOverImage;
    public Vector2 gameOverAnchoredPosition = new Vector2(0f, 40f);
    public Vector2 gameOverSize = new Vector2(520f, 220f);
    [Header("Final Result UI")]
    public Image finalResultBackdropImage;
    public Color finalResultBackdropColor = new Color(0f, 0f, 0f, 0.78f);
    public TextMeshProUGUI finalResultText;
    public Color finalResultTextColor = Color.white;
    public Vector2 finalResultTextAnchoredPosition = Vector2.zero;
    public Vector2 finalResultTextSize = new Vector2(760f, 420f);
    public float finalResultFontSize = 38f;
    /// <summary>
    /// Subtracted from both sides of the gameplay area before the final result text box is sized.
    /// </summary>
    public Vector2 finalResultPadding = new Vector2(72f, 56f);
    public float finalResultFontSizeMin = 24f;
    public float finalResultFontSizeMax = 42f;
    public TMP_FontAsset finalResultFontAsset;
    [Header("Android")]
    public bool androidBackButtonQuitsApp = true;

    /// <summary>
    /// Zero-based position in stageSequence. Being static, it survives scene reloads within a
    /// session. This is how the next stage is chosen even when PlayerPrefs saving is off.
    /// </summary>
    private static int persistedStageIndex;
    /// <summary>
    /// Also static. When set, ResolveCurrentStage keeps persistedStageIndex instead of going back
    /// to the configured start stage.
    /// </summary>
    private static bool resumeStageSequence;
    /// <summary>
    /// PlayerPrefs keys. The first holds the saved stage index. The second holds a 1/0 flag that
    /// makes the next launch offer the continue/new game buttons.
    /// </summary>
    private const string SavedStageIndexKey = "StageManager.SavedStageIndex";
    private const string ResumeChoicePendingKey = "StageManager.ResumeChoicePending";

    private float remainingTime;
    private float currentDistance;
    private bool goalReached;
    private bool started;
    /// <summary>
    /// Set by OnGameOver. While set, any tap or Space/Enter press in Update calls
    /// RetryCurrentStage.
    /// </summary>
    private bool gameOverAwaitingRetry;
    /// <summary>
    /// Guards against loading a scene twice. Retry, stage advance and the goal callback all check
    /// it before starting a load.
    /// </summary>
    private bool stageAdvanceRequested;
    private bool finalResultAwaitingInput;
    /// <summary>
    /// Stops OnGoalSequenceComplete from starting the final result coroutine a second time.
    /// </summary>
    private bool finalResultSequenceStarted;
    /// <summary>
    /// True while any screen before the run is up (resume buttons, tap-to-start or tutorial).
    /// Update then skips the run logic.
    /// </summary>
    private bool waitingForStartInput;
    private bool resumeChoiceActive;
    private bool introActive;
    private bool introTextFullyRevealed;
    /// <summary>
    /// Idle seconds counted on the tap-to-start screen. Reset whenever the start state is entered
    /// again.
    /// </summary>
    private float startIdleTimer;
    private int currentIntroPageIndex;
    /// <summary>
    /// Screen size at the last HUD layout. Update redoes the HUD and result layout when the screen
    /// differs, such as after rotation.
    /// </summary>
    private int lastHudScreenWidth;
    private int lastHudScreenHeight;
    /// <summary>
    /// Generated once and reused on every HUD layout pass.
    /// </summary>
    private Sprite runtimeHudBackdropSprite;
    private Texture2D runtimeHudBackdropTexture;
    /// <summary>
    /// Handles kept so a new page or hiding the tutorial can stop the running reveal and the
    /// pending page advance.
    /// </summary>
    private Coroutine introTypewriterCoroutine;
    private Coroutine introAutoProgressCoroutine;
    /// <summary>
    /// Static flag for other scripts. It is true only from the end of the countdown until game
    /// over, goal or destroy.
    /// </summary>
    public static bool IsRunning { get; private set; }
    public StageData CurrentStageData => stageData;
    /// <summary>
    /// Returns 0 without a sequence even if the static index holds another value.
    /// </summary>
    public int CurrentStageIndex
    {
        get
        {
            if (!HasStageSequence)
            {
                return 0;
            }

            return persistedStageIndex;
        }
    }
    /// <summary>
    /// Example: with three stages, index 1 gives 2 &lt; 3 (true), and index 2 gives 3 &lt; 3
    /// (false).
    /// </summary>
    public bool HasNextStage => HasStageSequence && persistedStageIndex + 1 < stageSequence.Length;
    public bool IsResumingStageSequence => resumeStageSequence;
    public bool GoalReached => goalReached;
    public bool IsGameOverAwaitingRetry => gameOverAwaitingRetry;
    private bool HasStageSequence => stageSequence != null && stageSequence.Length > 0;

    /// <summary>
    /// Chooses the stage and applies it before any Start runs, then writes the chosen index back to
    /// PlayerPrefs.
    /// </summary>
    void Awake()
    {
        ResolveCurrentStage();
        ApplyStageDataToSelf();
        ApplyStageDataToScene();
        SaveStageProgress();
    }

    /// <summary>
    /// Applies the stage again, now that every object's Awake has run. It builds and hides all
    /// generated UI, freezes time, resets the run values and shows the first start screen.
    /// </summary>
    void Start()
    {
        ApplyStageDataToSelf();
        ApplyStageDataToScene();
        EnsureStageLabel();
        UpdateStageLabel();
        ApplyHudReadability();
        CacheHudScreenSize();
        EnsureGameOverImage();
        HideGameOverPrompt();
        EnsureRetryPromptImage();
        HideRetryPrompt();
        EnsureTapToStartImage();
        EnsureTapToStartHintVisual();
        HideTapToStartPrompt();
        EnsureResumeChoiceUI();
        HideResumeChoicePrompt();
        EnsureIntroUI();
        HideIntroPrompt();
        EnsureFinalResultUI();
        HideFinalResultPrompt();

        // The player stays locked until CountdownCoroutine unlocks it.
        if (player != null)
        {
            player.SetCanMove(false);
        }

        // Freezes scaled time during the start screens. Coroutines here therefore wait with
        // WaitForSecondsRealtime, and timers use unscaledDeltaTime.
        Time.timeScale = 0f;
        IsRunning = false;
        started = false;
        goalReached = false;
        gameOverAwaitingRetry = false;
        currentDistance = 0f;
        remainingTime = timeLimit;
        waitingForStartInput = false;
        introActive = false;
        startIdleTimer = 0f;
        currentIntroPageIndex = 0;

        if (timerText != null)
        {
            // Ceiling, so 59.2 seconds shows as 60 and the display only reads 0 once time is
            // really gone.
            timerText.text = Mathf.CeilToInt(remainingTime).ToString();
            timerText.color = Color.white;
        }

        EnterStartWaitState();
    }

    /// <summary>
    /// Picks the stage index. A valid saved index wins. Otherwise the static index from a previous
    /// load in this session is kept if resumeStageSequence is set. Otherwise the configured start
    /// stage is used. Example: with nothing saved and a fresh session, resumeStageSequence is
    /// false, so the test or first stage is chosen.
    /// </summary>
    private void ResolveCurrentStage()
    {
        if (!HasStageSequence)
        {
            persistedStageIndex = 0;
            resumeStageSequence = false;
            return;
        }

        if (TryGetSavedStageIndex(out int savedStageIndex))
        {
            persistedStageIndex = savedStageIndex;
            resumeStageSequence = true;
        }

        // The range check also covers a static index left over from a longer sequence in another
        // scene.
        if (!resumeStageSequence || persistedStageIndex < 0 || persistedStageIndex >= stageSequence.Length)
        {
            persistedStageIndex = GetConfiguredStartStageIndex();
        }

        // A null entry leaves the inspector stageData in place, while the index still points at
        // that slot.
        if (stageSequence[persistedStageIndex] != null)
        {
            stageData = stageSequence[persistedStageIndex];
        }
    }

    /// <summary>
    /// Copies the stage's timer, distance and speed into this component. Start must run it before
    /// remainingTime is set from timeLimit.
    /// </summary>
    private void ApplyStageDataToSelf()
    {
        if (stageData == null)
        {
            return;
        }

        timeLimit = stageData.timeLimit;
        goalDistance = stageData.goalDistance;
        scrollSpeed = stageData.scrollSpeed;
    }

    /// <summary>
    /// Builds a centred label at the top of the canvas only when none is assigned.
    /// ApplyHudReadability later moves it into the HUD.
    /// </summary>
    private void EnsureStageLabel()
    {
        if (stageText != null)
        {
            return;
        }

        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return;
        }

        GameObject stageObject = new GameObject(
            "StageText",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI));
        stageObject.transform.SetParent(canvas.transform, false);

        RectTransform rect = stageObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = stageTextAnchoredPosition;
        rect.sizeDelta = stageTextSize;

        stageText = stageObject.GetComponent<TextMeshProUGUI>();
        stageText.alignment = TextAlignmentOptions.Center;
        stageText.fontSize = stageTextFontSize;
        stageText.color = stageTextColor;
        stageText.raycastTarget = false;

        // Borrows the font and material from the countdown text, or else the timer text, so the
        // new label matches the existing UI.
        TextMeshProUGUI fontSource = countdownText != null ? countdownText : timerText;
        if (fontSource != null)
        {
            stageText.font = fontSource.font;
            stageText.fontSharedMaterial = fontSource.fontSharedMaterial;
        }
    }

    /// <summary>
    /// Uses the stage's display name when it has one. Otherwise it shows a 1-based number: index 2
    /// shows "STAGE 3".
    /// </summary>
    private void UpdateStageLabel()
    {
        if (stageText == null)
        {
            return;
        }

        string stageLabel = stageData != null && !string.IsNullOrWhiteSpace(stageData.stageDisplayName)
            ? stageData.stageDisplayName
            : $"STAGE {CurrentStageIndex + 1}";

        stageText.text = stageLabel;
    }

    /// <summary>
    /// Lays out the HUD inside the camera viewport. The distance goes top-left, the score
    /// top-right, and the timer and stage label in the centre, all measured from the same top
    /// offset. It is rerun by Update whenever the screen size changes.
    /// </summary>
    private void ApplyHudReadability()
    {
        // Without a usable canvas, it falls back to a screen-width estimate centred on the canvas
        // with no viewport inset.
        if (!TryGetHudLayout(out float hudWidth, out float hudCenterX, out float hudTopOffset))
        {
            hudWidth = GetHudLayoutWidth();
            hudCenterX = 0f;
            hudTopOffset = hudBackdropTopInset;
        }

        if (useHudBackdrop)
        {
            EnsureHudBackdrop(hudWidth, hudCenterX, hudTopOffset);
        }

        if (stageText != null)
        {
            RectTransform stageRect = stageText.rectTransform;
            stageRect.anchorMin = new Vector2(0.5f, 1f);
            stageRect.anchorMax = new Vector2(0.5f, 1f);
            stageRect.pivot = new Vector2(0.5f, 0.5f);
            // Shifts the label down by the viewport's top inset only. Example: with an inset of
            // 108 and y = -90, the label sits at -198.
            stageRect.anchoredPosition = new Vector2(
                hudCenterX + stageTextAnchoredPosition.x,
                stageTextAnchoredPosition.y - (hudTopOffset - hudBackdropTopInset));
            stageRect.sizeDelta = stageTextSize;
            stageText.alignment = TextAlignmentOptions.Center;
            stageText.fontSize = stageTextFontSize;
            stageText.color = stageTextColor;
        }

        DistanceUI distanceUi = FindObjectOfType<DistanceUI>(true);
        if (distanceUi != null && distanceUi.distanceText != null)
        {
            RectTransform distanceRect = distanceUi.distanceText.rectTransform;
            distanceRect.anchorMin = new Vector2(0.5f, 1f);
            distanceRect.anchorMax = new Vector2(0.5f, 1f);
            distanceRect.pivot = new Vector2(0f, 1f);
            // Pins the distance label's left edge inside the backdrop. Example: centre 0, width
            // 928 and padding 18 give x = -446.
            distanceRect.anchoredPosition = new Vector2(
                hudCenterX - hudWidth * 0.5f + hudInnerPadding,
                -(hudTopOffset + 4f));
            distanceRect.sizeDelta = new Vector2(320f, 130f);
            distanceUi.distanceText.alignment = TextAlignmentOptions.TopLeft;
        }

        // Prefers the singleton's label and only searches the scene when there is no instance or
        // it has no label.
        TMP_Text scoreLabel = ScoreManager.Instance != null ? ScoreManager.Instance.scoreText : null;
        if (scoreLabel == null)
        {
            ScoreManager manager = FindObjectOfType<ScoreManager>(true);
            if (manager != null)
            {
                scoreLabel = manager.scoreText;
            }
        }

        // Only a UI text component is moved. A world-space TMP_Text is left as it is.
        if (scoreLabel is TextMeshProUGUI scoreText)
        {
            RectTransform scoreRect = scoreText.rectTransform;
            scoreRect.anchorMin = new Vector2(0.5f, 1f);
            scoreRect.anchorMax = new Vector2(0.5f, 1f);
            scoreRect.pivot = new Vector2(1f, 1f);
            scoreRect.anchoredPosition = new Vector2(
                hudCenterX + hudWidth * 0.5f - hudInnerPadding,
                -(hudTopOffset + 4f));
            scoreRect.sizeDelta = new Vector2(240f, 96f);
            scoreText.alignment = TextAlignmentOptions.TopRight;
            scoreText.textWrappingMode = TextWrappingModes.NoWrap;
            scoreText.overflowMode = TextOverflowModes.Overflow;
        }

        if (timerText != null)
        {
            RectTransform timerRect = timerText.rectTransform;
            timerRect.anchorMin = new Vector2(0.5f, 1f);
            timerRect.anchorMax = new Vector2(0.5f, 1f);
            timerRect.pivot = new Vector2(0.5f, 0.5f);
            // The timer sits 20 units below the top offset, centred over the viewport.
            timerRect.anchoredPosition = new Vector2(hudCenterX, -(hudTopOffset + 20f));
            timerRect.sizeDelta = new Vector2(220f, 76f);
            timerText.alignment = TextAlignmentOptions.Center;
        }
    }

    /// <summary>
    /// Hands the stage asset to the player, the first crowd spawner and goal found, and every
    /// midground scroller, including inactive ones.
    /// </summary>
    private void ApplyStageDataToScene()
    {
        if (stageData == null)
        {
            return;
        }

        if (player != null)
        {
            player.ApplyStageData(stageData);
        }

        CrowdSpawnerCC spawner = FindObjectOfType<CrowdSpawnerCC>(true);
        if (spawner != null)
        {
            spawner.ApplyStageData(stageData);
        }

        GoalStationStopper goal = FindObjectOfType<GoalStationStopper>(true);
        if (goal != null)
        {
            goal.ApplyStageData(stageData);
        }

        MidgroundScroller[] scrollers = FindObjectsOfType<MidgroundScroller>(true);
        foreach (MidgroundScroller scroller in scrollers)
        {
            if (scroller != null)
            {
                scroller.ApplyStageData(stageData);
            }
        }
    }

    /// <summary>
    /// Shows the continue/new game buttons when a resume is pending for a stage past the first.
    /// Otherwise it shows tap-to-start. In both cases the idle timer and the tutorial page are
    /// reset.
    /// </summary>
    private void EnterStartWaitState()
    {
        waitingForStartInput = true;
        resumeChoiceActive = HasSavedProgressForResumeChoice();
        introActive = false;
        startIdleTimer = 0f;
        currentIntroPageIndex = 0;
        HideIntroPrompt();
        if (resumeChoiceActive)
        {
            ShowResumeChoicePrompt();
            return;
        }

        HideResumeChoicePrompt();
        ShowTapToStartPrompt();
    }

    /// <summary>
    /// Leaves the start state, hides every start prompt and starts the countdown. Time stays frozen
    /// until the countdown finishes.
    /// </summary>
    private void BeginCountdownSequence()
    {
        waitingForStartInput = false;
        resumeChoiceActive = false;
        introActive = false;
        startIdleTimer = 0f;
        currentIntroPageIndex = 0;
        HideResumeChoicePrompt();
        HideTapToStartPrompt();
        HideIntroPrompt();
        StartCoroutine(CountdownCoroutine());
    }

    /// <summary>
    /// waitingForStartInput stays true, so a tap during the tutorial goes to Update's start branch.
    /// There it closes the tutorial instead of starting the game.
    /// </summary>
    private void StartIntroSequence()
    {
        waitingForStartInput = true;
        resumeChoiceActive = false;
        introActive = true;
        introTextFullyRevealed = false;
        currentIntroPageIndex = 0;
        HideResumeChoicePrompt();
        HideTapToStartPrompt();
        ShowIntroPage(currentIntroPageIndex);
    }

    private void ExitIntroSequenceToStart()
    {
        EnterStartWaitState();
    }

    /// <summary>
    /// Example: with two IntroPageData entries and four fallback messages, there are four pages.
    /// </summary>
    private int GetIntroPageCount()
    {
        int prefabPageCount = introPages != null ? introPages.Length : 0;
        int fallbackPageCount = introFallbackMessages != null ? introFallbackMessages.Length : 0;
        return Mathf.Max(prefabPageCount, fallbackPageCount);
    }

    /// <summary>
    /// Lookup order: the non-blank fallback message at the index, then the page data message if it
    /// is non-blank and passes LooksLikeMojibake, otherwise an empty string.
    /// </summary>
    private string GetIntroPageMessage(int pageIndex)
    {
        if (introFallbackMessages != null &&
            pageIndex >= 0 &&
            pageIndex < introFallbackMessages.Length)
        {
            string fallback = introFallbackMessages[pageIndex];
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }
        }

        if (introPages != null && pageIndex >= 0 && pageIndex < introPages.Length)
        {
            string prefabMessage = introPages[pageIndex].message;
            if (!string.IsNullOrWhiteSpace(prefabMessage) && !LooksLikeMojibake(prefabMessage))
            {
                return prefabMessage;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Prefixes a smaller page counter. Page index 0 of 4 gives "1/4", a newline, then the message.
    /// A blank message gives an empty string.
    /// </summary>
    private string BuildIntroDisplayText(int pageIndex, string pageMessage)
    {
        if (string.IsNullOrWhiteSpace(pageMessage))
        {
            return string.Empty;
        }

        int totalPages = Mathf.Max(1, GetIntroPageCount());
        int currentPage = Mathf.Clamp(pageIndex + 1, 1, totalPages);
        return $"<size=65%>{currentPage}/{totalPages}</size>" + "\n" + pageMessage;
    }

    /// <summary>
    /// Returns true when the text contains any entry of the marker list. Null or empty text returns
    /// false.
    /// </summary>
    private bool LooksLikeMojibake(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        string[] markers =
        {
            "繧", "縺", "荳", "螟", "蝗", "譁", "逕", "蜷", "髢", "莠", "貂", "豕", "陦", "繝", "ｿ", "�"
        };

        for (int i = 0; i < markers.Length; i++)
        {
            if (text.Contains(markers[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stops any reveal or pending advance from the previous page, then shows the backdrop, this
    /// page's sprite (hidden when null) and its text. The text starts with no characters visible
    /// and is revealed by the typewriter.
    /// </summary>
    private void ShowIntroPage(int pageIndex)
    {
        EnsureIntroUI();
        StopIntroTypewriter();
        StopIntroAutoProgress();
        introTextFullyRevealed = false;

        if (introBackdropImage != null)
        {
            introBackdropImage.color = introBackdropColor;
            introBackdropImage.gameObject.SetActive(true);
        }

        Sprite pageSprite = null;
        string pageMessage = GetIntroPageMessage(pageIndex);

        if (introPages != null && pageIndex >= 0 && pageIndex < introPages.Length)
        {
            pageSprite = introPages[pageIndex].sprite;
        }

        if (introPageImage != null)
        {
            introPageImage.sprite = pageSprite;
            introPageImage.gameObject.SetActive(pageSprite != null);
        }

        if (introText != null)
        {
            string displayText = BuildIntroDisplayText(pageIndex, pageMessage);
            introText.text = displayText;
            introText.maxVisibleCharacters = 0;
            // A blank message hides the text object. The else branch below then moves on after the
            // hold time without typing.
            introText.gameObject.SetActive(!string.IsNullOrWhiteSpace(pageMessage));
            if (!string.IsNullOrWhiteSpace(displayText))
            {
                introTypewriterCoroutine = StartCoroutine(TypeIntroTextCoroutine());
            }
            else
            {
                introTextFullyRevealed = true;
                StartIntroAutoProgress(pageIndex);
            }
        }
    }

    /// <summary>
    /// Reveals characters at the set rate in unscaled time, so it runs while timeScale is 0. When
    /// done, it schedules the advance for the current page.
    /// </summary>
    private IEnumerator TypeIntroTextCoroutine()
    {
        if (introText == null)
        {
            yield break;
        }

        // Forces TextMeshPro to parse the new text now, so characterCount is current. Rich-text
        // tags such as the size tags are not counted.
        introText.ForceMeshUpdate();
        int totalVisibleCharacters = introText.textInfo.characterCount;
        if (totalVisibleCharacters <= 0)
        {
            introTextFullyRevealed = true;
            introTypewriterCoroutine = null;
            yield break;
        }

        float charsPerSecond = Mathf.Max(1f, introTypewriterCharsPerSecond);
        float visibleCharacters = 0f;

        while (visibleCharacters < totalVisibleCharacters)
        {
            // Example: at 28 chars/s and 60 fps, each frame adds about 0.47 characters, so a new
            // character appears roughly every other frame.
            visibleCharacters += charsPerSecond * Time.unscaledDeltaTime;
            introText.maxVisibleCharacters = Mathf.Clamp(Mathf.FloorToInt(visibleCharacters), 0, totalVisibleCharacters);
            yield return null;
        }

        introText.maxVisibleCharacters = totalVisibleCharacters;
        introTextFullyRevealed = true;
        introTypewriterCoroutine = null;
        StartIntroAutoProgress(currentIntroPageIndex);
    }

    private void RevealCurrentIntroTextImmediately()
    {
        StopIntroTypewriter();

        if (introText != null)
        {
            introText.ForceMeshUpdate();
            introText.maxVisibleCharacters = introText.textInfo.characterCount;
        }

        introTextFullyRevealed = true;
    }

    private void StopIntroTypewriter()
    {
        if (introTypewriterCoroutine != null)
        {
            StopCoroutine(introTypewriterCoroutine);
            introTypewriterCoroutine = null;
        }
    }

    /// <summary>
    /// Replaces any pending advance, so only one advance timer runs at a time.
    /// </summary>
    private void StartIntroAutoProgress(int pageIndex)
    {
        StopIntroAutoProgress();
        introAutoProgressCoroutine = StartCoroutine(AutoProgressIntroAfterReveal(pageIndex));
    }

    /// <summary>
    /// Waits in realtime, then either opens the next page or, after the last page, returns to the
    /// start screen. Example: with four pages, the last index is 3, so page 3 waits
    /// introReturnToStartDelaySeconds and then exits.
    /// </summary>
    private IEnumerator AutoProgressIntroAfterReveal(int pageIndex)
    {
        int lastPageIndex = Mathf.Max(0, GetIntroPageCount() - 1);
        float holdSeconds = pageIndex >= lastPageIndex
            ? introReturnToStartDelaySeconds
            : introPageHoldSeconds;

        yield return new WaitForSecondsRealtime(Mathf.Max(0.05f, holdSeconds));

        // Drops the advance if the tutorial was closed or the page changed during the wait.
        if (!introActive || currentIntroPageIndex != pageIndex)
        {
            introAutoProgressCoroutine = null;
            yield break;
        }

        introAutoProgressCoroutine = null;

        if (pageIndex >= lastPageIndex)
        {
            ExitIntroSequenceToStart();
            yield break;
        }

        currentIntroPageIndex++;
        ShowIntroPage(currentIntroPageIndex);
    }

    private void StopIntroAutoProgress()
    {
        if (introAutoProgressCoroutine != null)
        {
            StopCoroutine(introAutoProgressCoroutine);
            introAutoProgressCoroutine = null;
        }
    }

    /// <summary>
    /// Shows "3", "2", "1" with the count sound and "START!" with the start sound. Each step waits
    /// intervalSeconds in realtime. It then unfreezes time, marks the run as started, lets the
    /// player move and turns the spawner on.
    /// </summary>
    private IEnumerator CountdownCoroutine()
    {
        string[] countTexts = { "3", "2", "1", "START!" };

        for (int i = 0; i < countTexts.Length; i++)
        {
            if (countdownText != null)
            {
                countdownText.text = countTexts[i];
            }

            if (audioSource != null)
            {
                if (i < 3 && countSE != null)
                {
                    audioSource.PlayOneShot(countSE);
                }

                if (i == 3 && startSE != null)
                {
                    audioSource.PlayOneShot(startSE);
                }
            }

            yield return new WaitForSecondsRealtime(intervalSeconds);
        }

        if (countdownText != null)
        {
            countdownText.text = string.Empty;
        }

        HideGameOverPrompt();
        HideRetryPrompt();
        // From here on, scaled time moves, so Update's timer and distance start advancing.
        Time.timeScale = 1f;
        IsRunning = true;
        started = true;

        if (player != null)
        {
            player.SetCanMove(true);
            player.StartRun();
        }

        CrowdSpawnerCC spawner = FindObjectOfType<CrowdSpawnerCC>(true);
        if (spawner != null)
        {
            spawner.SetActive(true);
        }
    }

    /// <summary>
    /// Stops spawning and movement, clears the run flags, hides the start screens and shows the
    /// game-over and retry prompts. gameOverAwaitingRetry lets the next tap in Update retry.
    /// </summary>
    public void OnGameOver()
    {
        CrowdSpawnerCC spawner = FindObjectOfType<CrowdSpawnerCC>(true);
        if (spawner != null)
        {
            spawner.SetActive(false);
        }

        IsRunning = false;
        started = false;
        goalReached = false;
        gameOverAwaitingRetry = true;
        stageAdvanceRequested = false;

        if (player != null)
        {
            player.SetCanMove(false);
            player.ShowGameOverSprite();
        }

        if (countdownText != null)
        {
            countdownText.text = string.Empty;
        }

        HideTapToStartPrompt();
        HideResumeChoicePrompt();
        HideIntroPrompt();

        ShowGameOverPrompt();
        ShowRetryPrompt();
    }

    /// <summary>
    /// Runs once per game over. The guard flag is set before the reload so repeated taps cannot
    /// queue more reloads. When an AdManager exists, it receives the reload as a callback instead
    /// of the reload running directly.
    /// </summary>
    public void RetryCurrentStage()
    {
        if (!gameOverAwaitingRetry || stageAdvanceRequested)
        {
            return;
        }

        stageAdvanceRequested = true;
        gameOverAwaitingRetry = false;

        AdManager adManager = FindObjectOfType<AdManager>();
        if (adManager != null)
        {
            adManager.HandleRetryRequest(ReloadCurrentScene);
            return;
        }

        ReloadCurrentScene();
    }

    /// <summary>
    /// With no next stage, this wipes the saved and static progress instead of loading anything, so
    /// the next launch starts at the first stage.
    /// </summary>
    public void TryAdvanceToNextStage()
    {
        if (!autoAdvanceStages)
        {
            return;
        }

        if (!HasNextStage)
        {
            ResetStageSequenceProgress();
            return;
        }

        if (stageAdvanceRequested)
        {
            return;
        }

        StartCoroutine(AdvanceToNextStageCoroutine());
    }

    /// <summary>
    /// Called when the goal sequence ends. It advances when a later stage exists. Otherwise it
    /// shows the final result after the load delay.
    /// </summary>
    public void OnGoalSequenceComplete()
    {
        if (finalResultSequenceStarted || stageAdvanceRequested)
        {
            return;
        }

        if (HasNextStage)
        {
            TryAdvanceToNextStage();
            return;
        }

        StartCoroutine(ShowFinalResultAfterDelayCoroutine());
    }

    /// <summary>
    /// Waits in realtime, then moves to the next index, saves it and reloads the active scene.
    /// Awake in the reloaded scene reads the new index and loads the next stage into the same
    /// scene.
    /// </summary>
    private IEnumerator AdvanceToNextStageCoroutine()
    {
        stageAdvanceRequested = true;
        Time.timeScale = 1f;

        yield return new WaitForSecondsRealtime(nextStageLoadDelay);

        // The clamp keeps the index in the array even if this runs at the last stage: with three
        // stages, index 2 stays 2.
        persistedStageIndex = Mathf.Clamp(persistedStageIndex + 1, 0, stageSequence.Length - 1);
        resumeStageSequence = true;
        SaveStageProgress();
        // A reload within the session offers no resume choice; a later pause or quit marks it again.
        ClearResumeChoicePending();

        string sceneName = SceneManager.GetActiveScene().name;
        SceneManager.LoadScene(sceneName);
    }

    /// <summary>
    /// Marks the sequence as started before the wait, so a second goal callback during the delay is
    /// ignored.
    /// </summary>
    private IEnumerator ShowFinalResultAfterDelayCoroutine()
    {
        finalResultSequenceStarted = true;
        Time.timeScale = 1f;

        yield return new WaitForSecondsRealtime(nextStageLoadDelay);

        ShowFinalResultPrompt();
    }

    /// <summary>
    /// Sets the static index back to 0, clears the resume mark and deletes both PlayerPrefs keys,
    /// so the next scene load starts at the first stage.
    /// </summary>
    public void ResetStageSequenceProgress()
    {
        persistedStageIndex = 0;
        resumeStageSequence = false;
        stageAdvanceRequested = false;
        ClearSavedStageProgress();
    }

    /// <summary>
    /// 現在のステージシーンをリロードする
    /// </summary>
    private void ReloadCurrentScene()
    {
        // The static stage index is left unchanged here, so the reload replays the same stage.
        if (countdownText != null)
        {
            countdownText.text = string.Empty;
        }

        HideTapToStartPrompt();
        HideIntroPrompt();
        HideGameOverPrompt();
        HideRetryPrompt();
        HideFinalResultPrompt();

        // Clears the score singleton's run totals before the reload, because that object can
        // outlive the scene.
        if (ScoreManager.Instance != null)
        {
            ScoreManager.Instance.ResetRunStats();
        }

        Time.timeScale = 1f;
        SaveStageProgress();
        // As on a stage advance, the reloaded scene offers no resume choice.
        ClearResumeChoicePending();
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// Used after the final result. It wipes all progress, hides every prompt, unfreezes time and
    /// reloads the scene at the first stage.
    /// </summary>
    private void RestartFromFirstStage()
    {
        ResetStageSequenceProgress();

        if (countdownText != null)
        {
            countdownText.text = string.Empty;
        }

        HideTapToStartPrompt();
        HideResumeChoicePrompt();
        HideIntroPrompt();
        HideGameOverPrompt();
        HideRetryPrompt();
        HideFinalResultPrompt();

        Time.timeScale = 1f;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// Returns 0 unless a test start stage is set. A test stage number is turned from 1-based to an
    /// index and clamped into the sequence.
    /// </summary>
    private int GetConfiguredStartStageIndex()
    {
        if (!HasStageSequence)
        {
            return 0;
        }

        if (!useTestStartStage)
        {
            return 0;
        }

        return Mathf.Clamp(testStartStageNumber - 1, 0, stageSequence.Length - 1);
    }

    /// <summary>
    /// Unfreezes time if this object is destroyed before the countdown finished, so the next scene
    /// does not start at timeScale 0. It always clears IsRunning.
    /// </summary>
    private void OnDestroy()
    {
        if (!started && Time.timeScale == 0f)
        {
            Time.timeScale = 1f;
        }

        IsRunning = false;
    }

    /// <summary>
    /// Only the pause transition, not the resume, saves progress and marks the next launch to offer
    /// the resume choice.
    /// </summary>
    private void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            MarkResumeChoicePending();
            SaveStageProgress();
        }
    }

    /// <summary>
    /// Marking also happens on quit, so a later launch shows the continue/new game buttons when
    /// past the first stage.
    /// </summary>
    private void OnApplicationQuit()
    {
        MarkResumeChoicePending();
        SaveStageProgress();
    }

    /// <summary>
    /// Clearing IsRunning stops the timer and distance updates in Update. The spawner is switched
    /// off and the player is sent on its goal run.
    /// </summary>
    private void ReachGoal()
    {
        goalReached = true;
        IsRunning = false;

        CrowdSpawnerCC spawner = FindObjectOfType<CrowdSpawnerCC>(true);
        if (spawner != null)
        {
            spawner.SetActive(false);
        }

        if (player != null)
        {
            player.RunToGoal();
        }
    }

    /// <summary>
    /// Clamped at 0 so the value never goes negative after the goal.
    /// </summary>
    public float GetRemainingDistance()
    {
        return Mathf.Max(0f, goalDistance - currentDistance);
    }

    /// <summary>
    /// Each frame: redo the layout after a screen resize, handle the Android quit, then handle
    /// input for whichever screen is up (start, final result, game over). Only when the run is live
    /// does it update the timer, the distance and the goal check.
    /// </summary>
    void Update()
    {
        if (lastHudScreenWidth != Screen.width || lastHudScreenHeight != Screen.height)
        {
            ApplyHudReadability();
            ApplyFinalResultLayout();
            CacheHudScreenSize();
        }

        if (ShouldQuitFromAndroidBackButton())
        {
            QuitGameFromAndroidBackButton();
            return;
        }

        if (waitingForStartInput)
        {
            // While the resume buttons are shown, taps only reach the buttons through their
            // onClick listeners.
            if (resumeChoiceActive)
            {
                return;
            }

            if (IsRetryInputPressed())
            {
                if (introActive)
                {
                    ExitIntroSequenceToStart();
                    return;
                }

                BeginCountdownSequence();
                return;
            }

            if (!introActive)
            {
                // 未操作のまま一定時間経ったらイントロへ
                startIdleTimer += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                if (startIdleTimer >= introAutoDelaySeconds && GetIntroPageCount() > 0)
                {
                    StartIntroSequence();
                }
            }
            return;
        }

        if (finalResultAwaitingInput)
        {
            if (IsRetryInputPressed())
            {
                RestartFromFirstStage();
            }
            return;
        }

        // Waiting for a retry tap after game over. Nothing else in the run updates.
        if (gameOverAwaitingRetry)
        {
            if (IsRetryInputPressed())
            {
                RetryCurrentStage();
            }
            return;
        }

        if (!IsRunning)
        {
            return;
        }

        // タイマー更新
        remainingTime -= Time.deltaTime;

        if (timerText != null)
        {
            timerText.text = Mathf.CeilToInt(remainingTime).ToString();
            
            // 5秒ライン以下は赤く点滅（警告）
            if (remainingTime <= 5f && remainingTime > 0f)
            {
                // PingPong over Time.time × 5 swings the tint between white and red five times per
                // second.
                float flash = Mathf.PingPong(Time.time * 5f, 1f);
                timerText.color = Color.Lerp(Color.white, Color.red, flash);
            }
            else
            {
                timerText.color = Color.white;
            }
        }

        // Clamps to zero, shows "0" and ends the run as a game over, even if the goal distance was
        // nearly reached.
        if (remainingTime <= 0f)
        {
            remainingTime = 0f;
            if (timerText != null)
            {
                timerText.text = "0";
            }
            OnGameOver();
            return;
        }

        // ゴール到達後は距離を進めない
        if (goalReached)
        {
            return;
        }

        // プレイヤーの速度比を掛けたシーン上の相対速度で計算する
        // プレイヤーの現在速度が低いと下がり、高いとあがる
        float effectiveScrollSpeed = scrollSpeed;
        if (player != null && player.baseSpeed > 0f)
        {
            effectiveScrollSpeed *= Mathf.Max(0f, player.CurrentSpeed / player.baseSpeed);
        }
        
        if (ScoreManager.Instance != null)
        {
            // Treats the units per second as metres per second, so 2.5 is reported as 9 km/h.
            ScoreManager.Instance.RegisterSpeedKmh(effectiveScrollSpeed * 3.6f);
        }

        currentDistance += effectiveScrollSpeed * Time.deltaTime;

        // The goal is reached once on the first frame the distance reaches the goal. After that,
        // goalReached stops any further distance.
        if (currentDistance >= goalDistance)
        {
            ReachGoal();
        }
    }

    /// <summary>
    /// A tap or click counts as input, as does a Space or Enter press on this frame. Any device
    /// that is absent is skipped.
    /// </summary>
    private bool IsRetryInputPressed()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame))
        {
            return true;
        }

        Mouse mouse = Mouse.current;
        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            return true;
        }

        Touchscreen touchscreen = Touchscreen.current;
        return touchscreen != null && touchscreen.primaryTouch.press.wasPressedThisFrame;
    }

    /// <summary>
    /// Builds the game-over image only when a sprite is assigned and no image is set, centred on
    /// the canvas and ignoring raycasts.
    /// </summary>
    private void EnsureGameOverImage()
    {
        if (gameOverImage != null || gameOverSprite == null)
        {
            return;
        }

        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return;
        }

        GameObject gameOverObject = new GameObject(
            "GameOverImage",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));
        gameOverObject.transform.SetParent(canvas.transform, false);

        RectTransform rect = gameOverObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = gameOverAnchoredPosition;
        rect.sizeDelta = gameOverSize;

        gameOverImage = gameOverObject.GetComponent<Image>();
        gameOverImage.sprite = gameOverSprite;
        gameOverImage.preserveAspect = true;
        gameOverImage.raycastTarget = false;
    }

    private void ShowGameOverPrompt()
    {
        EnsureGameOverImage();
        if (gameOverImage == null)
        {
            return;
        }

        gameOverImage.sprite = gameOverSprite;
        gameOverImage.gameObject.SetActive(true);
    }

    private void HideGameOverPrompt()
    {
        if (gameOverImage == null)
        {
            return;
        }

        gameOverImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Like the game-over image, but it also adds a RetryPromptAnimator to make the prompt pulse.
    /// </summary>
    private void EnsureRetryPromptImage()
    {
        if (retryPromptImage != null || retryPromptSprite == null)
        {
            return;
        }

        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return;
        }

        GameObject promptObject = new GameObject(
            "RetryPromptImage",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));
        promptObject.transform.SetParent(canvas.transform, false);

        RectTransform rect = promptObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = retryPromptAnchoredPosition;
        rect.sizeDelta = retryPromptSize;

        retryPromptImage = promptObject.GetComponent<Image>();
        retryPromptImage.sprite = retryPromptSprite;
        retryPromptImage.preserveAspect = true;
        retryPromptImage.raycastTarget = false;

        promptObject.AddComponent<RetryPromptAnimator>();
    }

    private void ShowRetryPrompt()
    {
        EnsureRetryPromptImage();
        if (retryPromptImage == null)
        {
            return;
        }

        retryPromptImage.sprite = retryPromptSprite;

        // An image assigned in the inspector may lack the animator, so it is added when the prompt
        // is shown.
        if (retryPromptImage.GetComponent<RetryPromptAnimator>() == null)
        {
            retryPromptImage.gameObject.AddComponent<RetryPromptAnimator>();
        }

        retryPromptImage.gameObject.SetActive(true);
    }

    private void HideRetryPrompt()
    {
        if (retryPromptImage == null)
        {
            return;
        }

        retryPromptImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds the tap-to-start image only when a sprite exists. Without one, ShowTapToStartPrompt
    /// writes a fixed text into the countdown label.
    /// </summary>
    private void EnsureTapToStartImage()
    {
        if (tapToStartImage != null || tapToStartSprite == null)
        {
            return;
        }

        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return;
        }

        GameObject promptObject = new GameObject(
            "TapToStartImage",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));
        promptObject.transform.SetParent(canvas.transform, false);

        RectTransform rect = promptObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = tapToStartAnchoredPosition;
        rect.sizeDelta = tapToStartSize;

        tapToStartImage = promptObject.GetComponent<Image>();
        tapToStartImage.sprite = tapToStartSprite;
        tapToStartImage.preserveAspect = true;
        tapToStartImage.raycastTarget = false;
        promptObject.AddComponent<RetryPromptAnimator>();
    }

    /// <summary>
    /// Creates the hint image only when a hint sprite exists. The hint text is created whenever
    /// none is assigned. Both start inactive and are shown only by ShowTapToStartPrompt.
    /// </summary>
    private void EnsureTapToStartHintVisual()
    {
        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return;
        }

        if (tapToStartHintSprite != null && tapToStartHintImage == null)
        {
            GameObject hintObject = new GameObject(
                "TapToStartHintImage",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            hintObject.transform.SetParent(canvas.transform, false);

            RectTransform hintRect = hintObject.GetComponent<RectTransform>();
            hintRect.anchorMin = new Vector2(0.5f, 0.5f);
            hintRect.anchorMax = new Vector2(0.5f, 0.5f);
            hintRect.pivot = new Vector2(0.5f, 0.5f);
            hintRect.anchoredPosition = tapToStartHintAnchoredPosition;
            hintRect.sizeDelta = tapToStartHintSize;

            tapToStartHintImage = hintObject.GetComponent<Image>();
            tapToStartHintImage.sprite = tapToStartHintSprite;
            tapToStartHintImage.preserveAspect = true;
            tapToStartHintImage.raycastTarget = false;
            tapToStartHintImage.color = new Color(1f, 1f, 1f, tapToStartHintMaxAlpha);
            ConfigureTapToStartHintAnimation();
            hintObject.SetActive(false);
        }

        if (tapToStartHintText == null)
        {
            GameObject hintTextObject = new GameObject(
                "TapToStartHintText",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            hintTextObject.transform.SetParent(canvas.transform, false);

            RectTransform hintRect = hintTextObject.GetComponent<RectTransform>();
            hintRect.anchorMin = new Vector2(0.5f, 0.5f);
            hintRect.anchorMax = new Vector2(0.5f, 0.5f);
            hintRect.pivot = new Vector2(0.5f, 0.5f);
            hintRect.anchoredPosition = tapToStartHintAnchoredPosition;
            hintRect.sizeDelta = tapToStartHintSize;

            tapToStartHintText = hintTextObject.GetComponent<TextMeshProUGUI>();
            tapToStartHintText.text = tapToStartHintMessage;
            tapToStartHintText.alignment = TextAlignmentOptions.Center;
            tapToStartHintText.fontSize = tapToStartHintFontSize;
            tapToStartHintText.color = tapToStartHintColor;
            tapToStartHintText.raycastTarget = false;
            tapToStartHintText.enableWordWrapping = false;

            // Font order: the intro font, then the final result font, then the countdown or timer
            // text's font.
            TMP_FontAsset font = introFontAsset != null ? introFontAsset : finalResultFontAsset;
            if (font != null)
            {
                tapToStartHintText.font = font;
                tapToStartHintText.fontSharedMaterial = font.material;
            }
            else
            {
                TextMeshProUGUI fontSource = countdownText != null ? countdownText : timerText;
                if (fontSource != null)
                {
                    tapToStartHintText.font = fontSource.font;
                    tapToStartHintText.fontSharedMaterial = fontSource.fontSharedMaterial;
                }
            }

            hintTextObject.SetActive(false);
        }
    }

    /// <summary>
    /// Removes the animator when animation is turned off. Otherwise it adds or reuses one and
    /// copies the hint's amplitude, speed and alpha range onto it.
    /// </summary>
    private void ConfigureTapToStartHintAnimation()
    {
        if (tapToStartHintImage == null)
        {
            return;
        }

        RetryPromptAnimator animator = tapToStartHintImage.GetComponent<RetryPromptAnimator>();
        if (!animateTapToStartHint)
        {
            if (animator != null)
            {
                Destroy(animator);
            }

            return;
        }

        if (animator == null)
        {
            animator = tapToStartHintImage.gameObject.AddComponent<RetryPromptAnimator>();
        }

        animator.scaleAmplitude = tapToStartHintScaleAmplitude;
        animator.scaleSpeed = tapToStartHintScaleSpeed;
        animator.floatAmplitude = tapToStartHintFloatAmplitude;
        animator.floatSpeed = tapToStartHintFloatSpeed;
        animator.minAlpha = tapToStartHintMinAlpha;
        animator.maxAlpha = tapToStartHintMaxAlpha;
    }

    /// <summary>
    /// Shows the tap image and the hint. The hint text is shown only when there is no hint sprite,
    /// so the two never show together. It clears any leftover tutorial text.
    /// </summary>
    private void ShowTapToStartPrompt()
    {
        EnsureTapToStartImage();
        EnsureTapToStartHintVisual();
        HideResumeChoicePrompt();
        if (tapToStartImage != null && tapToStartSprite != null)
        {
            tapToStartImage.sprite = tapToStartSprite;

            if (tapToStartImage.GetComponent<RetryPromptAnimator>() == null)
            {
                tapToStartImage.gameObject.AddComponent<RetryPromptAnimator>();
            }

            tapToStartImage.gameObject.SetActive(true);
        }

        if (tapToStartHintImage != null && tapToStartHintSprite != null)
        {
            tapToStartHintImage.sprite = tapToStartHintSprite;
            tapToStartHintImage.color = new Color(1f, 1f, 1f, tapToStartHintMaxAlpha);
            ConfigureTapToStartHintAnimation();
            tapToStartHintImage.gameObject.SetActive(true);
        }

        if (tapToStartHintText != null)
        {
            tapToStartHintText.text = tapToStartHintMessage;
            tapToStartHintText.gameObject.SetActive(tapToStartHintSprite == null);
        }

        if (introText != null)
        {
            introText.text = string.Empty;
            introText.gameObject.SetActive(false);
        }

        // Without a tap sprite, the countdown label shows the start instruction. With a sprite,
        // the label is cleared so nothing overlaps.
        if (countdownText != null && tapToStartSprite == null)
        {
            countdownText.text = "タップでスタート";
        }
        else if (countdownText != null)
        {
            countdownText.text = string.Empty;
        }
    }

    private void HideTapToStartPrompt()
    {
        if (tapToStartImage != null)
        {
            tapToStartImage.gameObject.SetActive(false);
        }

        if (tapToStartHintImage != null)
        {
            tapToStartHintImage.gameObject.SetActive(false);
        }

        if (tapToStartHintText != null)
        {
            tapToStartHintText.gameObject.SetActive(false);
        }

        // Clears the countdown label only while still on the start screens, so hiding this prompt
        // elsewhere does not wipe the countdown.
        if (countdownText != null && waitingForStartInput)
        {
            countdownText.text = string.Empty;
        }
    }

    /// <summary>
    /// Builds each resume button only when none is assigned. Each is wired to its handler when
    /// created.
    /// </summary>
    private void EnsureResumeChoiceUI()
    {
        if (continueButton == null)
        {
            continueButton = CreateResumeChoiceButton(
                "ContinueButton",
                continueButtonAnchoredPosition,
                continueButtonLabel,
                continueButtonSprite,
                ContinueSavedGame);
        }

        if (newGameButton == null)
        {
            newGameButton = CreateResumeChoiceButton(
                "NewGameButton",
                newGameButtonAnchoredPosition,
                newGameButtonLabel,
                newGameButtonSprite,
                StartNewGameFromResumeChoice);
        }
    }

    /// <summary>
    /// Builds a hidden button on the canvas with a child label. With a sprite, the image is drawn
    /// untinted and the label is hidden. Without one, the button uses the flat colour and shows the
    /// label. Returns null when no canvas exists.
    /// </summary>
    private Button CreateResumeChoiceButton(
        string objectName,
        Vector2 anchoredPosition,
        string label,
        Sprite buttonSprite,
        UnityEngine.Events.UnityAction onClick)
    {
        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return null;
        }

        GameObject buttonObject = new GameObject(
            objectName,
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(Button));
        buttonObject.transform.SetParent(canvas.transform, false);

        RectTransform rect = buttonObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = resumeButtonSize;

        Image buttonImage = buttonObject.GetComponent<Image>();
        buttonImage.color = buttonSprite != null ? Color.white : resumeButtonColor;
        buttonImage.sprite = buttonSprite;
        buttonImage.preserveAspect = buttonSprite != null;
        buttonImage.raycastTarget = true;

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = buttonImage;
        button.onClick.AddListener(onClick);

        GameObject labelObject = new GameObject(
            "Label",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(buttonObject.transform, false);

        RectTransform labelRect = labelObject.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        // Insets the label 18 units left and right and 8 units top and bottom inside the button.
        labelRect.offsetMin = new Vector2(18f, 8f);
        labelRect.offsetMax = new Vector2(-18f, -8f);

        TextMeshProUGUI labelText = labelObject.GetComponent<TextMeshProUGUI>();
        labelText.text = label;
        labelText.alignment = TextAlignmentOptions.Center;
        labelText.fontSize = resumeButtonFontSize;
        labelText.color = resumeButtonTextColor;
        labelText.raycastTarget = false;
        labelObject.SetActive(buttonSprite == null);

        TMP_FontAsset font = introFontAsset != null ? introFontAsset : finalResultFontAsset;
        if (font != null)
        {
            labelText.font = font;
            labelText.fontSharedMaterial = font.material;
        }
        else
        {
            TextMeshProUGUI fontSource = countdownText != null ? countdownText : timerText;
            if (fontSource != null)
            {
                labelText.font = fontSource.font;
                labelText.fontSharedMaterial = fontSource.fontSharedMaterial;
            }
        }

        buttonObject.SetActive(false);
        return button;
    }

    /// <summary>
    /// Hides the tap prompt first so the buttons replace it, then clears the countdown label.
    /// </summary>
    private void ShowResumeChoicePrompt()
    {
        EnsureResumeChoiceUI();
        HideTapToStartPrompt();

        if (continueButton != null)
        {
            continueButton.gameObject.SetActive(true);
        }

        if (newGameButton != null)
        {
            newGameButton.gameObject.SetActive(true);
        }

        if (countdownText != null)
        {
            countdownText.text = string.Empty;
        }
    }

    private void HideResumeChoicePrompt()
    {
        if (continueButton != null)
        {
            continueButton.gameObject.SetActive(false);
        }

        if (newGameButton != null)
        {
            newGameButton.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Both must hold: the pending flag is set, and the saved index is above 0. A save at the first
    /// stage never offers a resume.
    /// </summary>
    private bool HasSavedProgressForResumeChoice()
    {
        return IsResumeChoicePending() && TryGetSavedStageIndex(out int savedStageIndex) && savedStageIndex > 0;
    }

    /// <summary>
    /// Awake already loaded the saved stage, so continuing only clears the flag and starts the
    /// countdown.
    /// </summary>
    private void ContinueSavedGame()
    {
        if (!resumeChoiceActive)
        {
            return;
        }

        ClearResumeChoicePending();
        BeginCountdownSequence();
    }

    /// <summary>
    /// Wipes progress and run stats, clears all state flags, unfreezes time and reloads the scene,
    /// which then starts at the first stage.
    /// </summary>
    private void StartNewGameFromResumeChoice()
    {
        if (!resumeChoiceActive)
        {
            return;
        }

        ResetStageSequenceProgress();

        if (ScoreManager.Instance != null)
        {
            ScoreManager.Instance.ResetRunStats();
        }

        waitingForStartInput = false;
        resumeChoiceActive = false;
        introActive = false;
        stageAdvanceRequested = false;

        HideResumeChoicePrompt();
        HideTapToStartPrompt();
        HideIntroPrompt();
        HideGameOverPrompt();
        HideRetryPrompt();
        HideFinalResultPrompt();

        Time.timeScale = 1f;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// Creates the backdrop on the canvas, then the page image and text as its children. Hiding the
    /// backdrop therefore hides the whole tutorial.
    /// </summary>
    private void EnsureIntroUI()
    {
        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return;
        }

        if (introBackdropImage == null)
        {
            GameObject backdropObject = new GameObject(
                "IntroBackdrop",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            backdropObject.transform.SetParent(canvas.transform, false);

            RectTransform backdropRect = backdropObject.GetComponent<RectTransform>();
            backdropRect.anchorMin = new Vector2(0.5f, 0.5f);
            backdropRect.anchorMax = new Vector2(0.5f, 0.5f);
            backdropRect.pivot = new Vector2(0.5f, 0.5f);
            backdropRect.anchoredPosition = introBackdropAnchoredPosition;
            backdropRect.sizeDelta = introBackdropSize;

            introBackdropImage = backdropObject.GetComponent<Image>();
            introBackdropImage.color = introBackdropColor;
            introBackdropImage.raycastTarget = false;
        }

        if (introPageImage == null && introBackdropImage != null)
        {
            GameObject pageObject = new GameObject(
                "IntroPageImage",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            pageObject.transform.SetParent(introBackdropImage.transform, false);

            RectTransform pageRect = pageObject.GetComponent<RectTransform>();
            pageRect.anchorMin = new Vector2(0.5f, 0.5f);
            pageRect.anchorMax = new Vector2(0.5f, 0.5f);
            pageRect.pivot = new Vector2(0.5f, 0.5f);
            pageRect.anchoredPosition = introPageImageAnchoredPosition;
            pageRect.sizeDelta = introPageImageSize;

            introPageImage = pageObject.GetComponent<Image>();
            introPageImage.preserveAspect = true;
            introPageImage.raycastTarget = false;
        }

        // When no font asset is set, the text also takes the colour of the countdown or timer
        // text.
        if (introText == null && introBackdropImage != null)
        {
            GameObject textObject = new GameObject(
                "IntroText",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            textObject.transform.SetParent(introBackdropImage.transform, false);

            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = new Vector2(0.5f, 0.5f);
            textRect.anchorMax = new Vector2(0.5f, 0.5f);
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = introTextAnchoredPosition;
            textRect.sizeDelta = introTextSize;

            introText = textObject.GetComponent<TextMeshProUGUI>();
            introText.alignment = TextAlignmentOptions.Center;
            introText.fontSize = introTextFontSize;
            introText.textWrappingMode = TextWrappingModes.Normal;
            introText.overflowMode = TextOverflowModes.Overflow;
            introText.raycastTarget = false;
            TMP_FontAsset font = introFontAsset != null ? introFontAsset : finalResultFontAsset;
            if (font != null)
            {
                introText.font = font;
                introText.fontSharedMaterial = font.material;
                introText.color = Color.white;
            }
            else
            {
                TextMeshProUGUI fontSource = countdownText != null ? countdownText : timerText;
                if (fontSource != null)
                {
                    introText.font = fontSource.font;
                    introText.fontSharedMaterial = fontSource.fontSharedMaterial;
                    introText.color = fontSource.color;
                }
            }
        }
    }

    /// <summary>
    /// Stops the reveal and the pending advance before hiding. Otherwise a late coroutine could
    /// reopen a page.
    /// </summary>
    private void HideIntroPrompt()
    {
        StopIntroTypewriter();
        StopIntroAutoProgress();
        introTextFullyRevealed = false;

        if (introBackdropImage != null)
        {
            introBackdropImage.gameObject.SetActive(false);
        }

        if (introPageImage != null)
        {
            introPageImage.gameObject.SetActive(false);
        }

        if (introText != null)
        {
            introText.text = string.Empty;
            introText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Fallback width from the screen size. Example: a 720-pixel screen gives max(320, 688) = 688,
    /// within the 980 cap.
    /// </summary>
    private float GetHudLayoutWidth()
    {
        float preferredWidth = Mathf.Max(320f, Screen.width - hudBackdropHorizontalInset * 2f);
        return Mathf.Min(hudMaxWidth, preferredWidth);
    }

    /// <summary>
    /// Fits the HUD to the main camera's viewport in canvas units. Example: canvas 1920×1080 with
    /// viewport x 0, width 0.5, y 0 and height 0.9 gives centre -480, width min(980, 960 - 32) =
    /// 928 and top offset 108 + 10 = 118.
    /// </summary>
    private bool TryGetHudLayout(out float hudWidth, out float hudCenterX, out float hudTopOffset)
    {
        hudWidth = GetHudLayoutWidth();
        hudCenterX = 0f;
        hudTopOffset = hudBackdropTopInset;

        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return false;
        }

        RectTransform canvasRect = canvas.GetComponent<RectTransform>();
        if (canvasRect == null)
        {
            return false;
        }

        float canvasWidth = canvasRect.rect.width;
        float canvasHeight = canvasRect.rect.height;
        Rect viewport = Camera.main != null ? Camera.main.rect : new Rect(0f, 0f, 1f, 1f);
        float viewportWidth = canvasWidth * viewport.width;
        // The distance from the viewport's top edge to the canvas top, never negative.
        float viewportTopInsetPx = Mathf.Max(0f, (1f - (viewport.y + viewport.height)) * canvasHeight);

        hudCenterX = ((viewport.x + viewport.width * 0.5f) - 0.5f) * canvasWidth;
        hudWidth = Mathf.Min(hudMaxWidth, Mathf.Max(320f, viewportWidth - hudBackdropHorizontalInset * 2f));
        hudTopOffset = viewportTopInsetPx + hudBackdropTopInset;
        return true;
    }

    private void CacheHudScreenSize()
    {
        lastHudScreenWidth = Screen.width;
        lastHudScreenHeight = Screen.height;
    }

    /// <summary>
    /// Creates the backdrop once, then sizes and places it every call from the top-centre pivot. It
    /// uses the assigned sprite or the generated rounded one, drawn sliced so the corners keep
    /// their shape.
    /// </summary>
    private void EnsureHudBackdrop(float hudWidth, float hudCenterX, float hudTopOffset)
    {
        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return;
        }

        if (hudBackdropImage == null)
        {
            GameObject backdropObject = new GameObject(
                "HudBackdrop",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            backdropObject.transform.SetParent(canvas.transform, false);
            hudBackdropImage = backdropObject.GetComponent<Image>();
            hudBackdropImage.raycastTarget = false;
        }

        RectTransform backdropRect = hudBackdropImage.rectTransform;
        backdropRect.anchorMin = new Vector2(0.5f, 1f);
        backdropRect.anchorMax = new Vector2(0.5f, 1f);
        backdropRect.pivot = new Vector2(0.5f, 1f);
        backdropRect.anchoredPosition = new Vector2(hudCenterX, -hudTopOffset);
        backdropRect.sizeDelta = new Vector2(hudWidth, hudBackdropHeight);

        Sprite targetSprite = hudBackdropSprite;
        if (targetSprite == null)
        {
            targetSprite = GetOrCreateRuntimeHudBackdropSprite();
        }

        hudBackdropImage.sprite = targetSprite;
        hudBackdropImage.type = targetSprite != null
            ? Image.Type.Sliced
            : Image.Type.Simple;
        hudBackdropImage.preserveAspect = false;
        hudBackdropImage.color = hudBackdropColor;
        // Moves the backdrop first among the canvas children, so the HUD labels draw on top of it.
        hudBackdropImage.transform.SetSiblingIndex(0);
    }

    /// <summary>
    /// Builds a 64×64 white rounded square once and caches it with 22-pixel slice borders. The tint
    /// then comes from hudBackdropColor.
    /// </summary>
    private Sprite GetOrCreateRuntimeHudBackdropSprite()
    {
        if (runtimeHudBackdropSprite != null)
        {
            return runtimeHudBackdropSprite;
        }

        const int size = 64;
        const int cornerRadius = 18;
        const float sliceBorder = 22f;
        runtimeHudBackdropTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };

        Color32[] pixels = new Color32[size * size];
        Color32 opaque = new Color32(255, 255, 255, 255);
        Color32 clear = new Color32(255, 255, 255, 0);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Signed distance test for a rounded box. Example: the corner pixel (0,0) has px =
                // -31.5 and edge 18.5 on both axes, giving an outside distance of about 26.2,
                // which is over 18, so it is clear. The centre pixel has an edge of -12.5, so it
                // is opaque.
                float px = x + 0.5f - size * 0.5f;
                float py = y + 0.5f - size * 0.5f;
                float halfExtent = size * 0.5f - 1f;
                float edgeX = Mathf.Abs(px) - (halfExtent - cornerRadius);
                float edgeY = Mathf.Abs(py) - (halfExtent - cornerRadius);
                float outsideX = Mathf.Max(edgeX, 0f);
                float outsideY = Mathf.Max(edgeY, 0f);
                float outsideDistance = Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY);
                float insideDistance = Mathf.Min(Mathf.Max(edgeX, edgeY), 0f);
                bool inside = outsideDistance + insideDistance - cornerRadius <= 0f;

                pixels[y * size + x] = inside ? opaque : clear;
            }
        }

        runtimeHudBackdropTexture.SetPixels32(pixels);
        runtimeHudBackdropTexture.Apply();

        // The 22-pixel border is larger than the 18-pixel corner radius, so slicing never
        // stretches the curved parts.
        runtimeHudBackdropSprite = Sprite.Create(
            runtimeHudBackdropTexture,
            new Rect(0f, 0f, size, size),
            new Vector2(0.5f, 0.5f),
            100f,
            0u,
            SpriteMeshType.FullRect,
            new Vector4(sliceBorder, sliceBorder, sliceBorder, sliceBorder));

        return runtimeHudBackdropSprite;
    }

    /// <summary>
    /// Builds a full-canvas dimming backdrop and a centred, auto-sized text child, then fits the
    /// text to the gameplay viewport.
    /// </summary>
    private void EnsureFinalResultUI()
    {
        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return;
        }

        if (finalResultBackdropImage == null)
        {
            GameObject backdropObject = new GameObject(
                "FinalResultBackdrop",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            backdropObject.transform.SetParent(canvas.transform, false);

            RectTransform backdropRect = backdropObject.GetComponent<RectTransform>();
            backdropRect.anchorMin = Vector2.zero;
            backdropRect.anchorMax = Vector2.one;
            backdropRect.offsetMin = Vector2.zero;
            backdropRect.offsetMax = Vector2.zero;

            finalResultBackdropImage = backdropObject.GetComponent<Image>();
            finalResultBackdropImage.color = finalResultBackdropColor;
            finalResultBackdropImage.raycastTarget = false;
        }

        if (finalResultText == null && finalResultBackdropImage != null)
        {
            GameObject textObject = new GameObject(
                "FinalResultText",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            textObject.transform.SetParent(finalResultBackdropImage.transform, false);

            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = new Vector2(0.5f, 0.5f);
            textRect.anchorMax = new Vector2(0.5f, 0.5f);
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = finalResultTextAnchoredPosition;
            textRect.sizeDelta = finalResultTextSize;

            finalResultText = textObject.GetComponent<TextMeshProUGUI>();
            finalResultText.alignment = TextAlignmentOptions.Center;
            finalResultText.fontSize = finalResultFontSize;
            finalResultText.enableAutoSizing = true;
            finalResultText.fontSizeMin = finalResultFontSizeMin;
            finalResultText.fontSizeMax = finalResultFontSizeMax;
            finalResultText.textWrappingMode = TextWrappingModes.Normal;
            finalResultText.overflowMode = TextOverflowModes.Overflow;
            // Negative spacing pulls the lines of the result block closer together.
            finalResultText.lineSpacing = -8f;
            finalResultText.color = finalResultTextColor;
            finalResultText.raycastTarget = false;

            if (finalResultFontAsset != null)
            {
                finalResultText.font = finalResultFontAsset;
                finalResultText.fontSharedMaterial = finalResultFontAsset.material;
            }
            else
            {
                TextMeshProUGUI fontSource = countdownText != null ? countdownText : timerText;
                if (fontSource != null)
                {
                    finalResultText.font = fontSource.font;
                    finalResultText.fontSharedMaterial = fontSource.fontSharedMaterial;
                }
            }
        }

        ApplyFinalResultLayout();
    }

    /// <summary>
    /// Uses the keyboard Escape key as the Input System reports it, and only when the option is on
    /// and the platform is Android.
    /// </summary>
    private bool ShouldQuitFromAndroidBackButton()
    {
        if (!androidBackButtonQuitsApp)
        {
            return false;
        }

        if (Application.platform != RuntimePlatform.Android)
        {
            return false;
        }

        return Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
    }

    private void QuitGameFromAndroidBackButton()
    {
        Time.timeScale = 1f;
        Application.Quit();
    }

    /// <summary>
    /// 全ステージクリア後の最終リザルトを表示する。
    /// </summary>
    private void ShowFinalResultPrompt()
    {
        EnsureFinalResultUI();
        if (finalResultBackdropImage == null || finalResultText == null)
        {
            return;
        }

        ClearSavedStageProgress();
        // The run is over, so a pause or quit on this screen saves stage 1 and marks no resume.
        persistedStageIndex = 0;

        GoalStationStopper goal = FindObjectOfType<GoalStationStopper>(true);
        if (goal != null)
        {
            goal.HideGoalImage();
        }

        // Each total falls back to zero when no ScoreManager instance exists.
        int score = ScoreManager.Instance != null ? ScoreManager.Instance.DisplayScore : 0;
        float maxSpeed = ScoreManager.Instance != null ? ScoreManager.Instance.MaxSpeedKmh : 0f;
        int totalKnockouts = ScoreManager.Instance != null ? ScoreManager.Instance.TotalKnockouts : 0;

        finalResultBackdropImage.color = finalResultBackdropColor;
        finalResultText.color = finalResultTextColor;
        ApplyFinalResultLayout();
        finalResultText.text =
              "<size=118%>ALL CLEAR</size>\n\n" +
              "<size=82%>FINAL SCORE</size>\n" +
              $"<size=145%>{score}</size>\n\n" +
              $"最高時速  {maxSpeed:0.0} km/h\n" +
              $"撃破数  {totalKnockouts}\n\n" +
              "<size=85%>タップして最初から</size>";

        SetRegularHudVisible(false);
        finalResultBackdropImage.gameObject.SetActive(true);
        finalResultAwaitingInput = true;
        Time.timeScale = 0f;
    }

    /// <summary>
    /// Reports a saved index only when saving is allowed and the key exists. The value is clamped
    /// into the sequence: a stored 7 with three stages returns 2.
    /// </summary>
    private bool TryGetSavedStageIndex(out int savedStageIndex)
    {
        savedStageIndex = 0;
        if (!CanUseSavedStageProgress())
        {
            return false;
        }

        if (!PlayerPrefs.HasKey(SavedStageIndexKey))
        {
            return false;
        }

        savedStageIndex = Mathf.Clamp(
            PlayerPrefs.GetInt(SavedStageIndexKey, 0),
            0,
            stageSequence.Length - 1);
        return true;
    }

    private bool CanUseSavedStageProgress()
    {
        return useSavedStageProgress && HasStageSequence && !useTestStartStage;
    }

    /// <summary>
    /// Writes the clamped static index and flushes PlayerPrefs at once, so a crash after this keeps
    /// the stage.
    /// </summary>
    private void SaveStageProgress()
    {
        if (!CanUseSavedStageProgress())
        {
            return;
        }

        PlayerPrefs.SetInt(SavedStageIndexKey, Mathf.Clamp(persistedStageIndex, 0, stageSequence.Length - 1));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Deletes both keys whether or not saving is enabled.
    /// </summary>
    private void ClearSavedStageProgress()
    {
        PlayerPrefs.DeleteKey(SavedStageIndexKey);
        PlayerPrefs.DeleteKey(ResumeChoicePendingKey);
        PlayerPrefs.Save();
    }

    private bool IsResumeChoicePending()
    {
        if (!CanUseSavedStageProgress())
        {
            return false;
        }

        return PlayerPrefs.GetInt(ResumeChoicePendingKey, 0) == 1;
    }

    /// <summary>
    /// Sets the flag only past the first stage. At index 0, it clears any old flag instead.
    /// </summary>
    private void MarkResumeChoicePending()
    {
        if (!CanUseSavedStageProgress())
        {
            return;
        }

        if (persistedStageIndex <= 0)
        {
            ClearResumeChoicePending();
            return;
        }

        PlayerPrefs.SetInt(ResumeChoicePendingKey, 1);
        PlayerPrefs.Save();
    }

    private void ClearResumeChoicePending()
    {
        PlayerPrefs.DeleteKey(ResumeChoicePendingKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Also resets the result flags so a later goal in this scene can show the result again, and
    /// brings the HUD back.
    /// </summary>
    private void HideFinalResultPrompt()
    {
        finalResultAwaitingInput = false;
        finalResultSequenceStarted = false;

        if (finalResultBackdropImage != null)
        {
            finalResultBackdropImage.gameObject.SetActive(false);
        }

        SetRegularHudVisible(true);
    }

    /// <summary>
    /// Centres the result text in the gameplay viewport. Its size is the configured size, shrunk to
    /// the viewport minus padding, with floors of 320 by 240. Example: a 960×1080 viewport gives
    /// min(760, 816) by min(420, 968), so the size stays 760×420.
    /// </summary>
    private void ApplyFinalResultLayout()
    {
        if (finalResultText == null)
        {
            return;
        }

        if (!TryGetGameplayCanvasRect(out Vector2 gameplayCenter, out Vector2 gameplaySize))
        {
            gameplayCenter = Vector2.zero;
            gameplaySize = finalResultTextSize;
        }

        RectTransform textRect = finalResultText.rectTransform;
        textRect.anchorMin = new Vector2(0.5f, 0.5f);
        textRect.anchorMax = new Vector2(0.5f, 0.5f);
        textRect.pivot = new Vector2(0.5f, 0.5f);
        textRect.anchoredPosition = gameplayCenter + finalResultTextAnchoredPosition;
        textRect.sizeDelta = new Vector2(
            Mathf.Min(finalResultTextSize.x, Mathf.Max(320f, gameplaySize.x - finalResultPadding.x * 2f)),
            Mathf.Min(finalResultTextSize.y, Mathf.Max(240f, gameplaySize.y - finalResultPadding.y * 2f)));
        finalResultText.enableAutoSizing = true;
        finalResultText.fontSizeMin = finalResultFontSizeMin;
        finalResultText.fontSizeMax = finalResultFontSizeMax;
    }

    /// <summary>
    /// Shows or hides the distance, timer, stage and score labels. The backdrop stays hidden
    /// whenever useHudBackdrop is off.
    /// </summary>
    private void SetRegularHudVisible(bool visible)
    {
        DistanceUI distanceUi = FindObjectOfType<DistanceUI>(true);
        if (distanceUi != null && distanceUi.distanceText != null)
        {
            distanceUi.distanceText.gameObject.SetActive(visible);
        }

        if (timerText != null)
        {
            timerText.gameObject.SetActive(visible);
        }

        if (stageText != null)
        {
            stageText.gameObject.SetActive(visible);
        }

        TMP_Text scoreText = ScoreManager.Instance != null ? ScoreManager.Instance.scoreText : null;
        if (scoreText != null)
        {
            scoreText.gameObject.SetActive(visible);
        }

        if (hudBackdropImage != null)
        {
            hudBackdropImage.gameObject.SetActive(visible && useHudBackdrop);
        }
    }

    /// <summary>
    /// Converts the main camera's viewport into a centre offset and size on the canvas. Example:
    /// canvas 1920×1080 with viewport x 0.25, width 0.5, y 0 and height 1 gives size 960×1080 and
    /// centre (0, 0).
    /// </summary>
    private bool TryGetGameplayCanvasRect(out Vector2 gameplayCenter, out Vector2 gameplaySize)
    {
        gameplayCenter = Vector2.zero;
        gameplaySize = Vector2.zero;

        Canvas canvas = FindObjectOfType<Canvas>(true);
        if (canvas == null)
        {
            return false;
        }

        RectTransform canvasRect = canvas.GetComponent<RectTransform>();
        if (canvasRect == null)
        {
            return false;
        }

        float canvasWidth = canvasRect.rect.width;
        float canvasHeight = canvasRect.rect.height;
        Rect viewport = Camera.main != null ? Camera.main.rect : new Rect(0f, 0f, 1f, 1f);
        gameplaySize = new Vector2(canvasWidth * viewport.width, canvasHeight * viewport.height);
        gameplayCenter = new Vector2(
            (viewport.x + viewport.width * 0.5f - 0.5f) * canvasWidth,
            (viewport.y + viewport.height * 0.5f - 0.5f) * canvasHeight);
        return true;
    }
}
