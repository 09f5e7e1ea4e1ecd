/*
 * Shows a card leaving the hand. Each public coroutine creates a temporary copy of the card at its
 * hand slot through AnimationOverlay, tweens it with KeepsTween and destroys it at the end.
 * Positions come from PositionTracker and its LastSnapshot. A missing overlay or tracker ends the
 * coroutine before anything is created, while a missing UIParticleManager only drops the
 * particles. Play lands a card in a lane, PlaySpell shows it at screen center and then sends it to
 * the graveyard, and PlayResource shrinks it into the resource container.
 */
using System.Collections;
using UnityEngine;

namespace MelraVex.Animation.Effects
{
    public class CardPlayAnim : MonoBehaviour
    {
        public IEnumerator Play(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            var particles = UIParticleManager.Instance;
            if (overlay == null || tracker == null) yield break;

            CardData card = evt.card;
            int pn = evt.playerNum;
            int hi = evt.handIndex;
            int lane = evt.lane;

            Vector3 fromPos = tracker.GetHandCardPos(pn, hi);
            Vector3 targetPos = tracker.GetLaneCenter(pn, lane);

            // adjust target for army
            var armyPositions = pn == 1 ? tracker.LastSnapshot.p1ArmyPositions : tracker.LastSnapshot.p2ArmyPositions;
            // If the lane already holds army units, the card lands 50 units past the last one
            // instead of at the lane center: downward for player 1, upward for player 2. For
            // example, a last unit at (400, 300) for player 1 gives a target of (400, 250). Lanes
            // outside 0 to 2, and empty lanes, keep the lane center.
            if (lane >= 0 && lane < 3 && armyPositions[lane] != null && armyPositions[lane].Length > 0)
            {
                Vector3 lastArmyPos = armyPositions[lane][armyPositions[lane].Length - 1];
                Vector3 offset = pn == 1 ? Vector3.down * 50 : Vector3.up * 50;
                targetPos = lastArmyPos + offset;
            }

            var tempCard = overlay.CreateTempHandCard(card, fromPos);
            var rt = tempCard.GetComponent<RectTransform>();

            // First beat: the card lifts 30 units above its slot and grows to 1.15, both over 0.3
            // s in parallel.
            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.ScaleTo(rt, 1.15f, 0.3f, KeepsTween.EaseOut),
                KeepsTween.MoveWorldTo(rt, fromPos + Vector3.up * 30f, 0.3f, KeepsTween.EaseOut)
            ));

            if (particles != null)
            {
                Vector2 overlayPos = overlay.WorldToOverlay(rt.position);
                particles.EmitRising(overlayPos, ColorUtil.CardColors[card.primaryColor], 15, 60f);
            }

            // A short hold after the rising particles, before the card flies to its target.
            yield return KeepsTween.Run(KeepsTween.Wait(0.2f));

            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.MoveWorldTo(rt, targetPos, 0.35f, KeepsTween.EaseOutExpo),
                KeepsTween.ScaleTo(rt, 1.2f, 0.35f, KeepsTween.EaseOutExpo)
            ));

            // The landing point is read from the card after the move and converted to overlay
            // coordinates. The summon ring and the burst both use it.
            Vector2 landOverlayPos = overlay.WorldToOverlay(rt.position);
            // The ring runs as its own coroutine, so it keeps expanding while the settle and flash
            // below go on.
            CreateSummonRing(landOverlayPos, ColorUtil.CardColors[card.primaryColor]);
            if (particles != null)
            {
                particles.EmitBurst(landOverlayPos, ColorUtil.CardColors[card.primaryColor], 25);
            }

            // Settles from the landing scale of 1.2: first down to 1.05, then to 1, each over 0.15
            // s, one after the other.
            yield return KeepsTween.Run(KeepsTween.Sequence(
                KeepsTween.ScaleTo(rt, 1.05f, 0.15f, KeepsTween.EaseOut),
                KeepsTween.ScaleTo(rt, 1f, 0.15f, KeepsTween.EaseInOut)
            ));

            // A faint white full-screen flash fades out before the temporary card is removed, so
            // the card stays visible during the flash.
            var flash = overlay.CreateFullScreenOverlay(new Color(1f, 1f, 1f, 0.15f));
            var flashCg = flash.GetComponent<CanvasGroup>();
            yield return KeepsTween.Run(KeepsTween.FadeTo(flashCg, 0f, 0.3f));
            overlay.DestroyTemp(flash);

            overlay.DestroyTemp(tempCard);
        }

        public IEnumerator PlaySpell(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            var particles = UIParticleManager.Instance;
            if (overlay == null || tracker == null) yield break;

            CardData card = evt.card;
            int pn = evt.playerNum;
            int hi = evt.handIndex;

            Vector3 fromPos = tracker.GetHandCardPos(pn, hi);
            Vector3 centerPos = tracker.LastSnapshot.screenCenter;
            Vector3 graveyardPos = tracker.GetGraveyardPos(pn);

            var tempCard = overlay.CreateTempHandCard(card, fromPos);
            var rt = tempCard.GetComponent<RectTransform>();
            var cg = tempCard.GetComponent<CanvasGroup>();

            // The spell card grows to 1.3 while flying to the snapshot's screen center, and then
            // bursts 30 particles there.
            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.ScaleTo(rt, 1.3f, 0.3f, KeepsTween.EaseOut),
                KeepsTween.MoveWorldTo(rt, centerPos, 0.3f, KeepsTween.EaseOutExpo)
            ));

            if (particles != null)
            {
                Vector2 overlayPos = overlay.WorldToOverlay(rt.position);
                particles.EmitBurst(overlayPos, ColorUtil.CardColors[card.primaryColor], 30);
            }

            // The flash takes the card's primary color at alpha 0.2. It holds for 0.4 s and then
            // fades over 0.3 s, while the card waits at the center.
            var flash = overlay.CreateFullScreenOverlay(new Color(ColorUtil.CardColors[card.primaryColor].r, ColorUtil.CardColors[card.primaryColor].g, ColorUtil.CardColors[card.primaryColor].b, 0.2f));
            var flashCg = flash.GetComponent<CanvasGroup>();

            yield return KeepsTween.Run(KeepsTween.Wait(0.4f));
            yield return KeepsTween.Run(KeepsTween.FadeTo(flashCg, 0f, 0.3f));
            overlay.DestroyTemp(flash);

            // Moving, shrinking to half size and fading all take the same 0.4 s, so the card is
            // invisible when it reaches the graveyard and is destroyed.
            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.MoveWorldTo(rt, graveyardPos, 0.4f, KeepsTween.EaseOutExpo),
                KeepsTween.ScaleTo(rt, 0.5f, 0.4f, KeepsTween.EaseOut),
                KeepsTween.FadeTo(cg, 0f, 0.4f)
            ));

            overlay.DestroyTemp(tempCard);
        }

        public IEnumerator PlayResource(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            if (overlay == null || tracker == null) yield break;

            CardData card = evt.card;
            int pn = evt.playerNum;
            int hi = evt.handIndex;

            Vector3 fromPos = tracker.GetHandCardPos(pn, hi);
            Vector3 containerPos = tracker.LastSnapshot.resourceContainerPos;

            var tempCard = overlay.CreateTempHandCard(card, fromPos);
            var rt = tempCard.GetComponent<RectTransform>();
            var cg = tempCard.GetComponent<CanvasGroup>();

            // Moving, shrinking to 0.3 and fading run together over 0.4 s. There is no lift or
            // hold, so this is the shortest of the three animations.
            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.MoveWorldTo(rt, containerPos, 0.4f, KeepsTween.EaseOutExpo),
                KeepsTween.ScaleTo(rt, 0.3f, 0.4f, KeepsTween.EaseOut),
                KeepsTween.FadeTo(cg, 0f, 0.4f)
            ));

            overlay.DestroyTemp(tempCard);
        }

        /// <summary>
        /// Starts the ring on this component instead of yielding on it, so Play does not wait out
        /// the 0.6 s ring.
        /// </summary>
        private void CreateSummonRing(Vector2 pos, Color color)
        {
            StartCoroutine(SummonRingCoroutine(pos, color));
        }

        private IEnumerator SummonRingCoroutine(Vector2 pos, Color color)
        {
            var overlay = AnimationOverlay.Instance;
            if (overlay == null) yield break;

            // A 20×20 panel at 0.6 alpha. Scaling it by 8 over 0.6 s grows it to about 160×160
            // while it fades to zero, and then it is destroyed.
            var ring = overlay.CreateEffectPanel("SummonRing",
                new Vector2(20, 20), new Color(color.r, color.g, color.b, 0.6f));
            var rt = ring.GetComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.pivot = new Vector2(0.5f, 0.5f);

            var cg = ring.GetComponent<CanvasGroup>();

            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.ScaleTo(rt, 8f, 0.6f, KeepsTween.EaseOut),
                KeepsTween.FadeTo(cg, 0f, 0.6f)
            ));

            overlay.DestroyTemp(ring);
        }
    }
}
