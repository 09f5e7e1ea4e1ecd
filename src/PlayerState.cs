/*
 * Holds one player's card zones, lanes, keeps, resource slots and mana pool, and carries out
 * drawing, shuffling, tapping and paying costs for that player. Tapping a resource slot adds one
 * mana of its color to manaPool. CanPayCost checks a cost against a copy of the pool, and PayCost
 * deducts the same cost from the real pool without checking, so it relies on a prior true result
 * for the same arguments. In both, gold covers a shortfall in another color at two gold per
 * missing mana. CanPotentiallyPay runs the same check while also counting untapped slots as if
 * they were tapped.
 */
using System.Collections.Generic;
using System;

namespace MelraVex
{
    [Serializable]
    public class PlayerState
    {
        public string name;
        public int playerNum;
        public bool hasPlayedResource;
        public int destroyedKeeps;
        public bool resourceToken;

        public List<CardData> deck = new List<CardData>();
        public List<CardData> hand = new List<CardData>();
        public List<GraveyardEntry> graveyard = new List<GraveyardEntry>();
        public List<ResourceSlot> resources = new List<ResourceSlot>();
        public List<List<CardInstance>> lanes = new List<List<CardInstance>>();
        public List<KeepState> keeps = new List<KeepState>();

        // Mana pool for paying costs
        public Dictionary<CardColor, int> manaPool = new Dictionary<CardColor, int>();

        public PlayerState(string name, int playerNum)
        {
            this.name = name;
            this.playerNum = playerNum;
            this.hasPlayedResource = false;
            this.destroyedKeeps = 0;
            // Player 2 starts holding the resource token; any other player number starts without
            // it.
            this.resourceToken = (playerNum == 2);

            // 3 lanes per player
            for (int i = 0; i < 3; i++)
            {
                // Every player gets exactly three empty lanes here, and later code indexes lanes
                // by position.
                lanes.Add(new List<CardInstance>());
            }

            // Seeds every CardColor key with zero, which PayCost and the tap methods need because
            // they use the indexer without ContainsKey.
            ResetManaPool();
        }

        public void SetKeeps(List<CardData> keepCards)
        {
            // Always rebuilds exactly three keeps at positions 0 to 2. With two cards, for
            // example, positions 0 and 1 get those cards and position 2 gets an empty keep. A null
            // entry also yields an empty keep, and cards past the third are ignored.
            keeps.Clear();
            for (int i = 0; i < 3; i++)
            {
                if (i < keepCards.Count && keepCards[i] != null)
                {
                    keeps.Add(new KeepState(keepCards[i], i));
                }
                else
                {
                    keeps.Add(new KeepState(i));
                }
            }
        }

        public void ResetManaPool()
        {
            // Clearing and re-adding every enum value leaves no key missing, so manaPool[color]
            // cannot throw later.
            manaPool.Clear();
            foreach (CardColor color in Enum.GetValues(typeof(CardColor)))
            {
                manaPool[color] = 0;
            }
        }

        public void ShuffleDeck()
        {
            // Fisher-Yates shuffle on the engine's one generator, so decks shuffled in the same
            // tick still differ.
            int n = deck.Count;
            while (n > 1)
            {
                n--;
                // Unity's integer Range excludes its upper bound, so n + 1 lets k equal n and a
                // card may stay where it is.
                int k = UnityEngine.Random.Range(0, n + 1);
                var temp = deck[n];
                deck[n] = deck[k];
                deck[k] = temp;
            }
        }

        public CardData DrawCard()
        {
            // On an empty deck nothing moves and the caller gets null. The top of the deck is
            // index 0.
            if (deck.Count == 0) return null;
            var card = deck[0];
            deck.RemoveAt(0);
            hand.Add(card);
            return card;
        }

        public void DrawStartingHand()
        {
            // Makes seven draws. If the deck holds fewer than seven cards, the remaining draws
            // return null and the hand gets only what was left.
            for (int i = 0; i < 7; i++)
            {
                DrawCard();
            }
        }

        public bool CanPayCost(Dictionary<CardColor, int> cost, int colorless = 0)
        {
            // Spends from a copy, so a failed or successful check never changes the real pool.
            var tempPool = new Dictionary<CardColor, int>(manaPool);

            // Colors are settled in the dictionary's enumeration order, so gold spent on an
            // earlier color's shortfall is no longer there for a later one.
            foreach (var kvp in cost)
            {
                if (kvp.Value <= 0) continue;
                
                var color = kvp.Key;
                int required = kvp.Value;
                
                if (tempPool.ContainsKey(color) && tempPool[color] >= required)
                {
                    tempPool[color] -= required;
                }
                else
                {
                    // Can use gold as wild (2 gold = 1 color)
                    int available = tempPool.ContainsKey(color) ? tempPool[color] : 0;
                    // The shortfall costs two gold per missing mana. For example, needing 3 Waffen
                    // with 1 Waffen in the pool takes (3-1)*2 = 4 gold, and the Waffen is used up.
                    int needed = (required - available) * 2;
                    // A gold requirement itself cannot be covered by the two-for-one rule, so
                    // missing gold fails at once.
                    if (color != CardColor.Gold && tempPool.ContainsKey(CardColor.Gold) && tempPool[CardColor.Gold] >= needed)
                    {
                        tempPool[color] = 0;
                        tempPool[CardColor.Gold] -= needed;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // Check colorless costs
            if (colorless > 0)
            {
                // Colorless is checked against whatever is left of every color. For example,
                // leftovers of {Waffen 1, Gold 2} cover a colorless cost of 3 but not 4.
                int totalRemaining = 0;
                foreach (var val in tempPool.Values)
                    totalRemaining += val;

                if (totalRemaining < colorless)
                    return false;
            }

            return true;
        }

        public void PayCost(Dictionary<CardColor, int> cost, int colorless = 0)
        {
            foreach (var kvp in cost)
            {
                if (kvp.Value <= 0) continue;
                
                var color = kvp.Key;
                int required = kvp.Value;
                
                // The indexer is used directly here, which depends on ResetManaPool having created
                // every key.
                if (manaPool[color] >= required)
                {
                    manaPool[color] -= required;
                }
                else
                {
                    // Pay with gold (2:1)
                    int shortfall = required - manaPool[color];
                    int goldNeeded = shortfall * 2;
                    // The color's own mana is spent first, and the gold goes only to the
                    // remainder, matching the check in CanPayCost.
                    manaPool[color] = 0;
                    manaPool[CardColor.Gold] -= goldNeeded;
                }
            }

            if (colorless > 0)
            {
                // Pay colorless with any remaining mana, largest pools first
                int remaining = colorless;
                var sortedColors = new List<CardColor>(manaPool.Keys);
                // Sorts colors from largest to smallest amount, so colorless drains the biggest
                // pools first. For example, {Gold 4, Waffen 1} paying 2 colorless leaves {Gold 2,
                // Waffen 1}.
                sortedColors.Sort((a, b) => manaPool[b].CompareTo(manaPool[a]));
                
                foreach (var color in sortedColors)
                {
                    // Stops once the colorless amount is covered. If the pool runs out first, the
                    // rest simply goes unpaid.
                    if (remaining <= 0) break;
                    int pay = Math.Min(manaPool[color], remaining);
                    manaPool[color] -= pay;
                    remaining -= pay;
                }
            }
        }

        // Tap resources to generate mana
        public void TapAllResources()
        {
            foreach (var slot in resources)
            {
                // Slots that are already tapped are skipped, so each slot adds at most one mana
                // until it is untapped.
                if (!slot.tapped)
                {
                    slot.tapped = true;
                    manaPool[slot.color] += 1;
                }
            }
        }

        public void UntapAllResources()
        {
            foreach (var slot in resources)
            {
                // Only clears the flags. Mana already added stays in the pool, unlike
                // UntapResource, which takes it back.
                slot.tapped = false;
            }
        }

        public bool TapResource(int index)
        {
            // An index out of range or a slot that is already tapped returns false and leaves the
            // pool unchanged.
            if (index < 0 || index >= resources.Count) return false;
            var slot = resources[index];
            if (slot.tapped) return false;
            slot.tapped = true;
            manaPool[slot.color] += 1;
            return true;
        }

        public bool UntapResource(int index)
        {
            if (index < 0 || index >= resources.Count) return false;
            var slot = resources[index];
            // Takes back the one mana of the slot's color; if that mana was already spent, the
            // slot stays tapped.
            if (!slot.tapped || manaPool.GetValueOrDefault(slot.color) <= 0) return false;
            slot.tapped = false;
            manaPool[slot.color] -= 1;
            return true;
        }

        public bool CanPotentiallyPay(Dictionary<CardColor, int> cost, int colorless = 0)
        {
            // Simulate: current pool + untapped resources
            var tempPool = new Dictionary<CardColor, int>(manaPool);
            foreach (var slot in resources)
            {
                if (!slot.tapped)
                {
                    // Missing colors are added with zero first, so a slot of any color can be
                    // counted even on a pool that was not reset.
                    if (!tempPool.ContainsKey(slot.color))
                        tempPool[slot.color] = 0;
                    // Each untapped slot counts as one mana. For example, a pool of {Gold 1} with
                    // two untapped gold slots is checked as 3 gold. No real slot is tapped.
                    tempPool[slot.color] += 1;
                }
            }
            // Now check if cost can be paid from tempPool
            foreach (var kvp in cost)
            {
                if (kvp.Value <= 0) continue;
                var color = kvp.Key;
                int required = kvp.Value;
                // From here on, the same rules as CanPayCost apply: gold pays two for one, except
                // for gold itself, and colorless draws on any leftovers.
                if (tempPool.ContainsKey(color) && tempPool[color] >= required)
                {
                    tempPool[color] -= required;
                }
                else
                {
                    int available = tempPool.ContainsKey(color) ? tempPool[color] : 0;
                    int needed = (required - available) * 2;
                    if (color != CardColor.Gold && tempPool.ContainsKey(CardColor.Gold) && tempPool[CardColor.Gold] >= needed)
                    {
                        tempPool[color] = 0;
                        tempPool[CardColor.Gold] -= needed;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (colorless > 0)
            {
                int totalRemaining = 0;
                foreach (var val in tempPool.Values)
                    totalRemaining += val;
                if (totalRemaining < colorless)
                    return false;
            }
            return true;
        }

        public void StartTurn()
        {
            // Only per-turn flags are reset here. Resources are not untapped and the mana pool is
            // not emptied, since UntapAllResources and ResetManaPool handle those separately.
            hasPlayedResource = false;
            // Clear summoning sickness from creatures
            foreach (var lane in lanes)
            {
                foreach (var card in lane)
                {
                    // Clears exhaustion on every card in all three lanes, so each one can act
                    // again this turn.
                    card.isExhausted = false;
                }
            }
            // Reset keep ability usage
            foreach (var keep in keeps)
            {
                keep.hasUsedAbility = false;
            }
        }

        public void AddToGraveyard(CardData card, bool resurrectUsed = false)
        {
            // The resurrectUsed flag is stored on the entry so that later code can tell whether
            // this card's resurrection was already spent.
            graveyard.Add(new GraveyardEntry(card, resurrectUsed));
        }

        public int DeckCount => deck.Count;
        public int HandCount => hand.Count;
        public int GraveyardCount => graveyard.Count;
        public int TotalMana
        {
            get
            {
                // Sums every color, gold included. This is the same total the colorless checks
                // compare against.
                int total = 0;
                foreach (var kvp in manaPool)
                    total += kvp.Value;
                return total;
            }
        }
    }
}
