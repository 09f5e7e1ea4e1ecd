using System;
using System.Collections.Generic;

namespace MelraVex
{
    /// <summary>
    /// Definition of a Keeps card (immutable printed values).
    /// </summary>
    [Serializable]
    public class CardData
    {
        public int id;
        public string name;
        public CardType cardType;
        public string subtype;
        public string description;

        public CardColor primaryColor;
        public CardColor? secondaryColor;

        // Mana cost by color, e.g. {CardColor.Waffen: 2, CardColor.Glaube: 1}
        public Dictionary<CardColor, int> manaCost;
        public int attack;
        public int defense;
        public int keepHealth;

        // For colorless portion of cost (C)
        public int colorlessCost;

        // Art
        public string artFilename;

        // Keywords from the keyword abilities system
        public List<string> keywords;

        public CardData()
        {
            manaCost = new Dictionary<CardColor, int>();
            keywords = new List<string>();
            subtype = "";
        }

        public int TotalManaCost
        {
            get
            {
                // Sums the colorless part and every colored entry, e.g. 2 colorless plus Waffen 2
                // and Glaube 1 gives 5.
                int total = colorlessCost;
                foreach (var v in manaCost.Values) total += v;
                return total;
            }
        }

        /// <summary>
        /// Compact cost string: the colorless portion as "nF", then each color as count and initial.
        /// </summary>
        public string CostString
        {
            get
            {
                var parts = new List<string>();
                // Example: 2 colorless, Waffen 2 and Glaube 1 give "2F 2W 1G", with each color letter
                // taken from the first character of its ColorNames entry. Zero entries are
                // skipped, so a free card gives an empty string.
                if (colorlessCost > 0) parts.Add($"{colorlessCost}F");
                foreach (var kv in manaCost)
                {
                    if (kv.Value > 0)
                        parts.Add($"{kv.Value}{ColorUtil.ColorNames[kv.Key][0]}");
                }
                return string.Join(" ", parts);
            }
        }

        /// <summary>
        /// Matching ignores case, so "Flying" and "flying" count as the same keyword.
        /// </summary>
        public bool HasKeyword(string kw)
        {
            foreach (var k in keywords)
                if (k.Equals(kw, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Copies the cost dictionary and keyword list, so editing the clone's cost or keywords
        /// leaves the original untouched.
        /// </summary>
        public CardData Clone()
        {
            return new CardData
            {
                id = this.id,
                name = this.name,
                cardType = this.cardType,
                subtype = this.subtype,
                description = this.description,
                primaryColor = this.primaryColor,
                secondaryColor = this.secondaryColor,
                manaCost = new Dictionary<CardColor, int>(this.manaCost),
                colorlessCost = this.colorlessCost,
                attack = this.attack,
                defense = this.defense,
                keepHealth = this.keepHealth,
                artFilename = this.artFilename,
                keywords = new List<string>(this.keywords)
            };
        }
    }

    /// <summary>
    /// A card on the battlefield with combat state.
    /// </summary>
    [Serializable]
    public class CardInstance
    {
        public CardData data;
        public int currentDefense;
        public int damageCounters;
        public bool isExhausted;
        public int lane;

        // Runtime counters added by card effects
        public int attackCounters;
        public int defenseCounters;

        // Token tracking
        public bool isToken;

        // True when the card entered the battlefield this turn
        public bool enteredThisTurn;

        // Temporary modifiers that expire at end of turn
        public int tempAttackMod;
        public int tempDefenseMod;

        // End-of-turn flags
        public bool cannotDieThisTurn;
        public bool cannotBlockThisTurn;

        // Resurrect flag
        public bool resurrectUsed;

        public CardInstance(CardData card, int laneIndex)
        {
            data = card;
            // currentDefense is copied once at creation, so later changes to the shared
            // data.defense do not reach this instance.
            currentDefense = card.defense;
            damageCounters = 0;
            isExhausted = false;
            lane = laneIndex;
            attackCounters = 0;
            defenseCounters = 0;
            isToken = false;
            // A new instance is always marked as entering this turn, including tokens and
            // returning cards.
            enteredThisTurn = true;
            tempAttackMod = 0;
            tempDefenseMod = 0;
            cannotDieThisTurn = false;
            cannotBlockThisTurn = false;
        }

        public int BaseAttack => data.attack + attackCounters + tempAttackMod;
        public int BaseDefense => currentDefense + defenseCounters + tempDefenseMod;
        /// <summary>
        /// Damage counters are kept apart from currentDefense, so clearing temp modifiers never
        /// heals damage; e.g. defense 3, +1 counter, 4 damage gives 0, which counts as dead.
        /// </summary>
        public int EffectiveDefense => BaseDefense - damageCounters;
        /// <summary>
        /// Zero counts as dead, not only negatives. The cannotDieThisTurn flag is not read here, so
        /// callers must check it before removing a dead card.
        /// </summary>
        public bool IsDead => EffectiveDefense <= 0;

        /// <summary>
        /// Adds the same amount to attack and defense. A negative count lowers both, which can kill
        /// the card through IsDead.
        /// </summary>
        public void AddCounters(int count)
        {
            attackCounters += count;
            defenseCounters += count;
        }

        public bool HasKeyword(string kw)
        {
            return data.HasKeyword(kw);
        }

        /// <summary>
        /// Clears only per-turn state. Permanent attack and defense counters, damage, exhaustion
        /// and enteredThisTurn are left as they are.
        /// </summary>
        public void ClearTempModifiers()
        {
            tempAttackMod = 0;
            tempDefenseMod = 0;
            cannotDieThisTurn = false;
            cannotBlockThisTurn = false;
        }
    }

    /// <summary>
    /// Keep card state.
    /// </summary>
    [Serializable]
    public class KeepState
    {
        public string name;
        public int maxHealth;
        public int currentHealth;
        public int damageCounters;
        public bool isRevealed;
        public bool isActivated;
        public bool hasUsedAbility; // per-turn ability use
        public CardData card;
        public int lane;

        public KeepState(int laneIndex)
        {
            // The display number is 1-based while the lane index is 0-based, so lane 0 shows as
            // "Keep Lane 1".
            name = $"Keep Lane {laneIndex + 1}";
            maxHealth = 15;
            currentHealth = 15;
            damageCounters = 0;
            isRevealed = false;
            isActivated = false;
            hasUsedAbility = false;
            card = null;
            lane = laneIndex;
        }

        public KeepState(CardData keepCard, int laneIndex)
        {
            name = keepCard.name;
            // A keepHealth of zero or less on the card falls back to the default of 15, so a keep
            // never starts with zero health.
            maxHealth = keepCard.keepHealth > 0 ? keepCard.keepHealth : 15;
            currentHealth = maxHealth;
            damageCounters = 0;
            isRevealed = false;
            isActivated = false;
            hasUsedAbility = false;
            card = keepCard;
            lane = laneIndex;
        }

        public bool IsDestroyed => currentHealth <= 0;
    }

    /// <summary>
    /// A card entry in the graveyard, with its resurrect flag.
    /// </summary>
    [Serializable]
    public class GraveyardEntry
    {
        public CardData card;
        public bool resurrectUsed;

        public GraveyardEntry(CardData card, bool resurrectUsed = false)
        {
            this.card = card;
            this.resurrectUsed = resurrectUsed;
        }
    }

    /// <summary>
    /// A played resource on the resource row.
    /// </summary>
    [Serializable]
    public class ResourceSlot
    {
        public CardData card;
        public CardColor color;
        public bool tapped;

        public ResourceSlot(CardData card, CardColor color)
        {
            this.card = card;
            this.color = color;
            this.tapped = false;
        }
    }
}
