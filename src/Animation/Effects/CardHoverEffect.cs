/*
 * Makes a UI card react to the pointer: entering turns on an outline and starts growing the card,
 * leaving lets it shrink back, and a click emits a particle burst at the card. The enter and exit
 * handlers only set isHovering. LateUpdate eases hoverT toward that flag each frame, derives the
 * scale from it, and hides the outline once the card is back to size. ResetHover, which also runs
 * on disable, snaps everything back at once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.Animation.Effects
{
    public class CardHoverEffect : MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler,
        UnityEngine.EventSystems.IPointerClickHandler
    {
        private static readonly float HoverScale = 1.2f;
        private static readonly float AnimSpeed = 8f;

        private RectTransform rt;
        private bool isHovering;
        private float hoverT;
        private Outline glowOutline;

        /// <summary>
        /// Finds the RectTransform on first use and caches it in rt.
        /// </summary>
        private RectTransform RT
        {
            get
            {
                if (rt == null) rt = GetComponent<RectTransform>();
                return rt;
            }
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Hover is ignored while AnimationManager reports an animation running. The outline
            // component is added once and after that only toggled.
            if (AnimationManager.Instance != null && AnimationManager.Instance.IsAnimating) return;
            isHovering = true;
            if (glowOutline == null)
            {
                glowOutline = gameObject.AddComponent<Outline>();
                glowOutline.effectColor = new Color(1f, 0.84f, 0f, 0.7f);
                glowOutline.effectDistance = new Vector2(3f, -3f);
            }
            glowOutline.enabled = true;
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            isHovering = false;
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (RT != null)
            {
                var particles = UIParticleManager.Instance;
                if (particles != null)
                {
                    var overlay = AnimationOverlay.Instance;
                    if (overlay != null)
                    {
                        Vector2 pos = overlay.WorldToOverlay(RT.position);
                        particles.EmitBurst(pos, ColorUtil.GoldAccent, 12);
                    }
                }
            }
        }

        private void LateUpdate()
        {
            float target = isHovering ? 1f : 0f;
            if (Mathf.Approximately(hoverT, target)) return;
            // The 0.05 floor keeps the ease moving even when deltaTime is tiny. At 60 fps the step
            // is about 0.133, so a full grow takes about 8 frames. Scale is Lerp(1, 1.2, hoverT),
            // for example 1.1 at hoverT 0.5.
            float step = Mathf.Max(Time.deltaTime * AnimSpeed, 0.05f);
            hoverT = Mathf.MoveTowards(hoverT, target, step);

            if (hoverT > 0.001f)
            {
                float currentScale = Mathf.Lerp(1f, HoverScale, hoverT);
                RT.localScale = new Vector3(currentScale, currentScale, 1f);
            }
            else
            {
                // Once hoverT is back near zero, the scale is set to exactly 1, the outline is
                // hidden and hoverT is zeroed, so the next frame's Approximately check returns
                // early.
                RT.localScale = Vector3.one;
                if (glowOutline != null) glowOutline.enabled = false;
                hoverT = 0f;
            }
        }

        public void ResetHover()
        {
            isHovering = false;
            hoverT = 0f;
            if (RT != null) RT.localScale = Vector3.one;
            if (glowOutline != null) glowOutline.enabled = false;
        }

        private void OnDisable()
        {
            // Without this, disabling the card mid-hover would leave it enlarged with its outline
            // on.
            ResetHover();
        }
    }
}
