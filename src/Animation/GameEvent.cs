/*
 * Plain data holders that describe one visual event and, for combat, each attacker-defender
 * result; each producer fills only the fields its event type needs and leaves the rest at their
 * defaults.
 */
using System.Collections.Generic;
using MelraVex;

namespace MelraVex.Animation
{
    public class GameEvent
    {
        public GameEventType type;
        public int playerNum;
        public int lane;
        public int handIndex;
        public int armyIndex;
        public CardData card;
        public CardInstance army;
        public KeepState keep;
        public int damageAmount;
        public int oldHP;
        public GamePhase fromPhase;
        public GamePhase toPhase;
        /// <summary>
        /// StateDiffer sets this from the new snapshot's winner when it creates a GameWon event.
        /// </summary>
        public int winner;
        public int resourceIndex;
        public CardColor manaColor;
        public CardColor fromColor;
        public CardColor fromColor2;
        public CardColor toColor;
        /// <summary>
        /// Read only when a CombatResolved event plays, which plays the entries in order and skips
        /// the event when the list is null.
        /// </summary>
        public List<CombatEventData> combatResults;
    }

    public class CombatEventData
    {
        public CardData attackerData;
        public CardData defenderData;
        public int attackerLane;
        public int defenderLane;
        public int attackerIndex;
        public int defenderIndex;
        public int damageToDefender;
        public int damageToAttacker;
        public bool defenderDied;
        public bool attackerDied;
        public bool keepDamaged;
        public int keepDamageAmount;
        public int keepOldHP;
        public string keepName;
        public bool keepDestroyed;
        public bool isArmyTarget;
    }
}
