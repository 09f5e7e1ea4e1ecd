/*
 * Shows short messages in a banner at the top of the screen that fades out after a delay. Awake
 * registers the component as GameManager's toast and builds its own overlay canvas, panel and
 * text. Show sets the text, makes the panel fully visible and restarts the hide timer. HideAfter
 * waits, fades the panel out over 0.3 seconds and then deactivates it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.UI
{
    public class ToastUI : MonoBehaviour
    {
        private Canvas canvas;
        private GameObject toastPanel;
        private Text toastText;
        private CanvasGroup canvasGroup;
        private Coroutine hideCoroutine;

        private void Awake()
        {
            // GameManager.Instance must already exist when this Awake runs.
            GameManager.Instance.toast = this;
            BuildUI();
        }

        private void BuildUI()
        {
            var canvasObj = new GameObject("ToastCanvas");
            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 100 draws this canvas above screen-space overlay canvases with a lower
            // order.
            canvas.sortingOrder = 100;
            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Width and height are weighted equally when scaling against the 1920×1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            // Panel for toast
            toastPanel = CardRenderer.CreatePanel(canvas.transform, "Toast", new Vector2(500, 50));
            toastPanel.GetComponent<Image>().color = new Color(0.15f, 0.08f, 0.08f, 0.95f);
            CardRenderer.AddOutline(toastPanel, new Color(0.8f, 0.2f, 0.2f), 2f);

            var panelRect = toastPanel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 1f);
            panelRect.anchorMax = new Vector2(0.5f, 1f);
            panelRect.pivot = new Vector2(0.5f, 1f);
            // Anchored and pivoted at the top centre, so the panel hangs 20 units below the top
            // edge.
            panelRect.anchoredPosition = new Vector2(0, -20);

            var textGO = CardRenderer.CreateText(toastPanel.transform, "Text", "",
                16, new Color(0.95f, 0.8f, 0.8f), TextAnchor.MiddleCenter, FontStyle.Normal);
            var textRect = textGO.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // The text fills the panel, less 16 units of padding on the left and right.
            textRect.offsetMin = new Vector2(16, 0);
            textRect.offsetMax = new Vector2(-16, 0);

            toastText = textGO.GetComponent<Text>();

            // Canvas group for fade
            canvasGroup = toastPanel.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;

            toastPanel.SetActive(false);
        }

        public void Show(string message, float duration = 3f)
        {
            // Stopping the running hide first gives a new message its full duration instead of the
            // time the previous one had left.
            if (hideCoroutine != null)
                StopCoroutine(hideCoroutine);

            toastText.text = message;
            toastPanel.SetActive(true);
            canvasGroup.alpha = 1f;
            hideCoroutine = StartCoroutine(HideAfter(duration));
        }

        private IEnumerator HideAfter(float duration)
        {
            // WaitForSeconds and Time.deltaTime both use scaled time, so a timeScale of 0 also
            // holds the toast on screen.
            yield return new WaitForSeconds(duration);

            // Fade out
            float fadeTime = 0.3f;
            float elapsed = 0f;
            while (elapsed < fadeTime)
            {
                elapsed += Time.deltaTime;
                // Alpha falls linearly, so 0.15 seconds into the fade it is 0.5.
                canvasGroup.alpha = 1f - (elapsed / fadeTime);
                yield return null;
            }

            toastPanel.SetActive(false);
            canvasGroup.alpha = 0f;
        }

        private void OnDestroy()
        {
            // The canvas is a separate root object, not a child of this one, so it is destroyed
            // explicitly.
            if (canvas != null)
                Destroy(canvas.gameObject);
        }
    }
}
