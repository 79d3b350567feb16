using UnityEngine;
using UnityEngine.UI;

namespace Game.View.Audio
{
    // The small LED in the top-right corner that shows server traffic: it flashes amber when a
    // request goes out and blue when the answer comes back, rests dim green while the server is
    // reachable and red while it is not. It appears with the first server call.
    public static class NetworkIndicator
    {
        private const float PulseSeconds = 0.25f;
        private const float LedSize = 14f;
        private const float Margin = 12f;

        private static readonly Color OnlineColor = new Color(0.3f, 0.8f, 0.4f, 0.55f);
        private static readonly Color OfflineColor = new Color(0.95f, 0.25f, 0.2f, 1f);
        private static readonly Color UploadColor = new Color(1f, 0.75f, 0.2f, 1f);
        private static readonly Color DownloadColor = new Color(0.3f, 0.8f, 1f, 1f);

        private static Led led;

        public static void PulseUpload()
        {
            GetLed().Pulse(UploadColor);
        }

        public static void PulseDownload()
        {
            GetLed().Pulse(DownloadColor);
        }

        public static void SetOffline(bool offline)
        {
            GetLed().offline = offline;
        }

        private static Led GetLed()
        {
            if (led != null) return led;

            // Its own top-most overlay canvas, kept across scene loads like the connection it shows.
            GameObject root = new GameObject("NetworkIndicator", typeof(RectTransform));
            Object.DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;

            GameObject dot = new GameObject("Led", typeof(RectTransform));
            dot.transform.SetParent(root.transform, false);
            RectTransform rt = dot.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.one;
            rt.anchorMax = Vector2.one;
            rt.pivot = Vector2.one;
            rt.anchoredPosition = new Vector2(-Margin, -Margin);
            rt.sizeDelta = new Vector2(LedSize, LedSize);
            Image image = dot.AddComponent<Image>();
            image.sprite = UITheme.GetRoundedRect(Mathf.RoundToInt(LedSize * 0.5f));
            image.type = Image.Type.Sliced;
            image.color = OnlineColor;
            image.raycastTarget = false;

            led = root.AddComponent<Led>();
            led.image = image;
            return led;
        }

        private sealed class Led : MonoBehaviour
        {
            public Image image;
            public bool offline;

            private Color flash;
            private float flashLeft;

            public void Pulse(Color color)
            {
                flash = color;
                flashLeft = PulseSeconds;
            }

            private void Update()
            {
                Color rest = offline ? OfflineColor : OnlineColor;
                // Unscaled: traffic happens in paused menus too.
                flashLeft = Mathf.Max(0f, flashLeft - Time.unscaledDeltaTime);
                image.color = Color.Lerp(rest, flash, flashLeft / PulseSeconds);
            }
        }
    }
}
