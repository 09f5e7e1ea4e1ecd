/*
 * Animates a hand after its cards change. The layout is rebuilt so each child sits at its new
 * spot, then each child is put back where it was and tweened to that spot. Children past the end
 * of oldPositions start at the deck position, transparent, and fly in while fading in. The
 * coroutine ends once every tween has finished.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelraVex.Animation.Effects
{
    public class HandFanAnim : MonoBehaviour
    {
        public void AnimateRedistribution(Transform handContent, List<Vector3> oldPositions, Vector3 deckPos)
        {
            if (handContent == null) return;
            StartCoroutine(RedistributeCoroutine(handContent, oldPositions, deckPos));
        }

        private IEnumerator RedistributeCoroutine(Transform handContent, List<Vector3> oldPositions, Vector3 deckPos)
        {
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(handContent.GetComponent<RectTransform>());
            yield return null;

            int childCount = handContent.childCount;
            var runs = new List<Coroutine>();

            for (int i = 0; i < childCount; i++)
            {
                var child = handContent.GetChild(i);
                var rt = child.GetComponent<RectTransform>();
                if (rt == null) continue;

                // finalPos must be read before the position is overwritten. oldPositions is
                // matched by child index, so with 3 old positions and 4 children, indices 0 to 2
                // slide and index 3 comes from the deck.
                Vector3 finalPos = rt.position;
                if (i < oldPositions.Count)
                {
                    rt.position = oldPositions[i];
                    runs.Add(KeepsTween.Run(KeepsTween.MoveWorldTo(rt, finalPos, 0.3f, KeepsTween.EaseOutCubic)));
                }
                else
                {
                    rt.position = deckPos;
                    var cg = child.GetComponent<CanvasGroup>();
                    if (cg == null) cg = child.gameObject.AddComponent<CanvasGroup>();
                    cg.alpha = 0f;
                    runs.Add(KeepsTween.Run(KeepsTween.Parallel(
                        KeepsTween.MoveWorldTo(rt, finalPos, 0.4f, KeepsTween.EaseOutExpo),
                        KeepsTween.FadeTo(cg, 1f, 0.3f)
                    )));
                }
            }

            // All tweens were started in the loop and run together. Yielding on each in turn
            // finishes when the last one does.
            foreach (var run in runs) yield return run;
        }
    }
}
