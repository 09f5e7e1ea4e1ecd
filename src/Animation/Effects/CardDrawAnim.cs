using System.Collections;
using UnityEngine;

namespace MelraVex.Animation.Effects
{
    /// <summary>
    /// Flies a card from the drawing player's deck pile to the end of their hand; the temporary
    /// card is removed before the routine ends.
    /// </summary>
    public class CardDrawAnim : MonoBehaviour
    {
        public IEnumerator Play(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            if (overlay == null || tracker == null) yield break;

            int pn = evt.playerNum;
            Vector3 deckPos = tracker.GetDeckPos(pn);
            // The drawn card has no slot in the last snapshot yet, so the index past the end falls
            // back to the last card in the hand, or to the deck when the hand is empty.
            var handPositions = pn == 1 ? tracker.LastSnapshot.p1HandPositions : tracker.LastSnapshot.p2HandPositions;
            Vector3 handPos = tracker.GetHandCardPos(pn, handPositions.Count);
            Vector3 midPos = Vector3.Lerp(deckPos, handPos, 0.5f);

            // The face is turned up only for a hand the board shows face up: online only the own
            // hand, locally player 1's, and player 2's in test mode.
            var gm = GameManager.Instance;
            bool faceUp = gm.mode == GameManager.GameMode.Online
                ? gm.myPlayerNum == pn
                : pn == 1 || gm.testMode;

            // The card leaves the deck face down.
            var tempCard = overlay.CreateTempHiddenCard(deckPos);
            var rt = tempCard.GetComponent<RectTransform>();
            var cg = tempCard.GetComponent<CanvasGroup>();
            rt.localScale = Vector3.one * 0.8f;

            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.MoveWorldTo(rt, midPos, 0.2f, KeepsTween.EaseOut),
                KeepsTween.ScaleTo(rt, 1f, 0.2f, KeepsTween.EaseOut)
            ));

            if (faceUp)
            {
                // Flip: the back narrows to nothing, then the face widens from nothing.
                yield return KeepsTween.Run(KeepsTween.ScaleTo(rt, new Vector3(0f, 1f, 1f), 0.1f, KeepsTween.EaseIn));
                overlay.DestroyTemp(tempCard);
                tempCard = overlay.CreateTempHandCard(evt.card, midPos);
                rt = tempCard.GetComponent<RectTransform>();
                cg = tempCard.GetComponent<CanvasGroup>();
                rt.localScale = new Vector3(0f, 1f, 1f);
                yield return KeepsTween.Run(KeepsTween.ScaleTo(rt, Vector3.one, 0.1f, KeepsTween.EaseOut));
            }

            yield return KeepsTween.Run(KeepsTween.MoveWorldTo(rt, handPos, 0.25f, KeepsTween.EaseOutExpo));

            // A short fade hands over to the real card that the board refresh puts in the hand.
            yield return KeepsTween.Run(KeepsTween.FadeTo(cg, 0f, 0.1f));

            overlay.DestroyTemp(tempCard);
        }
    }
}
