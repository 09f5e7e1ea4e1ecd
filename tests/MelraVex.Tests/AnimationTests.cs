using System.Collections.Generic;
using MelraVex.Animation;
using UnityEngine;
using Xunit;

namespace MelraVex.Tests
{
    /// <summary>Game events play one after another on the overlay before the board is rebuilt.</summary>
    public class AnimationTests : GameTest
    {
        [Fact]
        public void CombatAndDraw_PlayOnTheOverlay_ThenTheBoardShowsTheNewState()
        {
            KeepsTween.GlobalSpeed = 4f;
            Gm.ShowDeckSelection();       // no saved decks: the test game starts at once
            Do("wait 0");
            var overlay = AnimationOverlay.Instance.Root;
            Gm.player1.lanes[0].Add(new CardInstance(CardDatabase.GetAllCards().Find(c => c.name == "Sellsword"), 0));
            Do("wait 0");

            Gm.AdvancePhase();            // Upkeep -> Attack
            Gm.DeclareAttacker(1, 0, 0);
            Gm.AdvancePhase();            // no blockers: combat on the keep, then Build
            Gm.AdvancePhase();            // End: player 2 draws, Upkeep
            Assert.Contains("Player 1's turn", Screen());

            var seen = new HashSet<string>();
            for (float t = 0; AnimationManager.Instance.IsAnimating && t < 20f; t += Time.deltaTime)
            {
                Host.Frame();
                foreach (Transform child in overlay) seen.Add(child.name);
            }
            Assert.Contains("Army_Sellsword", seen);   // the attacker's strike
            Assert.Contains("EffectText", seen);       // the keep's damage number
            Assert.Contains("HiddenCard", seen);       // the drawn card leaving the deck

            Do("wait 1");
            Assert.Equal(0, overlay.childCount);
            string screen = Screen();
            Assert.Contains("Player 2's turn", screen);
            Assert.Contains("Player 2 - Deck: 22", screen);
            Assert.Contains("<Army Logistics 13/15", screen);
        }

        [Fact]
        public void RefreshDuringTheLastAnimation_Waits_VictoryDarkensTheScreen()
        {
            KeepsTween.GlobalSpeed = 4f;
            Gm.ShowDeckSelection();
            Do("wait 0");
            var overlay = AnimationOverlay.Instance.Root;
            Gm.player1.resourceToken = true;
            string card = $"<{Gm.player1.hand[0].name} ";
            int Shown() => Screen().Split(card).Length;
            int shown = Shown();

            Gm.PlayResource(1, 0);        // one event: its animation starts with the queue empty
            Host.Frame();
            Assert.True(AnimationManager.Instance.IsAnimating);
            Gm.UseResourceToken(1, CardColor.Macht);   // a change with no event of its own
            Assert.Equal(shown, Shown());               // the board waits for the animation
            Do("wait 2");
            Assert.Equal(shown - 1, Shown());

            Gm.player2.keeps[0].currentHealth = 0;
            Gm.player2.keeps[1].currentHealth = 0;
            Gm.player2.destroyedKeeps = 2;
            Gm.AdvancePhase();            // Upkeep -> Build
            Gm.AdvancePhase();            // the win is found as the turn ends
            float darkest = 0;
            for (float t = 0; AnimationManager.Instance.IsAnimating && t < 20f; t += Time.deltaTime)
            {
                Host.Frame();
                foreach (Transform child in overlay)
                    if (child.name == "FullScreenOverlay")
                        darkest = Mathf.Max(darkest, child.GetComponent<UnityEngine.UI.Image>().color.a * child.GetComponent<CanvasGroup>().alpha);
            }
            Assert.Equal(0.85f, darkest, 2);
        }

        public override void Dispose()
        {
            KeepsTween.GlobalSpeed = 1f;
            base.Dispose();
        }
    }
}
