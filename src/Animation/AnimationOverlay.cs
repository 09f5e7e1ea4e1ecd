using UnityEngine;
using UnityEngine.UI;
using MelraVex.UI;

namespace MelraVex.Animation
{
    /// <summary>
    /// Manages the top-level Canvas for animation overlays.
    /// This canvas renders above everything else including game UI and NetworkOverlay.
    /// </summary>
    public class AnimationOverlay : MonoBehaviour
    {
        private static AnimationOverlay _instance;
        public static AnimationOverlay Instance => _instance;

        private Canvas overlayCanvas;
        private CanvasScaler scaler;
        private RectTransform canvasRT;

        public RectTransform CanvasRT => canvasRT;
        public Transform Root => overlayCanvas.transform;

        public void Initialize()
        {
            _instance = this;

            // Create overlay canvas as child of this GameObject
            var canvasGo = new GameObject("AnimOverlayCanvas");
            canvasGo.transform.SetParent(transform, false);

            overlayCanvas = canvasGo.AddComponent<Canvas>();
            overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 10 draws above canvases left at the default 0.
            overlayCanvas.sortingOrder = 10; // Above NetworkOverlay (default 0)

            scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // 0.5 blends width and height matching equally against the 1920x1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            // The raycaster lets overlay elements block clicks; effect panels turn raycastTarget
            // off so they do not.
            canvasGo.AddComponent<GraphicRaycaster>();

            canvasRT = canvasGo.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Create a hand card from CardRenderer and parent to overlay.
        /// </summary>
        public GameObject CreateTempHandCard(CardData card, Vector3 worldPos)
        {
            var go = CardRenderer.CreateHandCard(card, overlayCanvas.transform);
            var rt = go.GetComponent<RectTransform>();
            rt.position = worldPos;

            // Remove Button component (we don't need click handling in animations)
            var btn = go.GetComponent<Button>();
            if (btn != null) Destroy(btn);

            // Every temp object gets a CanvasGroup so effects can fade alpha uniformly.
            EnsureCanvasGroup(go);
            return go;
        }

        /// <summary>
        /// Create a board card from CardRenderer and parent to overlay.
        /// </summary>
        public GameObject CreateTempBoardArmy(CardInstance army, Vector3 worldPos)
        {
            var go = CardRenderer.CreateBoardArmy(army, overlayCanvas.transform);
            var rt = go.GetComponent<RectTransform>();
            rt.position = worldPos;

            var btn = go.GetComponent<Button>();
            if (btn != null) Destroy(btn);

            EnsureCanvasGroup(go);
            return go;
        }

        /// <summary>
        /// Create a face-down card back.
        /// </summary>
        public GameObject CreateTempHiddenCard(Vector3 worldPos)
        {
            var go = CardRenderer.CreateHiddenCard(overlayCanvas.transform);
            var rt = go.GetComponent<RectTransform>();
            rt.position = worldPos;
            EnsureCanvasGroup(go);
            return go;
        }

        /// <summary>
        /// Create a raw UI panel for effects (glow, flash, particles).
        /// </summary>
        public GameObject CreateEffectPanel(string name, Vector2 size, Color color)
        {
            var go = CardRenderer.CreatePanel(overlayCanvas.transform, name, size);
            go.GetComponent<Image>().color = color;
            go.GetComponent<Image>().raycastTarget = false;
            EnsureCanvasGroup(go);
            return go;
        }

        /// <summary>
        /// Create a text element for damage numbers / floating text.
        /// </summary>
        public GameObject CreateEffectText(string text, int fontSize, Color color, FontStyle style = FontStyle.Bold)
        {
            var go = CardRenderer.CreateText(overlayCanvas.transform, "EffectText",
                text, fontSize, color, TextAnchor.MiddleCenter, style);
            EnsureCanvasGroup(go);
            return go;
        }

        /// <summary>
        /// Create a full-screen overlay for victory/defeat effects.
        /// </summary>
        public GameObject CreateFullScreenOverlay(Color color)
        {
            // Zero size is fine because stretched anchors with zero offsets fill the whole canvas.
            var go = CardRenderer.CreatePanel(overlayCanvas.transform, "FullScreenOverlay", Vector2.zero);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            go.GetComponent<Image>().color = color;
            go.GetComponent<Image>().raycastTarget = false;
            EnsureCanvasGroup(go);
            return go;
        }

        public void DestroyTemp(GameObject go)
        {
            if (go != null) Destroy(go);
        }

        public void ClearAll()
        {
            // Iterated backwards; Destroy is deferred to end of frame, so childCount still
            // includes them during this loop.
            for (int i = overlayCanvas.transform.childCount - 1; i >= 0; i--)
                Destroy(overlayCanvas.transform.GetChild(i).gameObject);
        }

        /// <summary>
        /// Convert a world position to overlay-local position.
        /// </summary>
        public Vector2 WorldToOverlay(Vector3 worldPos)
        {
            // Null camera is correct for a ScreenSpaceOverlay canvas, where world and screen space
            // coincide.
            Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(null, worldPos);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRT, screenPos, null, out Vector2 localPos);
            return localPos;
        }

        private void EnsureCanvasGroup(GameObject go)
        {
            if (go.GetComponent<CanvasGroup>() == null)
                go.AddComponent<CanvasGroup>();
        }
    }
}
