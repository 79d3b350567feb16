/*
 * Draws a health bar in world space above a target transform. Attach creates the child object, and
 * BuildUI lays out a background, an optional faint ghost trail and the coloured fill. SetHealth
 * only records a target fraction. LateUpdate then eases the fill toward that fraction, and the
 * ghost more slowly, recolours the fill and pulses scale and colour after Flash. It also copies
 * the main camera's rotation and destroys the bar once the target is gone.
 */
using UnityEngine;
using UnityEngine.UI;

public class WorldSpaceHealthBar : MonoBehaviour
{
    [Header("Layout")]
    public float yOffset = 3f;
    public float barWidth = 4f;
    public float barHeight = 0.4f;

    [Header("Visuals")]
    public Color colorHigh = new Color(0.20f, 0.82f, 0.31f); // Muted Lime Green
    public Color colorMid = new Color(0.94f, 0.78f, 0.20f);  // Muted Golden/Mustard
    public Color colorLow = new Color(0.85f, 0.18f, 0.18f); // Muted Ruby Red
    /// <summary>
    /// Fill speed in bar fractions per second; Attach replaces it with the config value when a
    /// config exists.
    /// </summary>
    public float fillSmoothing = 3f;
    public bool showGhostTrail = true;

    Transform target;
    Canvas canvas;
    Image bgImage;
    Image ghostImage;
    Image fillImage;
    
    /// <summary>
    /// Displayed fill, displayed ghost and target fractions, each kept in the 0 to 1 range.
    /// </summary>
    float currentPct = 1f;
    float ghostPct = 1f;
    float targetPct = 1f;
    /// <summary>
    /// Far in the past, so no pulse shows before the first Flash.
    /// </summary>
    float damageFlashTime = -999f;
    /// <summary>
    /// Fill colour without the flash tint, so that each flash blends from the real colour.
    /// </summary>
    Color cachedFillColor = Color.white;

    static Camera cachedCam;
    static Sprite sharedWhiteSprite;

    static Sprite GetWhiteSprite()
    {
        if (sharedWhiteSprite != null) return sharedWhiteSprite;
        var tex = new Texture2D(4, 4);
        var pixels = new Color[16];
        for (int i = 0; i < 16; i++) pixels[i] = Color.white;
        tex.SetPixels(pixels);
        tex.Apply();
        sharedWhiteSprite = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        return sharedWhiteSprite;
    }

    /// <summary>
    /// Returns null for a null target. Layout values are copied before BuildUI runs, so the built
    /// bar uses them, while showGhostTrail keeps its default.
    /// </summary>
    public static WorldSpaceHealthBar Attach(Transform target, float yOffset = 3f, float barWidth = 4f, float barHeight = 0.4f)
    {
        if (target == null) return null;
        var barObj = new GameObject("WorldSpaceHealthBar");
        barObj.transform.SetParent(target, false);
        barObj.transform.localPosition = new Vector3(0f, yOffset, 0f);

        var component = barObj.AddComponent<WorldSpaceHealthBar>();
        component.target = target;
        component.yOffset = yOffset;
        component.barWidth = barWidth;
        component.barHeight = barHeight;
        
        var balance = GameBalanceConfig.Instance;
        if (balance != null)
        {
            component.fillSmoothing = balance.worldBarFillSmoothing;
        }
        
        component.BuildUI();
        return component;
    }

    public void BuildUI()
    {
        canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 100;
        
        var rt = canvas.GetComponent<RectTransform>();
        // The canvas uses 100 units per world unit. A bar width of 2.5 gives 250 units, which the
        // 0.01 scale brings back to 2.5 world units, so the 3-unit insets below are 0.03 world
        // units.
        rt.sizeDelta = new Vector2(barWidth * 100f, barHeight * 100f);
        transform.localScale = Vector3.one * 0.01f;

        var sprite = GetWhiteSprite();

        // Background
        GameObject bgObj = new GameObject("BG", typeof(RectTransform));
        bgObj.transform.SetParent(transform, false);
        RectTransform bgRt = bgObj.GetComponent<RectTransform>();
        bgRt.anchorMin = Vector2.zero;
        bgRt.anchorMax = Vector2.one;
        bgRt.offsetMin = Vector2.zero;
        bgRt.offsetMax = Vector2.zero;
        bgImage = bgObj.AddComponent<Image>();
        bgImage.sprite = sprite;
        bgImage.color = new Color(0.05f, 0.05f, 0.08f, 0.85f);
        bgImage.raycastTarget = false;

        // Ghost Drain Trail
        if (showGhostTrail)
        {
            GameObject ghostObj = new GameObject("Ghost", typeof(RectTransform));
            ghostObj.transform.SetParent(transform, false);
            RectTransform ghostRt = ghostObj.GetComponent<RectTransform>();
            ghostRt.anchorMin = Vector2.zero;
            ghostRt.anchorMax = Vector2.one;
            ghostRt.offsetMin = new Vector2(3f, 3f);
            ghostRt.offsetMax = new Vector2(-3f, -3f);
            ghostImage = ghostObj.AddComponent<Image>();
            ghostImage.sprite = sprite;
            ghostImage.color = new Color(1f, 1f, 1f, 0.25f);
            ghostImage.type = Image.Type.Filled;
            ghostImage.fillMethod = Image.FillMethod.Horizontal;
            ghostImage.fillOrigin = (int)Image.OriginHorizontal.Left;
            ghostImage.fillAmount = 1f;
            ghostImage.raycastTarget = false;
        }

        // Active Fill Bar
        GameObject fillObj = new GameObject("Fill", typeof(RectTransform));
        fillObj.transform.SetParent(transform, false);
        RectTransform fillRt = fillObj.GetComponent<RectTransform>();
        fillRt.anchorMin = Vector2.zero;
        fillRt.anchorMax = Vector2.one;
        fillRt.offsetMin = new Vector2(3f, 3f);
        fillRt.offsetMax = new Vector2(-3f, -3f);
        fillImage = fillObj.AddComponent<Image>();
        fillImage.sprite = sprite;
        fillImage.color = colorHigh;
        fillImage.type = Image.Type.Filled;
        fillImage.fillMethod = Image.FillMethod.Horizontal;
        fillImage.fillOrigin = (int)Image.OriginHorizontal.Left;
        fillImage.fillAmount = 1f;
        fillImage.raycastTarget = false;
    }

    public void SetHealth(float current, float max)
    {
        if (max <= 0f)
        {
            targetPct = 0f;
            return;
        }
        // Only the target changes here; e.g. 30 of 120 sets 0.25, and a non-positive max sets 0.
        targetPct = Mathf.Clamp01(current / max);
    }

    /// <summary>
    /// Sets all three gradient stops to one colour, so UpdateFillColor keeps the fill that colour.
    /// </summary>
    public void SetSolidColor(Color color)
    {
        colorHigh = color;
        colorMid = color;
        colorLow = color;
        cachedFillColor = color;
        if (fillImage != null) fillImage.color = color;
    }

    public void Flash()
    {
        damageFlashTime = Time.time;
    }

    void LateUpdate()
    {
        if (target == null)
        {
            Destroy(gameObject);
            return;
        }

        // Smoothly drain main fill
        currentPct = Mathf.MoveTowards(currentPct, targetPct, fillSmoothing * Time.deltaTime);
        if (fillImage != null)
        {
            fillImage.fillAmount = currentPct;
            UpdateFillColor(currentPct);
        }

        // Smoothly drain ghost trail
        var balance = GameBalanceConfig.Instance;
        float trailSpeed = balance != null ? balance.worldBarGhostTrailSpeedFraction : 0.5f;
        if (ghostImage != null)
        {
            ghostPct = Mathf.MoveTowards(ghostPct, targetPct, fillSmoothing * trailSpeed * Time.deltaTime);
            ghostImage.fillAmount = ghostPct;
        }

        // Pulse/Flash Effect (Scale & Color)
        float flashDuration = balance != null ? balance.worldBarDamageFlashDuration : 0.28f;
        float scaleAmount = balance != null ? balance.worldBarDamageFlashScaleAmount : 0.22f;
        float colorBlend = balance != null ? balance.worldBarDamageFlashColorBlend : 0.75f;

        // pulseT runs from 0 to 1 over the flash duration, and the sine peaks halfway. With the
        // defaults, the scale tops out at 1.22 and the fill at 75% white.
        float pulseT = (Time.time - damageFlashTime) / flashDuration;
        float scaleMod = 1f;
        if (pulseT >= 0f && pulseT < 1f)
        {
            float sine = Mathf.Sin(pulseT * Mathf.PI);
            scaleMod = 1f + sine * scaleAmount;
            
            if (fillImage != null)
            {
                fillImage.color = Color.Lerp(cachedFillColor, Color.white, sine * colorBlend);
            }
        }
        // Rewritten every frame, so the scale returns to 0.01 once the pulse ends; the colour
        // recovers because UpdateFillColor already ran this frame.
        transform.localScale = Vector3.one * 0.01f * scaleMod;

        if (cachedCam == null) cachedCam = Camera.main;
        if (cachedCam != null)
        {
            // Copying the camera's rotation keeps the bar parallel to the view plane.
            transform.rotation = cachedCam.transform.rotation;
        }
    }

    /// <summary>
    /// Two-segment gradient: above half it blends mid to high, below half low to mid, so 0.75 sits
    /// halfway between mid and high and 0.25 halfway between low and mid.
    /// </summary>
    void UpdateFillColor(float pct)
    {
        if (fillImage == null) return;
        
        if (pct > 0.5f)
        {
            float t = (pct - 0.5f) / 0.5f;
            cachedFillColor = Color.Lerp(colorMid, colorHigh, t);
        }
        else
        {
            float t = pct / 0.5f;
            cachedFillColor = Color.Lerp(colorLow, colorMid, t);
        }
        fillImage.color = cachedFillColor;
    }
}
