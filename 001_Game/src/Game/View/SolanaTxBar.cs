/*
 * Shows a progress chip for one blockchain transaction at a time and sends finished chips into a
 * column of dock slots. Begin snapshots the cached balance into pendingPreDust and spawns the
 * centred TxChip held in activeChip. Complete or Fail then hands that chip off and clears
 * activeChip, after which the chip runs its own coroutine to the end and destroys itself. Complete
 * claims a slot from slotUsed and passes FreeSlot along, so the chip releases the slot itself.
 * Without a preceding Begin, Complete only forces a balance refresh and Fail does nothing.
 */
namespace Game.View
{
    using System.Collections;
    using Solana.Unity.Rpc.Types;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    ///     Transaction-pending chip that is also the completion receipt. While active, a progress bar
    ///     advances through timed phases and holds near-full until the real result arrives.
    ///
    ///     On completion the chip takes a free dock slot, glides into it, turns green (tappable when
    ///     it carries a link), holds briefly, fades out and returns the slot. On failure it turns red
    ///     in place, holds and fades. A new Begin while one is still active discards that one, so a
    ///     stuck progress chip can never strand a slot.
    /// </summary>
    public class SolanaTxBar : MonoBehaviour
    {
        // Transient progress/outcome chip dead-centre: 15% × 4.4% of the viewport, flat anchors,
        // zero offsets.
        private static readonly Vector2 CENTER_MIN = new(0.425f, 0.48299998f);
        /// <summary>
        /// Max minus min matches the chip size: 0.575−0.425 = 0.15 (CHIP_W) and 0.527−0.483 = 0.044
        /// (CHIP_H).
        /// </summary>
        private static readonly Vector2 CENTER_MAX = new(0.575f, 0.527f);

        private const float CHIP_W = 0.15f;
        private const float CHIP_H = 0.044f;

        // Dock spans 0.835→0.985 in one column. Slots are CHIP_H tall with a DOCK_SLOT_GAP gap,
        // stacked downwards from DOCK_TOP_Y.
        private const int DOCK_SLOTS = 5;
        private const float DOCK_X_MAX = 0.985f;
        /// <summary>
        /// 0.985−0.835 = 0.15, so a docked chip keeps the same width it had at centre.
        /// </summary>
        private const float DOCK_X_MIN = 0.83500004f;
        private const float DOCK_TOP_Y = 0.660f;
        private const float DOCK_SLOT_H = CHIP_H;
        private const float DOCK_SLOT_GAP = 0.014f;

        /// <summary>
        /// A slot is true from ClaimSlot in Complete until the settled chip calls FreeSlot after
        /// fading out.
        /// </summary>
        private readonly bool[] slotUsed = new bool[DOCK_SLOTS];
        /// <summary>
        /// Set only between Begin and the next Complete, Fail or HideImmediate; once handed off, a
        /// chip is no longer tracked here, so Discard never reaches a settling or failing chip.
        /// </summary>
        private TxChip activeChip;
        /// <summary>
        /// Balance snapshot taken at Begin, or 0 when no WalletManager exists. Complete adds the
        /// delta to it, and polling compares against it.
        /// </summary>
        private long pendingPreDust;

        /// <summary>
        /// Chip anchors, including the dock rectangles, are fractions of this bar's rect, so they
        /// equal viewport fractions only when the bar fills the screen.
        /// </summary>
        public static SolanaTxBar Create(Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            bool withBackdrop = false)
        {
            GameObject go = new("SolanaTxBar", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            return go.AddComponent<SolanaTxBar>();
        }

        public void Begin()
        {
            if (activeChip != null) activeChip.Discard();
            // The snapshot must be taken before the transaction changes the balance; a later
            // Complete compares or adds against it.
            pendingPreDust = WalletManager.Instance != null
                ? WalletManager.Instance.CachedCcoreDust
                : 0L;
            activeChip = TxChip.Spawn(transform, CENTER_MIN, CENTER_MAX);
            activeChip.StartActive();
        }

        /// <summary>
        ///     Fill it then settle. With <paramref name="ccDeltaDust" /> the new balance is known from
        ///     the transaction and is applied directly; without it the balance is polled until it changes.
        /// </summary>
        public void Complete(string line, string url, long? ccDeltaDust = null)
        {
            // Reached when Complete comes without a Begin or after Fail or HideImmediate already
            // consumed the chip: nothing is shown, and only a forced Finalized refresh is
            // requested.
            if (activeChip == null)
            {
                if (WalletManager.Instance != null)
                    WalletManager.Instance.RefreshCcoreBalanceAsync(
                        force: true,
                        commitment: Commitment.Finalized);
                return;
            }

            // The slot is claimed here, before the chip moves, so two chips completing in quick
            // succession get different slots.
            int slot = ClaimSlot();
            TxChip chip = activeChip;
            activeChip = null;
            // With pendingPreDust 1000 and a delta of 250, confirmedNew is 1250; with no delta it
            // stays null and the chip polls the balance instead.
            long? confirmedNew = ccDeltaDust.HasValue
                ? pendingPreDust + ccDeltaDust.Value
                : null;

            // FreeSlot is handed over as the callback, so the slot is returned only after the chip
            // has faded out.
            chip.SettleInDock(line, url, pendingPreDust, confirmedNew, slot, SlotRect(slot), FreeSlot);
        }

        public void Fail(string line)
        {
            // A failed chip claims no slot; it turns red and fades where it is, at the centre.
            if (activeChip == null) return;
            TxChip chip = activeChip;
            activeChip = null;
            chip.ShowFail(line);
        }

        public void HideImmediate()
        {
            // Affects only the in-progress chip; chips that are settling or failing keep running.
            if (activeChip != null)
            {
                activeChip.Discard();
                activeChip = null;
            }
        }

        // ---------------- Dock slots ----------------

        private int ClaimSlot()
        {
            // Takes the lowest free index. When all five are taken it returns slot 4 without
            // marking it, so that chip overlaps the one already there, and whichever finishes
            // first clears the flag.
            for (int i = 0; i < DOCK_SLOTS; i++)
            {
                if (slotUsed[i]) continue;
                slotUsed[i] = true;
                return i;
            }

            return DOCK_SLOTS - 1;
        }

        private void FreeSlot(int slot)
        {
            // Indices outside 0..4 are ignored.
            if (slot >= 0 && slot < DOCK_SLOTS) slotUsed[slot] = false;
        }

        private static Vector4 SlotRect(int slot)
        {
            // Slots step down by 0.058 each: slot 0 spans y 0.616–0.660, and slot 4 has top
            // 0.66−4×0.058 = 0.428 and bottom 0.384. The Vector4 is packed as (xMin, yMin, xMax,
            // yMax).
            float top = DOCK_TOP_Y - slot * (DOCK_SLOT_H + DOCK_SLOT_GAP);
            return new Vector4(DOCK_X_MIN, top - DOCK_SLOT_H, DOCK_X_MAX, top);
        }

        // ============================================================
        //  One chip: one transaction's lifecycle
        // ============================================================

        private class TxChip : MonoBehaviour
        {
            private CanvasGroup group;
            private RectTransform rt;
            private Text label;
            private RectTransform fill;
            private Image fillImg;
            private Button tapButton;
            private Image tapCatcher;
            private string url;
            /// <summary>
            /// Mirrors the fill width in 0..1; SettleRoutine reads it to ease the bar from where
            /// the ramp left off.
            /// </summary>
            private float fraction;
            /// <summary>
            /// The one coroutine this chip is running; each new phase calls Stop first so that two
            /// routines never drive the same bar.
            /// </summary>
            private Coroutine routine;

            /// <summary>
            /// The chip starts empty and static; the caller has to call StartActive to begin the
            /// ramp.
            /// </summary>
            public static TxChip Spawn(Transform parent, Vector2 aMin, Vector2 aMax)
            {
                GameObject go = new("TxChip", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.anchorMin = aMin;
                rt.anchorMax = aMax;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                TxChip chip = go.AddComponent<TxChip>();
                chip.rt = rt;
                chip.BuildVisual();
                return chip;
            }

            private void BuildVisual()
            {
                group = gameObject.AddComponent<CanvasGroup>();
                group.alpha = 1f;
                // Not interactive and not blocking while in progress, so the chip does not swallow
                // clicks meant for the UI beneath; SetTappable flips these.
                group.interactable = false;
                group.blocksRaycasts = false;

                // Rounded panel backdrop, slightly larger than the chip.
                RectTransform backdrop = NewChild("Backdrop", transform, Vector2.zero, Vector2.one);
                // The backdrop extends 6 px left and right and 5 px above and below the chip.
                backdrop.offsetMin = new Vector2(-6, -5);
                backdrop.offsetMax = new Vector2(6, 5);
                Image bImg = backdrop.gameObject.AddComponent<Image>();
                bImg.sprite = UITheme.GetRoundedRect(16);
                bImg.type = Image.Type.Sliced;
                bImg.color = UITheme.BgPanel;
                bImg.raycastTarget = false;

                // Invisible tap target = whole chip; only link outcomes enable it.
                RectTransform tapRt = NewChild("TapCatcher", transform, Vector2.zero, Vector2.one);
                tapCatcher = tapRt.gameObject.AddComponent<Image>();
                // A fully transparent image gives the Button something to hit; its raycastTarget
                // stays off until SetTappable(true).
                tapCatcher.color = new Color(1, 1, 1, 0);
                tapCatcher.raycastTarget = false;
                tapButton = tapRt.gameObject.AddComponent<Button>();
                tapButton.transition = Selectable.Transition.None;
                tapButton.targetGraphic = tapCatcher;
                tapButton.interactable = false;
                tapButton.onClick.AddListener(() =>
                {
                    if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                        return;
                    Application.OpenURL(url);
                });

                label = UITheme.MakeText(transform, "Label", "", 13, TextAnchor.MiddleCenter,
                    UITheme.TextSecondary);
                RectTransform labelRt = label.GetComponent<RectTransform>();
                // The label takes the upper 60% of the chip, clear of the track at 12–34% height.
                labelRt.anchorMin = new Vector2(0.05f, 0.4f);
                labelRt.anchorMax = new Vector2(0.95f, 1f);
                labelRt.offsetMin = Vector2.zero;
                labelRt.offsetMax = Vector2.zero;
                // Best-fit text so two wrapped lines fit the short chip.
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 8;
                label.resizeTextMaxSize = 28;
                label.raycastTarget = false;

                // Track spans 22% of chip height; brighter fill against a lighter track.
                RectTransform track = NewChild("Track", transform,
                    new Vector2(0.05f, 0.12f), new Vector2(0.95f, 0.34f));
                Image trackImg = track.gameObject.AddComponent<Image>();
                trackImg.sprite = UITheme.GetRoundedRect(8);
                trackImg.type = Image.Type.Sliced;
                trackImg.color = UITheme.BgCardLocked;
                trackImg.raycastTarget = false;

                // Anchored at the track's left edge; SetFraction moves anchorMax.x, so the fill
                // width is that fraction of the track.
                fill = NewChild("Fill", track, new Vector2(0f, 0f), new Vector2(0f, 1f));
                fillImg = fill.gameObject.AddComponent<Image>();
                fillImg.sprite = UITheme.GetRoundedRect(8);
                fillImg.type = Image.Type.Sliced;
                fillImg.color = UITheme.AccentPrimary;
                fillImg.raycastTarget = false;

                SetFraction(0f);
            }

            private static RectTransform NewChild(string name, Transform parent, Vector2 aMin, Vector2 aMax)
            {
                GameObject go = new(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.anchorMin = aMin;
                rt.anchorMax = aMax;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                return rt;
            }

            public void StartActive()
            {
                fillImg.color = UITheme.AccentPrimary;
                SetFraction(0f);
                // Any earlier routine is stopped before the ramp restarts, so StartActive can be
                // called again on the same chip.
                Stop();
                routine = StartCoroutine(RunToHold());
            }

            // Wall-clock phase ramp: preparing → sending → confirming, advancing 12% → 45% → 90%,
            // with only the confirming span easing.
            private const float PREP_END_T = 0.4f;
            private const float SEND_END_T = 1.2f;
            private const float CONFIRM_END_T = 4.2f;
            private const float PREP_FRACTION = 0.12f;
            private const float SEND_FRACTION = 0.45f;
            private const float HOLD_FRACTION = 0.9f;

            /// <summary>
            /// Driven by wall-clock time: t=0.8 is in sending, 0.12 + 0.5×0.33 ≈ 0.285; t=2.7
            /// smooths f=0.5 to 0.5, 0.45 + 0.5×0.45 = 0.675; after 4.2 s it stays at 0.9. The loop
            /// never ends by itself and stops only via Stop or when the chip is destroyed.
            /// </summary>
            private IEnumerator RunToHold()
            {
                float t = 0f;
                while (true)
                {
                    // Unscaled time keeps the ramp moving while Time.timeScale is zero.
                    t += Time.unscaledDeltaTime;
                    string phaseLabel;
                    float target;

                    if (t < PREP_END_T)
                    {
                        phaseLabel = "Preparing transaction…";
                        target = Mathf.Lerp(0f, PREP_FRACTION, t / PREP_END_T);
                    }
                    else if (t < SEND_END_T)
                    {
                        phaseLabel = "Sending to Solana…";
                        target = Mathf.Lerp(PREP_FRACTION, SEND_FRACTION,
                            (t - PREP_END_T) / (SEND_END_T - PREP_END_T));
                    }
                    else if (t < CONFIRM_END_T)
                    {
                        phaseLabel = "Confirming on-chain…";
                        float f = (t - SEND_END_T) / (CONFIRM_END_T - SEND_END_T);
                        target = Mathf.Lerp(SEND_FRACTION, HOLD_FRACTION, Mathf.SmoothStep(0f, 1f, f));
                    }
                    else
                    {
                        phaseLabel = "Confirming on-chain…";
                        target = HOLD_FRACTION;
                    }

                    if (label != null)
                    {
                        label.text = phaseLabel;
                        label.color = UITheme.TextSecondary;
                    }

                    SetFraction(target);
                    yield return null;
                }
            }

            public void SettleInDock(string line, string newUrl, long preDust, long? confirmedNewDust,
                int slot, Vector4 dock, System.Action<int> freeSlot)
            {
                // url is stored before the routine starts, so both the tap handler and the
                // tappable check see the new link.
                url = newUrl;
                Stop();
                routine = StartCoroutine(SettleRoutine(line, preDust, confirmedNewDust, slot, dock, freeSlot));
            }

            // Glides the chip from its centre anchors into its dock slot, settles the balance, fills
            // and turns green, holds done, fades out, then returns the slot.
            private IEnumerator SettleRoutine(string line, long preDust, long? confirmedNewDust,
                int slot, Vector4 dock, System.Action<int> freeSlot)
            {
                // The bar jumps up to 0.9 if the ramp had not reached it, and is never moved
                // backwards.
                if (fraction < HOLD_FRACTION) SetFraction(HOLD_FRACTION);

                // The glide starts from the chip's current anchors, normally the centre ones.
                Vector2 fromMin = rt.anchorMin;
                Vector2 fromMax = rt.anchorMax;
                Vector2 toMin = new(dock.x, dock.y);
                Vector2 toMax = new(dock.z, dock.w);
                const float MOVE_DUR = 0.45f;
                const float FINISH_DUR = 0.3f;

                float t = 0f;
                while (t < MOVE_DUR)
                {
                    t += Time.unscaledDeltaTime;
                    // SmoothStep clamps its input, so the last frame lands at e=1; the assignment
                    // after the loop still pins the anchors exactly to the slot.
                    float e = Mathf.SmoothStep(0f, 1f, t / MOVE_DUR);
                    rt.anchorMin = Vector2.Lerp(fromMin, toMin, e);
                    rt.anchorMax = Vector2.Lerp(fromMax, toMax, e);
                    yield return null;
                }

                rt.anchorMin = toMin;
                rt.anchorMax = toMax;

                if (confirmedNewDust.HasValue)
                {
                    // Known payout → apply the on-chain tx result directly (no getBalance race).
                    if (WalletManager.Instance != null)
                        WalletManager.Instance.ApplyConfirmedCcoreDust(confirmedNewDust.Value);
                }
                else
                {
                    // Unknown outcome: poll the balance until it changes or the timeout passes.
                    const float SETTLE_TIMEOUT = 40f;
                    const float SETTLE_INTERVAL = 1.5f;
                    float waited = 0f;
                    while (waited < SETTLE_TIMEOUT)
                    {
                        if (WalletManager.Instance != null)
                            WalletManager.Instance.RefreshCcoreBalanceAsync(
                                force: true,
                                commitment: Commitment.Confirmed);

                        if (label != null)
                        {
                            label.text = "Confirming balance…";
                            // Alpha runs 0.6–1.0 but changes only once per poll, since waited
                            // advances in 1.5 s steps; at waited=0 it is 0.6.
                            float pulse = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(waited * 2.2f));
                            Color pc = UITheme.TextSecondary;
                            pc.a = pulse;
                            label.color = pc;
                        }

                        float interval = 0f;
                        while (interval < SETTLE_INTERVAL)
                        {
                            interval += Time.unscaledDeltaTime;
                            yield return null;
                        }

                        waited += SETTLE_INTERVAL;

                        // Without a WalletManager, now equals preDust, so the loop always runs to
                        // the timeout.
                        long now = WalletManager.Instance != null
                            ? WalletManager.Instance.CachedCcoreDust
                            : preDust;
                        // Any change from the pre-transaction balance counts as settled.
                        if (now != preDust)
                            break;
                    }
                }

                // Reached after a direct apply, a detected change or a timeout alike, so the chip
                // turns green in all three cases.
                fillImg.color = UITheme.AccentEmerald;
                // Any non-empty url makes the chip tappable and adds the tap hint; the click
                // handler applies its own https check.
                bool tappable = !string.IsNullOrEmpty(url);
                if (label != null)
                {
                    label.text = tappable ? $"{line} ✓ · tap" : $"{line} ✓";
                    label.color = UITheme.AccentEmerald;
                }

                SetTappable(tappable);

                float ft = 0f;
                // The fill eases from wherever it stands, at least 0.9, to full over 0.3 s.
                float fromF = fraction;
                while (ft < FINISH_DUR)
                {
                    ft += Time.unscaledDeltaTime;
                    SetFraction(Mathf.Lerp(fromF, 1f, ft / FINISH_DUR));
                    yield return null;
                }

                SetFraction(1f);
                const float DONE_HOLD = 3.5f;
                float hold = 0f;
                while (hold < DONE_HOLD)
                {
                    hold += Time.unscaledDeltaTime;
                    yield return null;
                }

                // The fade runs as a nested coroutine and finishes before the slot is freed, so a
                // new chip never glides into a slot that is still visibly occupied.
                yield return FadeOut();
                freeSlot?.Invoke(slot);
                Destroy(gameObject);
            }

            public void ShowFail(string line)
            {
                // The progress ramp is stopped; the chip stays at the centre with its current
                // fill, which is only recoloured.
                Stop();
                routine = StartCoroutine(FailRoutine(line));
            }

            private IEnumerator FailRoutine(string line)
            {
                fillImg.color = UITheme.AccentRed;
                if (label != null)
                {
                    label.text = line;
                    label.color = UITheme.AccentRed;
                }

                const float FAIL_HOLD = 5f;
                float hold = 0f;
                while (hold < FAIL_HOLD)
                {
                    hold += Time.unscaledDeltaTime;
                    yield return null;
                }

                yield return FadeOut();
                Destroy(gameObject);
            }

            private IEnumerator FadeOut()
            {
                // Taps are disabled first, so a fading chip cannot open its link.
                SetTappable(false);
                const float DUR = 0.35f;
                float f = 0f;
                // The fade starts from the current alpha and only lowers it; destroying the chip
                // is left to the callers.
                float start = group != null ? group.alpha : 1f;
                while (f < DUR)
                {
                    f += Time.unscaledDeltaTime;
                    if (group != null) group.alpha = Mathf.Lerp(start, 0f, f / DUR);
                    yield return null;
                }
            }

            /// <summary>
            /// Removes the chip at once, with no fade and no slot handling; it is only reached for
            /// the in-progress chip, which has not claimed a slot.
            /// </summary>
            public void Discard()
            {
                Stop();
                Destroy(gameObject);
            }

            private void Stop()
            {
                if (routine != null)
                {
                    StopCoroutine(routine);
                    routine = null;
                }
            }

            private void SetFraction(float f)
            {
                // Values are clamped, so 1.2 is stored as 1 and −0.1 as 0, and the fill never
                // overflows its track.
                fraction = Mathf.Clamp01(f);
                if (fill != null) fill.anchorMax = new Vector2(fraction, 1f);
            }

            private void SetTappable(bool on)
            {
                // All four flags change together; the button, its hit image and the CanvasGroup
                // each have to allow raycasts for a tap to register.
                if (tapButton != null) tapButton.interactable = on;
                if (tapCatcher != null) tapCatcher.raycastTarget = on;
                if (group != null)
                {
                    group.interactable = on;
                    group.blocksRaycasts = on;
                }
            }
        }
    }
}
