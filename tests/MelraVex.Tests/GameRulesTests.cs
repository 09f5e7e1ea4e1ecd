/*
 * Drives a local test game through its screens and through the PlayResource, PlayArmy, PlayTactic,
 * PlayReaction, DeclareAttacker and AdvancePhase calls, checking phase order, mana payment,
 * targeting, refusal messages, the log and graveyard views and the win screen. Each test first
 * calls Start, which opens the game and replaces both hands. It then sets lanes, resources or mana
 * pools directly on the player states and calls NotifyChanged, so the screens are drawn from the
 * changed state before the next click. The Play and Declare calls return null when they succeed
 * and a message when they refuse, and the tests compare that message with the refusal the screens
 * give.
 */
using System.Collections.Generic;
using System.Linq;
using MelraVex;
using Xunit;

namespace MelraVex.Tests
{
    /// <summary>Phases, resources, armies, tactics and reactions, log and graveyard views and the end of a local test game.</summary>
    public class GameRulesTests : GameTest
    {
        /// <summary>
        /// If no card has the name, Find yields null and the Clone call throws, so a misspelt card
        /// name stops the test at once instead of giving a wrong card.
        /// </summary>
        static CardData Card(string name) => CardDatabase.GetAllCards().Find(c => c.name == name).Clone();

        PlayerState P1 => Gm.player1;
        PlayerState P2 => Gm.player2;

        /// <summary>
        /// A test game as the main menu's Testmodus starts it with no saved deck (player 1's first
        /// upkeep), with player 1 holding the given cards and player 2 one Zealot.
        /// </summary>
        void Start(params string[] p1Hand)
        {
            Gm.ShowDeckSelection();
            Do("wait 0");
            MelraVex.Animation.AnimationManager.Instance.skipAnimations = true;
            // The hands are assigned after the game has started, so the cards dealt at the start
            // are replaced, not added to; the decks stay as dealt.
            P1.hand = p1Hand.Select(Card).ToList();
            P2.hand = new List<CardData> { Card("Zealot") };
            // Direct list changes are not seen by the screens until NotifyChanged, and clicks by
            // card name rely on the screens showing the new hands.
            Gm.NotifyChanged();
        }

        /// <summary>
        /// Each slot is backed by a Soldier card, so only the given colour decides what the slot
        /// can pay; the slots are added untapped.
        /// </summary>
        void Resources(PlayerState p, CardColor color, int count)
        {
            for (int i = 0; i < count; i++) p.resources.Add(new ResourceSlot(Card("Soldier"), color));
            Gm.NotifyChanged();
        }

        [Fact]
        public void Phases_SkipCombatWithoutFighters_NextPlayerDraws_RoundCounts()
        {
            // Player 1 holds one card and has no army on any lane, so the first advance has
            // nothing to fight with.
            Start("Sellsword");
            Assert.Equal(GamePhase.Upkeep, Gm.phase);
            Assert.Single(P1.hand);                                // player 1 does not draw on turn 1

            Do("click Weiter >>");
            Assert.Equal(GamePhase.Build, Gm.phase);               // no army: attack, block and damage skipped
            Assert.Contains("No attackable armies - skipping combat phases.", Gm.log);

            Do("click Weiter >>");
            // Player 2 draws on his first upkeep: the one Zealot plus one drawn card makes 2.
            Assert.Equal((2, GamePhase.Upkeep, 2), (Gm.currentPlayer, Gm.phase, P2.hand.Count));
            Assert.Contains("Player 2's turn", Screen());

            // The Soldier is put straight into player 2's first lane, not played from hand, so no
            // mana or phase rule applies to it.
            P2.lanes[0].Add(new CardInstance(Card("Soldier"), 0));
            Do("click Weiter >>");
            Assert.Equal(GamePhase.Attack, Gm.phase);              // a ready army holds the attack phase
            Assert.Null(Gm.DeclareAttacker(2, 0, 0));
            Do("click Weiter >>");
            // With an attacker declared and no blocker, moving on resolves damage against the keep
            // behind lane 0 before the build phase.
            Assert.Equal(GamePhase.Build, Gm.phase);               // no blocker: straight to damage and on
            Assert.Equal(14, P1.keeps[0].currentHealth);

            Do("click Weiter >>");
            // The turn coming back to player 1 starts round 2, and from now on he draws too: 1
            // card plus 1 drawn gives 2.
            Assert.Equal((1, GamePhase.Upkeep, 2, 2), (Gm.currentPlayer, Gm.phase, Gm.turnNumber, P1.hand.Count));
            Assert.Contains("Turn 2", Screen());
        }

        [Fact]
        public void Resource_OncePerTurn()
        {
            Start("Pirates", "Chop");
            Do("click Pirates");
            // Pirates leaves the hand for a Waffen slot, so Chop, which was the second card, is
            // now the only one.
            Do("click Play as Waffen resource");
            Assert.Equal(CardColor.Waffen, Assert.Single(P1.resources).color);
            Assert.Equal("Chop", Assert.Single(P1.hand).name);

            Do("click Chop");
            // Once a resource has been played, Chop's menu no longer offers the resource option,
            // and the direct call below is refused with the same once-per-turn rule.
            Assert.DoesNotContain("resource>", Screen());
            Do("click Cancel");
            Assert.Equal("Already played a resource this turn.", Gm.PlayResource(1, 0));
        }

        [Fact]
        public void Army_QuickCallInUpkeep_PaidThroughResourcePanel_FullLaneAndLowManaRefused()
        {
            // Three Waffen slots are enough for General but not for Imperial Legion once General
            // is paid; Sellsword can be played in the upkeep, General only in the build phase.
            Start("Sellsword", "General", "Pirates", "Imperial Legion");
            Resources(P1, CardColor.Waffen, 3);
            Do("click General");
            Assert.DoesNotContain("Play on lane", Screen());       // not Quick Call: build phase only
            Do("click Cancel");
            Do("click Sellsword");
            Do("click Play on lane 2");
            Assert.Equal("Sellsword", Assert.Single(P1.lanes[1]).data.name);

            Do("click Weiter >>");
            Do("click Weiter >>");
            Assert.Equal(GamePhase.Build, Gm.phase);
            Do("click General");
            Do("click Play on lane 1");
            // Choosing a lane opens the resource panel; its Play button stays disabled until the
            // pool holds enough mana for the card.
            Assert.Contains("<Play> (disabled)", Screen());
            // Each click on a slot taps it for one mana of its colour, and a second click on the
            // same slot reverses the tap, so payments can be corrected before Play.
            Do("click Res_0");
            Assert.Equal(1, P1.manaPool[CardColor.Waffen]);
            Do("click Res_0");                                     // undo the tap
            Assert.Equal((0, false), (P1.manaPool[CardColor.Waffen], P1.resources[0].tapped));
            Do("click Res_0");
            Do("click Res_1");
            // Two Waffen tapped from the first two slots pay for General, and the pool is back to
            // zero afterwards.
            Do("click Play");
            Assert.Equal("General", Assert.Single(P1.lanes[0]).data.name);
            Assert.Equal(0, P1.manaPool[CardColor.Waffen]);

            Do("click Pirates");
            Do("click Play on lane 3");
            Do("click Res_2");
            Do("click Cancel");                                    // the panel's taps are undone
            Assert.Equal((0, false), (P1.manaPool[CardColor.Waffen], P1.resources[2].tapped));
            Assert.Empty(P1.lanes[2]);

            Do("click Imperial Legion");
            Do("click Play on lane 3");                            // 3 Waffen, 1 untapped: nothing happens
            Assert.DoesNotContain("<Play>", Screen());
            Assert.Empty(P1.lanes[2]);
            // The direct call meets the same rule: two of the three slots are tapped for General,
            // so one Waffen is left for a card that needs three.
            Assert.Equal("Not enough mana.", Gm.PlayArmy(1, P1.hand.FindIndex(c => c.name == "Imperial Legion"), 2));

            // Four Soldiers fill lane 3 to the limit, so lane 3 disappears from Pirates' menu and
            // PlayArmy names the lane limit instead of mana.
            for (int i = 0; i < 4; i++) P1.lanes[2].Add(new CardInstance(Card("Soldier"), 2));
            Gm.NotifyChanged();
            Do("click Pirates");
            Assert.DoesNotContain("Play on lane 3", Screen());
            Do("click Cancel");
            Assert.Equal("Lane is full (max 4).", Gm.PlayArmy(1, P1.hand.FindIndex(c => c.name == "Pirates"), 2));
        }

        [Fact]
        public void TacticAndReaction_FromHand_EffectLandsCardToGraveyard_LowManaRefused()
        {
            // One Wissen and one Waffen slot pay for the first two cards; neither can pay Disease,
            // which needs Macht.
            Start("Accumulate Knowledge", "Last Man Standing", "Disease");
            Resources(P1, CardColor.Wissen, 1);
            Resources(P1, CardColor.Waffen, 1);
            // The advance comes before any army is placed, so combat is skipped and the game
            // stands in the build phase, where tactics may be played.
            Do("click Weiter >>");
            var guard = new CardInstance(Card("Soldier"), 0);
            P1.lanes[0].Add(guard);
            var enemy = new CardInstance(Card("Soldier"), 0);
            P2.lanes[0].Add(enemy);
            Gm.NotifyChanged();

            Do("click Accumulate Knowledge");
            Do("click Play tactic");
            Do("click Res_0");
            Do("click Play");
            // Three cards, less the played Accumulate Knowledge, plus two drawn gives 4.
            Assert.Equal(4, P1.hand.Count);                        // drew 2
            Do("click Last Man Standing");
            Do("click Play reaction");
            Do("click Res_1");
            Do("click Play");
            Assert.True(guard.cannotDieThisTurn);
            // Both spent cards go to player 1's graveyard in the order they were played.
            Assert.Equal(new[] { "Accumulate Knowledge", "Last Man Standing" }, P1.graveyard.Select(e => e.card.name));

            Do("click Disease");
            Do("click Disease on Soldier [1/1] Lane 1");           // no Macht: nothing happens
            int disease = P1.hand.FindIndex(c => c.name == "Disease");
            Assert.True(disease >= 0);
            // The arguments are the player, the hand index, the lane and the target army's index
            // in that lane; the call is refused while the pool holds no Macht.
            Assert.Equal("Not enough mana.", Gm.PlayTactic(1, disease, 0, 0));
            // One Macht set straight into the pool is enough for Disease, as the successful call
            // that follows shows.
            P1.manaPool[CardColor.Macht] = 1;
            Assert.Null(Gm.PlayTactic(1, disease, 0, 0));          // with a target: -2/-2 kills the 1/1
            Assert.Empty(P2.lanes[0]);
            // The killed Soldier goes to its owner's graveyard, player 2's, not to the caster's.
            Assert.Equal("Soldier", Assert.Single(P2.graveyard).card.name);
        }

        [Fact]
        public void TargetedSpells_OfferTheirTargets_ChopOnArmyAndKeep_OwnArmyOrLane()
        {
            Start("Chop", "Chop", "K-Strategy", "Growth", "R-Strategy", "Call of the Wild");
            Do("click Weiter >>");
            var own = new CardInstance(Card("Soldier"), 0);
            P1.lanes[0].Add(own);
            var gargoyle = new CardInstance(Card("Gargoyle"), 1);
            P2.lanes[1].Add(gargoyle);
            Gm.NotifyChanged();

            Do("click Chop");
            Assert.DoesNotContain("Play reaction", Screen());      // a target is needed
            Do("click Chop on Gargoyle [2/4] Lane 2");
            // Chop takes 2 from the Gargoyle's defence: 2/4 in the target list becomes 2/2 on the
            // board.
            Assert.Contains("<Gargoyle Flying 2/2>", Screen());
            Do("click Chop");
            // Keep targets are labelled with the keep's name and lane, so the label is built from
            // the state.
            Do($"click Chop on {P2.keeps[2].name} Lane 3");
            Assert.Equal(13, P2.keeps[2].currentHealth);

            Do("click K-Strategy");
            Assert.DoesNotContain("Gargoyle", Screen());           // only own armies
            Do("click K-Strategy on Soldier [1/1] Lane 1");
            Assert.Contains("<Soldier 4/4>", Screen());

            Do("click Growth");
            Assert.Contains("<Play reaction>", Screen());          // the extra resource instead
            Do("click Growth on Soldier [1/1] Lane 1");
            // Growth adds to the K-Strategy buff already on the Soldier: 4/4 becomes 6/6.
            Assert.Contains("<Soldier 6/6>", Screen());
            Do("click R-Strategy");
            Do("click R-Strategy on Lane 2");
            // R-Strategy fills the empty lane 2 with three armies in one cast.
            Assert.Equal(3, P1.lanes[1].Count);

            // A fourth army fills lane 2 to the limit, and four Laender in the pool make sure mana
            // is not what stops Call of the Wild.
            P1.lanes[1].Add(new CardInstance(Card("Soldier"), 1));
            P1.manaPool[CardColor.Laender] = 4;
            int deck = P1.deck.Count;
            Do("click Call of the Wild");
            Do("click Call of the Wild on Lane 2");                // full: the army stays in the deck
            Assert.Equal((4, deck), (P1.lanes[1].Count, P1.deck.Count));
        }

        [Fact]
        public void LogAndGraveyardViews()
        {
            Start("Chop");
            // AddToGraveyard gives player 2 a graveyard entry without the card being played.
            P2.AddToGraveyard(Card("Pirates"));
            Do("click Chop");
            Do($"click Chop on {P2.keeps[0].name} Lane 1");

            Do("click Log");
            string screen = Screen();
            Assert.Contains($"Game Log ({Gm.log.Count} entries)", screen);
            // The log view lists the newest entries first, so the Chop entry comes before the
            // start message.
            Assert.True(screen.IndexOf("Player 1 plays Reaction: Chop.") < screen.IndexOf("Game started! Player 1's turn."));
            Do("click Close");

            Do("click P1GY");
            // Graveyard entries show the card's name and type, and for an army its attack and
            // defence as well.
            Assert.Contains("Graveyard Player 1 (1 cards) Chop - Reaction", Screen());
            Do("click Close");
            Do("click P2GY");
            Assert.Contains("Graveyard Player 2 (1 cards) Pirates [4/2] - Army", Screen());
        }

        [Fact]
        public void End_TwoKeepsOrEmptyDeck_ShowsWinner_NewGameStartsFresh()
        {
            Start("Coordinated Attack", "Coordinated Attack");
            Do("click Weiter >>");
            P1.manaPool[CardColor.Waffen] = 2;
            // Both enemy keeps are set to 4 health so that each Coordinated Attack destroys one,
            // and two Waffen in the pool pay for both casts.
            P2.keeps[0].currentHealth = 4;
            P2.keeps[1].currentHealth = 4;
            // A target of -1 aims the tactic at the keep of the given lane, here lanes 0 and 1.
            Assert.Null(Gm.PlayTactic(1, 0, 0, -1));
            Assert.Null(Gm.PlayTactic(1, 0, 1, -1));
            // Two destroyed keeps end the game; the win is shown after this advance, and from then
            // on AdvancePhase refuses to move.
            Do("click Weiter >>");
            Assert.Contains("Player 1 wins!", Screen());
            Assert.Equal("Game is over.", Gm.AdvancePhase());

            Do("click New Game");
            // New Game resets the winner, the round, the current player, the phase and the
            // destroyed keeps; player 1 holds a freshly dealt hand of 7 because Start's hand
            // replacement is not repeated.
            Assert.Equal((null, 1, 1, GamePhase.Upkeep, 0), (Gm.winner, Gm.turnNumber, Gm.currentPlayer, Gm.phase, P2.destroyedKeeps));
            Assert.Equal(7, P1.hand.Count);
            Assert.Contains("<Weiter >>>", Screen());

            // With player 2's deck empty, his first draw of the new game cannot happen and player
            // 1 wins.
            P2.deck.Clear();
            Do("click Weiter >>");
            Do("click Weiter >>");                                 // player 2 cannot draw
            Assert.Equal(1, Gm.winner);
            Assert.Contains("Player 1 wins!", Screen());
        }

        [Fact]
        public void Refusals_TurnPhaseCardAndLane()
        {
            // Hand indexes here: 0 Pirates, 1 General, 2 Disease, 3 Chop.
            Start("Pirates", "General", "Disease", "Chop");
            Assert.Equal("Not your turn.", Gm.PlayResource(2, 0));
            // Index 9 lies past the four-card hand.
            Assert.Equal("Invalid card.", Gm.PlayResource(1, 9));
            Assert.Equal("Not a reaction card.", Gm.PlayReaction(1, 0));
            // Chop at hand index 3, lane 0 and target -1 hits player 2's keep in lane 0, even
            // though it is still the upkeep.
            Assert.Null(Gm.PlayReaction(1, 3, 0, -1));             // a reaction in the upkeep, at a keep
            Assert.Equal(13, P2.keeps[0].currentHealth);

            // A Soldier on player 1's lane keeps the attack phase from being skipped, so the phase
            // rules of the three Play calls can be checked there.
            P1.lanes[0].Add(new CardInstance(Card("Soldier"), 0));
            Do("click Weiter >>");
            Assert.Equal(GamePhase.Attack, Gm.phase);
            Assert.Equal("Resources can only be played during Upkeep or Build phase.", Gm.PlayResource(1, 0));
            Assert.Equal("Armies can only be played during Build phase.", Gm.PlayArmy(1, 1, 0));
            Assert.Equal("Tactics can only be played during Build phase.", Gm.PlayTactic(1, 2));

            Do("click Weiter >>");
            Assert.Equal(GamePhase.Build, Gm.phase);
            Assert.Equal("Not your turn.", Gm.PlayArmy(2, 0, 0));
            Assert.Equal("Not an army card.", Gm.PlayArmy(1, 2, 0));
            // Lanes are numbered 0 to 2, so 3 is out of range.
            Assert.Equal("Invalid lane.", Gm.PlayArmy(1, 0, 3));
            Assert.Equal("Not a tactic card.", Gm.PlayTactic(1, 0));
            Assert.Equal("Not your turn.", Gm.PlayTactic(2, 0));
        }

        [Fact]
        public void Gold_PaysForAnotherColourTwoForOne_NotForAGoldShortfall()
        {
            Start("Angel of Punishment", "Pirates");
            Do("click Weiter >>");
            P1.manaPool[CardColor.Gold] = 2;
            Gm.NotifyChanged();

            // Angel of Punishment needs 3 Gold and the pool holds 2, so nothing is played and no
            // Gold is spent.
            Do("click Angel of Punishment");                       // 3 Gold with 2 in the pool
            Do("click Play on lane 1");
            Assert.Empty(P1.lanes[0]);
            Assert.Equal(2, P1.manaPool[CardColor.Gold]);

            // A shortfall in another colour can be paid at two Gold for each missing point:
            // Pirates' 1 Waffen takes both Gold, leaving 0.
            Do("click Pirates");                                   // 1 Waffen paid with 2 Gold
            Do("click Play on lane 1");
            Assert.Equal("Pirates", Assert.Single(P1.lanes[0]).data.name);
            Assert.Equal(0, P1.manaPool[CardColor.Gold]);
        }
    }
}
