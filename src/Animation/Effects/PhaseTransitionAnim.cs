/*
 * Shows the name of the new phase on a centred, gold-outlined banner that opens sideways, holds,
 * and closes again before it is destroyed. The opening and closing are stepped frame by frame
 * instead of through tween calls. Their durations are divided by KeepsTween.GlobalSpeed, so they
 * follow the same speed setting as the tweened hold between them.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.Animation.Effects
{
    public class PhaseTransitionAnim : MonoBehaviour
    {
        public IEnumerator Play(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var particles = UIParticleManager.Instance;
            if (overlay == null) yield break;

            string phaseName = GetPhaseName(evt.toPhase);

            var banner = overlay.CreateEffectPanel("PhaseBanner", new Vector2(400, 60), ColorUtil.OverlayBg);
            var bannerRT = banner.GetComponent<RectTransform>();
            bannerRT.anchorMin = new Vector2(0.5f, 0.5f);
            bannerRT.anchorMax = new Vector2(0.5f, 0.5f);
            bannerRT.pivot = new Vector2(0.5f, 0.5f);
            bannerRT.anchoredPosition = Vector2.zero;
            MelraVex.UI.CardRenderer.AddOutline(banner, ColorUtil.GoldAccent, 3f);

            var textGO = MelraVex.UI.CardRenderer.CreateText(banner.transform, "PhaseText",
                phaseName, 24, ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold);
            var textRT = textGO.GetComponent<RectTransform>();
            // Stretching the text over the whole banner with zero offsets lets MiddleCenter
            // alignment centre the label on it.
            textRT.anchorMin = Vector2.zero;
            textRT.anchorMax = Vector2.one;
            textRT.offsetMin = Vector2.zero;
            textRT.offsetMax = Vector2.zero;

            var cg = banner.GetComponent<CanvasGroup>();
            cg.alpha = 0f;
            // The banner starts invisible and at zero width; only X is scaled, so it opens
            // sideways without changing height.
            bannerRT.localScale = new Vector3(0, 1, 1);

            // Anim 1: ease-out over 105ms
            float duration1 = 0.105f / KeepsTween.GlobalSpeed;
            float elapsed = 0f;
            while (elapsed < duration1)
            {
                elapsed += Time.deltaTime;
                // Clamping holds t at 1 on the last frame even when deltaTime overshoots; at
                // GlobalSpeed 1.5 this phase lasts 0.105 / 1.5 = 0.07 s.
                float t = Mathf.Clamp01(elapsed / duration1);
                float eased = KeepsTween.EaseOutExpo.Evaluate(t);
                bannerRT.localScale = new Vector3(eased, 1, 1);
                cg.alpha = eased;
                yield return null;
            }
            // Snaps to the exact end state so the hold does not depend on where the curve's last
            // frame landed.
            bannerRT.localScale = Vector3.one;
            cg.alpha = 1f;

            if (particles != null)
                particles.EmitSparks(Vector2.zero, ColorUtil.GoldAccent, 10);

            // Anim 2: hold for 490ms for legibility
            yield return KeepsTween.Run(KeepsTween.Wait(0.49f));

            // Anim 3: accelerating exit over 105ms
            float duration2 = 0.105f / KeepsTween.GlobalSpeed;
            elapsed = 0f;
            while (elapsed < duration2)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration2);
                float eased = KeepsTween.EaseIn.Evaluate(t);
                // This mirrors the opening: width and alpha both fall from 1 as the eased value
                // rises.
                bannerRT.localScale = new Vector3(1 - eased, 1, 1);
                cg.alpha = 1 - eased;
                yield return null;
            }

            overlay.DestroyTemp(banner);
        }

        /// <summary>
        /// A display name in ColorUtil.PhaseNames, keyed by the enum's name, comes first; otherwise
        /// the switch gives a plain English name, and values it does not list fall back to
        /// ToString.
        /// </summary>
        private string GetPhaseName(GamePhase phase)
        {
            if (ColorUtil.PhaseNames.ContainsKey(phase.ToString()))
                return ColorUtil.PhaseNames[phase.ToString()];
            switch (phase)
            {
                case GamePhase.Draw: return "Draw";
                case GamePhase.Upkeep: return "Upkeep";
                case GamePhase.Attack: return "Attack";
                case GamePhase.Block: return "Block";
                case GamePhase.Damage: return "Damage";
                case GamePhase.Build: return "Build";
                case GamePhase.End: return "End";
                default: return phase.ToString();
            }
        }
    }
}
