/*
 * Animates tapping a resource for mana. A coloured marker at the tapped resource grows, turns a
 * quarter, dims, sends a particle trail to the mana pool and ends with a pulse there. Both
 * positions come from the tracker's last snapshot, so the effect needs both the overlay and the
 * tracker and stops at once without either.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelraVex.Animation.Effects
{
    public class ManaTapAnim : MonoBehaviour
    {
        public IEnumerator Play(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            var particles = UIParticleManager.Instance;
            if (overlay == null || tracker == null) yield break;

            CardColor color = evt.manaColor;

            Vector3 resourcePos = tracker.LastSnapshot.resourceContainerPos;
            // Each resource index shifts the marker 22 units right, so index 3 lands 66 units past
            // the container; a negative index leaves it at the container position.
            if (evt.resourceIndex >= 0)
                resourcePos += Vector3.right * (evt.resourceIndex * 22f);
            Vector3 manaPoolPos = tracker.LastSnapshot.manaContainerPos;

            // Colours missing from the table fall back to yellow, and that same colour is reused
            // for the trail and the pool pulse.
            Color indicatorColor = ColorUtil.CardColors.ContainsKey(color) ? ColorUtil.CardColors[color] : Color.yellow;
            var indicator = overlay.CreateEffectPanel("TapIndicator", new Vector2(20, 20), indicatorColor);
            var rt = indicator.GetComponent<RectTransform>();
            rt.position = resourcePos;
            var cg = indicator.GetComponent<CanvasGroup>();

            yield return KeepsTween.Run(KeepsTween.ScaleTo(rt, 1.3f, 0.15f, KeepsTween.EaseOut));
            yield return KeepsTween.Run(KeepsTween.RotateTo(rt, new Vector3(0, 0, -90), 0.30f, KeepsTween.BounceOvershoot));
            yield return KeepsTween.Run(KeepsTween.FadeTo(cg, 0.5f, 0.15f));

            if (particles != null)
            {
                // Convert world positions to overlay-local coords
                Vector2 from = overlay.WorldToOverlay(resourcePos);
                Vector2 to = overlay.WorldToOverlay(manaPoolPos);
                particles.EmitManaTrail(from, to, indicatorColor, 20);
            }

            // Gives the trail half a second to travel before the pool reacts.
            yield return KeepsTween.Run(KeepsTween.Wait(0.50f));

            var poolPulse = overlay.CreateEffectPanel("ManaPoolPulse", new Vector2(30, 30), indicatorColor);
            var pulseRT = poolPulse.GetComponent<RectTransform>();
            pulseRT.position = manaPoolPos;
            var pulseCG = poolPulse.GetComponent<CanvasGroup>();

            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.ScaleTo(pulseRT, 2.0f, 0.3f, KeepsTween.EaseOut),
                KeepsTween.FadeTo(pulseCG, 0f, 0.3f)
            ));

            // The dimmed marker stays visible until the pulse has finished and is removed only
            // here.
            overlay.DestroyTemp(indicator);
            overlay.DestroyTemp(poolPulse);
        }
    }
}
