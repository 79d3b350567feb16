using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HUD button shown during the break between waves. It counts the break down and starts the
/// next wave when the time runs out, or at once when the player presses it.
/// </summary>
public class AdvanceWaveButton : MonoBehaviour
{
    public static AdvanceWaveButton Instance { get; private set; }

    private static readonly Color PanelColor = new Color(0.08f, 0.1f, 0.14f, 0.88f);
    private static readonly Color FillColor = new Color(1f, 0.82f, 0.3f, 0.9f);

    private GameObject panel;
    private Text label;
    private Image timerFill;

    private Action onAdvance;
    private float duration;
    private float remaining;
    private bool showing;

    /// <summary>
    /// The button, built on the HUD canvas the first time it is asked for. Null when there is no
    /// HUD canvas (a headless run), and the break is then a plain wait.
    /// </summary>
    public static AdvanceWaveButton Ensure()
    {
        if (Instance != null) return Instance;
        Canvas canvas = UIHelper.FindUICanvas("AdvanceWaveButton");
        if (canvas == null) return null;

        GameObject go = new GameObject("AdvanceWaveButton");
        go.transform.SetParent(canvas.transform, false);
        go.AddComponent<RectTransform>();
        // Set here as well as in Awake: under a hidden HUD, Awake waits for the HUD to show.
        Instance = go.AddComponent<AdvanceWaveButton>();
        return Instance;
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        EnsureBuilt();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void EnsureBuilt()
    {
        if (panel != null) return;
        BuildUI();
        panel.SetActive(showing);
    }

    private void BuildUI()
    {
        Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        UIHelper.StretchFull((RectTransform)transform);

        panel = new GameObject("AdvanceWavePanel");
        panel.transform.SetParent(transform, false);
        RectTransform prt = panel.AddComponent<RectTransform>();
        prt.anchorMin = new Vector2(0.5f, 0f);
        prt.anchorMax = new Vector2(0.5f, 0f);
        prt.pivot = new Vector2(0.5f, 0f);
        prt.anchoredPosition = new Vector2(0f, 150f);
        prt.sizeDelta = new Vector2(320f, 72f);
        Image bg = panel.AddComponent<Image>();
        bg.color = PanelColor;
        Button button = panel.AddComponent<Button>();
        button.targetGraphic = bg;
        button.onClick.AddListener(Advance);
        Outline outline = panel.AddComponent<Outline>();
        outline.effectColor = new Color(1f, 0.82f, 0.3f, 0.6f);
        outline.effectDistance = new Vector2(2f, -2f);

        // The bar along the bottom empties as the break runs out.
        timerFill = UIHelper.MakeImage("TimerFill", panel.transform, new Vector2(0f, 0f), new Vector2(1f, 0.1f), FillColor);
        timerFill.type = Image.Type.Filled;
        timerFill.fillMethod = Image.FillMethod.Horizontal;
        timerFill.fillOrigin = (int)Image.OriginHorizontal.Left;
        timerFill.raycastTarget = false;

        label = UIHelper.MakeRect("Label", panel.transform, new Vector2(0f, 0.1f), Vector2.one).gameObject.AddComponent<Text>();
        label.font = font;
        label.fontSize = 26;
        label.fontStyle = FontStyle.Bold;
        label.alignment = TextAnchor.MiddleCenter;
        label.color = Color.white;
        label.raycastTarget = false;
    }

    /// <summary>Shows the countdown; onAdvance runs once, on the press or at zero.</summary>
    public void Show(float seconds, Action onAdvanceCallback)
    {
        onAdvance = onAdvanceCallback;
        duration = Mathf.Max(0.01f, seconds);
        remaining = duration;
        showing = true;
        EnsureBuilt();
        panel.SetActive(true);
        Refresh();
    }

    /// <summary>Takes the button down without starting the wave.</summary>
    public void Hide()
    {
        showing = false;
        onAdvance = null;
        if (panel != null) panel.SetActive(false);
    }

    private void Update()
    {
        if (!showing) return;
        // Scaled time: a paused game holds the break too.
        remaining -= Time.deltaTime;
        if (remaining <= 0f)
        {
            Advance();
            return;
        }
        Refresh();
    }

    private void Refresh()
    {
        label.text = "NEXT WAVE  ▶  " + Mathf.CeilToInt(remaining);
        timerFill.fillAmount = Mathf.Clamp01(remaining / duration);
    }

    private void Advance()
    {
        if (!showing) return;
        Action callback = onAdvance;
        Hide();
        callback?.Invoke();
    }
}
