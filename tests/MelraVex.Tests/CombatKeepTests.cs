/*
 * Tests combat, keeps, mana conversion, resurrect, recuperate and jump against a running local
 * game. Each test first puts cards straight into the two PlayerStates through the helpers. It then
 * either clicks the board by its labels or calls the game manager Gm directly. Do sends player
 * commands in the Host's form (click LABEL, click#N for the Nth match, wait), and Screen gives
 * what is printed. After changing state, tests call NotifyChanged so the board they click shows
 * the change. Direct calls return null when nothing is refused and a sentence naming the refusal
 * otherwise; lanes and slots are 0-based in code but 1-based in labels, so "Lane 2" is lanes[1].
 */
using System.Collections.Generic;
using MelraVex;
using Xunit;

namespace MelraVex.Tests
{
    /// <summary>Attack and block, keeps, mana conversion, resurrect, recuperate and jump in a local test game.</summary>
    public class CombatKeepTests : GameTest
    {
        /// <summary>
        /// Both look up a card by exact name with Find and give the test the result of Clone: Card
        /// searches all cards, Keep only the keeps.
        /// </summary>
        static CardData Card(string name) => CardDatabase.GetAllCards().Find(c => c.name == name).Clone();
        static CardData Keep(string name) => CardDatabase.GetAllKeeps().Find(c => c.name == name).Clone();

        PlayerState P1 => Gm.player1;
        PlayerState P2 => Gm.player2;

        /// <summary>A test game as the main menu's Testmodus starts it with no saved deck: player 1's first upkeep.</summary>
        void Start()
        {
            Gm.ShowDeckSelection();
            Do("wait 0");
            // The board refreshes at once instead of after each animation.
            MelraVex.Animation.AnimationManager.Instance.skipAnimations = true;
        }

        /// <summary>
        /// Adds a new CardInstance straight into the lane's list without paying for it, giving it
        /// the same 0-based lane index it is stored under.
        /// </summary>
        CardInstance Army(PlayerState p, string name, int lane, bool exhausted = false)
        {
            var army = new CardInstance(Card(name), lane) { isExhausted = exhausted };
            p.lanes[lane].Add(army);
            return army;
        }

        /// <summary>
        /// Every slot holds a Soldier card whatever its colour; only the colour matters to the
        /// tests, since tapping a slot (TapResource or a Res_N click) puts that colour into the
        /// pool.
        /// </summary>
        void Resources(PlayerState p, CardColor color, int count)
        {
            for (int i = 0; i < count; i++) p.resources.Add(new ResourceSlot(Card("Soldier"), color));
        }

        /// <summary>From player 1's upkeep to the build phase (no army ready, so combat is skipped).</summary>
        void ToBuild()
        {
            Gm.NotifyChanged();
            Do("click Weiter >>");
            Assert.Equal(GamePhase.Build, Gm.phase);
        }

        [Fact]
        public void AttackKeepAndExhaustedArmy_BlockAndResolve_OnBoard()
        {
            Start();
            var paladin = Army(P1, "Paladin", 0);            // 5/3, attacks the keep, is blocked
            var fanatics = Army(P1, "Fanatics", 1);          // 3/3, attacks an exhausted army
            Army(P1, "Righteous Guardian", 2);               // 5/5, destroys the keep of lane 3
            // isToken is set on the instance here, and the later check that the lane empties with
            // no graveyard entry depends on it.
            P2.lanes[0].Add(new CardInstance(CardDatabase.MakeToken("Undead Token", 1, 1, CardColor.Macht), 0) { isToken = true });
            Army(P2, "Mother", 1, exhausted: true);          // 1/2
            P2.keeps[2].currentHealth = 4;
            Gm.NotifyChanged();

            // With ready armies the first Weiter leads into the attack phase, where clicking an
            // army and then a target button declares one attack.
            Do("click Weiter >>");
            Assert.Equal(GamePhase.Attack, Gm.phase);
            Do("click Army_Paladin");
            Do("click Keep auf Lane 1 angreifen");
            Do("click Army_Fanatics");
            Do("click Mother [1/2] angreifen");
            Do("click Army_Righteous Guardian");
            Do("click Keep auf Lane 3 angreifen");
            Assert.Equal(3, Gm.pendingAttackers.Count);

            Do("click Weiter >>");
            Assert.Equal(GamePhase.Block, Gm.phase);
            // Player 2 blocks by clicking its own army and then the attacker's block button; the
            // Fanatics and the Guardian stay unblocked.
            Do("click Army_Undead Token");
            Do("click Paladin blocken");
            Do("click Weiter >>");

            Assert.Equal(GamePhase.Build, Gm.phase);
            // Paladin 5/3 takes the token's 1 and kills it; the Fanatics take Mother's 1 and kill
            // her with 3, so only Mother reaches the graveyard, while the Guardian's 5 on the
            // lane-3 keep at 4 health destroys it.
            Assert.Equal(1, paladin.damageCounters);
            Assert.Equal(1, fanatics.damageCounters);
            Assert.Empty(P2.lanes[0]);                         // the token is gone, not buried
            Assert.Empty(P2.lanes[1]);
            Assert.Equal(new[] { "Mother" }, P2.graveyard.ConvertAll(e => e.card.name));
            Assert.Equal(15, P2.keeps[0].currentHealth);       // blocked: no keep damage
            Assert.True(P2.keeps[2].IsDestroyed);
            Assert.Equal(1, P2.destroyedKeeps);
            Assert.Contains("Player 2 - Deck: 23  GY: 1", Screen());
        }

        [Fact]
        public void ArmiesKilledInCombat_DeathTriggersAndUndertakersOffice()
        {
            Start();
            P2.SetKeeps(new List<CardData> { Keep("Undertaker's Office"), null, null });
            P2.keeps[0].isActivated = true;
            Army(P1, "Paladin", 0);                          // 5/3 kills the Gargoyle
            Army(P1, "Fanatics", 1);                         // 3/3 kills the Wagon
            Army(P2, "Gargoyle", 0);                         // 2/4, no Death keyword
            Army(P2, "Overfilled Wagon", 1);                 // 0/1, Death: two 1/1 tokens
            Gm.NotifyChanged();

            Do("click Weiter >>");
            Do("click Army_Paladin");
            Do("click Keep auf Lane 1 angreifen");
            Do("click Army_Fanatics");
            Do("click Keep auf Lane 2 angreifen");
            Do("click Weiter >>");
            Do("click Army_Gargoyle");
            Do("click Paladin blocken");
            Do("click Army_Overfilled Wagon");
            Do("click Fanatics blocken");
            Do("click Weiter >>");

            Assert.Equal(GamePhase.Build, Gm.phase);
            // Undertaker's Office replaces each non-token army; the Wagon also leaves its two tokens.
            Assert.Equal(new[] { "Undead Token" }, P2.lanes[0].ConvertAll(a => a.data.name));
            // Lane 2 ends with three tokens, two from the Wagon's Death and one from the Office,
            // and the graveyard holds the Gargoyle and the Wagon.
            Assert.Equal(3, P2.lanes[1].FindAll(a => a.isToken).Count);
            Assert.Equal(3, P2.lanes[1].Count);
            Assert.Equal(2, P2.graveyard.Count);
        }

        [Fact]
        public void ResourceToken_Player2TurnsItIntoOneManaOnce_OnBoard()
        {
            Start();
            ToBuild();
            // Weiter in player 1's build phase ends the turn, so the next clicks are player 2's.
            Do("click Weiter >>");
            Assert.Equal(2, Gm.currentPlayer);

            // Clicking the first hand card opens its menu, which offers the token conversion while
            // resourceToken is true.
            Do($"click Card_{P2.hand[0].name}");
            Do("click Resource token → 1 Macht");
            Assert.Equal(1, P2.manaPool[CardColor.Macht]);
            Assert.False(P2.resourceToken);
            // Reopening the menu after the use shows no token entry, and the direct call checks
            // that the game refuses it too, whatever colour is asked.
            Do($"click Card_{P2.hand[0].name}");
            Assert.DoesNotContain("Resource token", Screen());
            Assert.Equal("No resource token available.", Gm.UseResourceToken(2, CardColor.Gold));
        }

        [Fact]
        public void CancelAfterConvertingTappedMana_KeepsTheSpentResourcesTapped()
        {
            Start();
            ToBuild();
            P1.hand.Add(Card("Overfilled Wagon"));             // 1M
            P1.hand.Add(Card("Paladin"));
            P2.hand.Clear();
            Resources(P1, CardColor.Macht, 2);
            Gm.NotifyChanged();

            Do("click Card_Overfilled Wagon");
            Do("click Play on lane 1");
            // The two taps while the Wagon's play is pending put 2 Macht in the pool; converting
            // them gives 1 Gold, so Cancel finds no Macht to hand back and both slots stay tapped.
            Do("click Res_0");
            Do("click Res_1");
            Do("click Card_Paladin");
            Do("click 2 Macht → 1 Gold");
            Do("click Cancel");

            Assert.True(P1.resources.TrueForAll(r => r.tapped));
            Assert.Equal((0, 1), (P1.manaPool[CardColor.Macht], P1.manaPool[CardColor.Gold]));
        }

        [Fact]
        public void ActivateKeep_UseAbilities_DestroyedKeepOffersNothing_OnBoard()
        {
            Start();
            P1.SetKeeps(new List<CardData> { Keep("Acervus Scriptorum"), Keep("Bombard Tower"), Keep("Memorial Service") });
            P1.keeps[0].isActivated = true;
            P1.keeps[1].isActivated = true;
            var target = Army(P2, "Mother", 0);
            P2.keeps[0].currentHealth = 0;
            Resources(P1, CardColor.Macht, 1);
            Gm.NotifyChanged();

            int hand = P1.hand.Count;
            // click P1KeepSlot takes the first of player 1's keep slots in screen order and
            // click#2 the second, so the Acervus draws and the Bombard Tower deals its 1 damage.
            Do("click P1KeepSlot");
            Do("click Ability: Upkeep: Draw 1 card.");
            Assert.Equal(hand + 1, P1.hand.Count);
            Do("click#2 P1KeepSlot");
            Do("click Ability: Upkeep: Deal 1 damage to any target.");
            Assert.Equal(1, target.damageCounters);
            Do("click#2 P1KeepSlot");
            Assert.DoesNotContain("<Ability:", Screen());      // once per turn
            Do("click Cancel");
            // Host refuses a click on a button that is not interactable and says so; player 2's
            // first keep slot holds the keep set to 0 health.
            Assert.Contains("P2KeepSlot is not interactable", Do("click P2KeepSlot"));

            ToBuild();
            // Memorial Service in the third slot is not activated, so its menu offers Activate,
            // and Play stays disabled until Res_0 pays the 1 Macht.
            Do("click#3 P1KeepSlot");
            Do("click Activate (1M)");
            Assert.Contains("<Play> (disabled)", Screen());    // the cost is tapped from the resources
            Do("click Res_0");
            Do("click Play");
            Assert.True(P1.keeps[2].isActivated);
        }

        [Fact]
        public void SanctumOfSteel_PaysTwoResourcesAtUpkeep_OrTurnsFaceDown()
        {
            Start();
            P1.SetKeeps(new List<CardData> { Keep("Sanctum of Steel"), null, null });
            P2.SetKeeps(new List<CardData> { Keep("Sanctum of Steel"), null, null });
            P1.keeps[0].isActivated = P2.keeps[0].isActivated = true;
            Resources(P2, CardColor.Glaube, 3);

            while (Gm.currentPlayer == 1) Gm.AdvancePhase();
            Assert.Equal(2, P2.resources.FindAll(r => r.tapped).Count);
            Assert.True(P2.keeps[0].isActivated);
            while (Gm.currentPlayer == 2) Gm.AdvancePhase();
            Assert.False(P1.keeps[0].isActivated);
        }

        [Fact]
        public void ConvertMana_FromHandCardMenu_OnBoard()
        {
            Start();
            P1.hand.Add(Card("Fanatics"));
            Resources(P1, CardColor.Gold, 2);
            Resources(P1, CardColor.Macht, 2);
            Resources(P1, CardColor.Wissen, 1);
            // Tapping all five puts Gold 2, Macht 2 and Wissen 1 in the pool, a TotalMana of 5.
            P1.TapAllResources();
            Gm.NotifyChanged();

            // Trace: 2 Gold → 1 Waffen leaves Gold 0 and Waffen 1; 2 Macht → 1 Gold gives Gold 1
            // and Macht 0; Waffen + Wissen → 1 Gold gives Gold 2 and empties the rest, hence
            // TotalMana 2.
            Do("click Card_Fanatics");
            Do("click 2 Gold → 1 Waffen");
            Do("click Card_Fanatics");
            Do("click 2 Macht → 1 Gold");
            Do("click Card_Fanatics");
            Do("click 1 Waffen + 1 Wissen → 1 Gold");

            Assert.Equal(2, P1.manaPool[CardColor.Gold]);
            Assert.Equal(2, P1.TotalMana);
            Assert.Contains("2 Gold", Screen());

            // Macht is 0 now, so the two-for-one is refused; Gold is then forced to 1 to get the
            // same refusal for Gold.
            Assert.Equal("Not enough Macht mana (need 2).", Gm.ConvertMana(1, CardColor.Macht, CardColor.Gold));
            P1.manaPool[CardColor.Gold] = 1;
            Assert.Equal("Not enough Gold mana (need 2).", Gm.ConvertMana(1, CardColor.Gold, CardColor.Glaube));
            // An activated Marketplace in slot 3 allows the one-for-one Gold → Glaube that was
            // refused just before.
            P1.keeps[2] = new KeepState(Keep("Marketplace"), 2) { isActivated = true };
            Gm.NotifyChanged();
            Do("click Card_Fanatics");
            Do("click 1 Gold → 1 Glaube");
            Assert.Equal(1, P1.manaPool[CardColor.Glaube]);
            Assert.Equal(0, P1.manaPool[CardColor.Gold]);
        }

        [Fact]
        public void ResurrectFromGraveyardView_OncePerCard_OnBoard()
        {
            Start();
            P1.AddToGraveyard(Card("Necromancer"));            // Macht, Resurrect:4
            // Resurrect:4 is paid from the 4 Macht in the pool, but the three untapped Macht slots
            // are needed as well: with two, KeepsResurrectRecuperate_RefuseWithoutTheirCost gets
            // "Need 3 Macht resources (have 2)".
            Resources(P1, CardColor.Macht, 7);
            for (int i = 0; i < 4; i++) P1.TapResource(i);     // 4 Macht in the pool, 3 left untapped
            ToBuild();

            Do("click P1GY");
            Do("click Resurrect");
            Do("click Lane 2");

            var army = Assert.Single(P1.lanes[1]);
            Assert.Equal("Necromancer", army.data.name);
            Assert.True(army.isExhausted);
            Assert.Empty(P1.graveyard);
            Assert.Equal(0, P1.manaPool[CardColor.Macht]);

            // RemoveArmy puts the Necromancer back where the graveyard view lists it with [R
            // used], so the view offers no Resurrect and the direct call is refused as well.
            CombatSystem.RemoveArmy(P1, army);
            Gm.NotifyChanged();
            Do("click P1GY");
            string screen = Screen();
            Assert.Contains("Necromancer [0/1] - Army [R used]", screen);
            Assert.DoesNotContain("<Resurrect>", screen);
            Assert.Equal("This card has already been resurrected once.", Gm.Resurrect(1, 0, 0));
        }

        [Fact]
        public void RecuperateArmyFromResourceRow_PaysWithTappedResources_OnBoard()
        {
            Start();
            // The Oedling Soldier is resource 0, so the four Waffen are Res_1 to Res_4.
            P1.resources.Add(new ResourceSlot(Card("Oedling Soldier"), CardColor.Laender)); // Recuperate:4
            Resources(P1, CardColor.Waffen, 4);
            ToBuild();

            Do("click Res");
            Do("click Recuperate to Lane 3");
            // The four Waffen taps pay Recuperate:4; the Oedling then leaves the resource row (5
            // slots to 4) and the pool ends empty.
            for (int i = 1; i <= 4; i++) Do($"click Res_{i}");
            Do("click Play");

            var army = Assert.Single(P1.lanes[2]);
            Assert.Equal("Oedling Soldier", army.data.name);
            Assert.Equal(4, P1.resources.Count);
            Assert.Equal(0, P1.TotalMana);
        }

        [Fact]
        public void JumpArmy_OnlyToAdjacentLaneInUpkeep()
        {
            Start();
            var card = Card("Soldier");
            card.keywords.Add("Jump");
            var army = new CardInstance(card, 0);
            P1.lanes[0].Add(army);

            // JumpArmy takes player, lane, index in the lane and target lane: 0 to 2 skips a lane
            // and is refused, while 0 to 1 is accepted.
            Assert.Equal("Jump only to adjacent lanes.", Gm.JumpArmy(1, 0, 0, 2));
            Assert.Null(Gm.JumpArmy(1, 0, 0, 1));
            Assert.Same(army, Assert.Single(P1.lanes[1]));
            Assert.Equal(1, army.lane);
            // One AdvancePhase leaves upkeep, so the same army, now at lanes[1] index 0, may no
            // longer jump.
            Gm.AdvancePhase();
            Assert.Equal("Jump only during Upkeep phase.", Gm.JumpArmy(1, 1, 0, 2));
        }

        [Fact]
        public void DeclareAttackAndBlock_RefusesWrongTargetsAndBlockers()
        {
            Start();
            Army(P1, "Paladin", 0);
            Army(P1, "Fanatics", 1);
            Army(P2, "Mother", 0);
            Army(P2, "Apothecary", 1, exhausted: true);
            Army(P1, "Wall of Bones", 2);
            Army(P1, "Zeppelin", 2);
            var soldier = Army(P2, "Soldier", 2);
            Gm.AdvancePhase();

            // Mother in player 2's first lane is not exhausted, so an army attack on her is
            // refused; once the Paladin attacks the keep, a second declaration finds it exhausted.
            Assert.Equal("Only exhausted armies can be attacked.", Gm.DeclareArmyAttacker(1, 0, 0, 0));
            Assert.Null(Gm.DeclareAttacker(1, 0, 0));
            Assert.Equal("Army is exhausted.", Gm.DeclareArmyAttacker(1, 0, 0, 0));
            // In the third lane index 0 is the Wall of Bones and index 1 the Zeppelin, the flying
            // attacker the Soldier later tries to block.
            Assert.Equal("Walls cannot attack.", Gm.DeclareAttacker(1, 2, 0));
            Assert.Null(Gm.DeclareAttacker(1, 2, 1));
            Gm.AdvancePhase();

            Assert.Equal(GamePhase.Block, Gm.phase);
            // DeclareBlocker takes the blocking player, lane, blocker index and attacker index;
            // player 1 is the attacker and may not block.
            Assert.Equal("Defender must block.", Gm.DeclareBlocker(1, 0, 0, 0));
            Assert.Equal("Blocker is exhausted.", Gm.DeclareBlocker(2, 1, 0, 0));
            Assert.Equal("Only Flying or Reach can block a flying army.", Gm.DeclareBlocker(2, 2, 0, 1));
            soldier.cannotBlockThisTurn = true;  // what Scurvy sets on non-flying enemies
            Assert.Equal("Blocker cannot block this turn.", Gm.DeclareBlocker(2, 2, 0, 1));

            // Last Man Standing keeps a blocker alive through combat.
            var mother = P2.lanes[0][0];
            mother.cannotDieThisTurn = true;
            // Without cannotDieThisTurn the Paladin's 5 damage would kill Mother 1/2.
            Assert.Null(Gm.DeclareBlocker(2, 0, 0, 0));
            while (Gm.phase != GamePhase.Build) Gm.AdvancePhase();
            Assert.Contains(mother, P2.lanes[0]);
        }

        [Fact]
        public void KeepDamage_SafeZoneReduces_DestroyedKeepCountsOnce_SecondWins()
        {
            Start();
            P2.SetKeeps(new List<CardData> { Keep("Safe Zone"), Keep("Bombard Tower"), Keep("Command Center") });
            P2.keeps[0].isActivated = true;
            P2.keeps[1].currentHealth = 4;
            P2.keeps[2].currentHealth = 0;
            P2.destroyedKeeps = 1;
            Army(P1, "Fanatics", 0);
            Army(P1, "Paladin", 1);
            Army(P1, "Paladin", 2);
            // The Fanatics' 3 hit the Safe Zone's own keep, one Paladin's 5 the Bombard Tower at
            // 4, and the other Paladin the Command Center already at 0.
            Gm.AdvancePhase();
            for (int lane = 0; lane < 3; lane++) Assert.Null(Gm.DeclareAttacker(1, lane, 0));
            Gm.AdvancePhase();                                 // no blocker: combat resolves

            Assert.Equal(13, P2.keeps[0].currentHealth);       // 3 damage less the Safe Zone's 1
            Assert.Equal(0, P2.keeps[1].currentHealth);        // 5 less 1: the Safe Zone guards every keep
            Assert.Equal(0, P2.keeps[2].currentHealth);
            // The Command Center was already counted in destroyedKeeps = 1, so hitting it again
            // adds nothing: 1 plus the Bombard Tower makes 2, the count that ends the game for
            // player 1.
            Assert.Equal(2, P2.destroyedKeeps);
            var slot = Assert.Single(P2.resources);            // the destroyed keep's card, tapped
            Assert.Equal("Bombard Tower", slot.card.name);
            Assert.True(slot.tapped);
            Assert.Equal(1, Gm.winner);
            Assert.Contains("Player 1 wins!", Screen());
        }

        [Fact]
        public void KeepsResurrectRecuperate_RefuseWithoutTheirCost()
        {
            Start();
            P1.SetKeeps(new List<CardData> { Keep("Acervus Scriptorum"), Keep("Melting Pot"), Keep("Bombard Tower") });
            P1.keeps[1].isActivated = true;
            P1.keeps[2].currentHealth = 0;
            Assert.Null(Gm.UseKeepAbility(1, 1));              // no Gold in the pool: the use is given back
            Assert.False(P1.keeps[1].hasUsedAbility);
            Gm.AdvancePhase();

            Assert.Equal(GamePhase.Build, Gm.phase);
            // In the build phase the upkeep ability is no longer offered; the Acervus is not
            // activated and the pool is empty, and slot 3 is at 0 health.
            Assert.Equal("Ability not available.", Gm.UseKeepAbility(1, 1));
            Assert.Equal("Not enough mana.", Gm.ActivateKeep(1, 0));
            Assert.Equal("Keep is destroyed.", Gm.ActivateKeep(1, 2));

            P1.AddToGraveyard(Card("Necromancer"));
            Resources(P1, CardColor.Macht, 6);
            for (int i = 0; i < 4; i++) P1.TapResource(i);
            // Six Macht with four tapped leaves 4 in the pool but only 2 untapped slots, one short
            // of the 3 that Resurrect wants.
            Assert.Equal("Need 3 Macht resources (have 2).", Gm.Resurrect(1, 0, 0));

            // The resources are now Macht at 0 to 5 and K-Strategy at 6, and after the four
            // Soldiers fill lane 1 the Oedling Soldier is added at 7.
            P1.resources.Add(new ResourceSlot(Card("K-Strategy"), CardColor.Laender)); // Tactic, Recuperate:4
            for (int i = 0; i < 4; i++) Army(P1, "Soldier", 0);
            P1.resources.Add(new ResourceSlot(Card("Oedling Soldier"), CardColor.Laender));
            // The Oedling at 7 cannot enter lane 1 because the four Soldiers fill it, and the
            // refusal leaves the 4 Macht untouched.
            Assert.Equal("Lane is full.", Gm.Recuperate(1, 7, 0));
            Assert.Equal(4, P1.manaPool[CardColor.Macht]);     // a refused recuperate costs nothing
            // K-Strategy is a Tactic, so its recuperate puts it in the graveyard after the
            // Necromancer; the Oedling then moves to index 6, and too little mana is left to
            // recuperate it into lane 2.
            Assert.Null(Gm.Recuperate(1, 6, 0));
            Assert.Equal("K-Strategy", P1.graveyard[1].card.name);
            Assert.Equal("Not enough mana (need 4 colorless).", Gm.Recuperate(1, 6, 1));
        }
    }
}
