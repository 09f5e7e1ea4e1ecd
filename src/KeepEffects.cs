/*
 * Rules for Keep cards: combat stat helpers, damage reduction for Keeps, the automatic upkeep cost
 * of Sanctum of Steel, click abilities for the upkeep phase, and the set of Keeps with standing
 * effects. Keeps are recognised only by their exact card name string. CombatSystem calls
 * EffectiveAttack, IsEffectivelyDead and ApplyKeepDamageReduction while resolving fights. On the
 * click path, CanUseClickAbility is checked before ExecuteClickAbility, which sets hasUsedAbility
 * to block repeat use. Upkeep and click actions report their results as log strings.
 */
using System;
using System.Collections.Generic;

namespace MelraVex
{
    public static class KeepEffects
    {
        /// <summary>
        /// Returns 0 for every input, so EffectiveAttack comes down to the army's BaseAttack
        /// floored at 0.
        /// </summary>
        public static int GetAttackModifier(int lane, PlayerState owner, PlayerState opponent)
        {
            // Command Center: +1/+1 on each combat (counters added in ResolveCombat)
            // No passive attack modifier needed here

            return 0;
        }

        /// <summary>
        /// Returns 0 for every input, so EffectiveDefense is BaseDefense minus damageCounters.
        /// </summary>
        public static int GetDefenseModifier(int lane, PlayerState owner, PlayerState opponent)
        {
            // No current persistent defense modifiers
            // Command Center handled via combat counters
            return 0;
        }

        public static int EffectiveAttack(CardInstance army, PlayerState owner, PlayerState opponent)
        {
            int baseAtk = army.BaseAttack;
            int mods = GetAttackModifier(army.lane, owner, opponent);
            int effective = baseAtk + mods;
            // A negative attack is clamped to 0, so adding it to damageCounters can never lower
            // them.
            return effective < 0 ? 0 : effective;
        }

        public static int EffectiveDefense(CardInstance army, PlayerState owner, PlayerState opponent)
        {
            // Damage is stored as counters and subtracted here, so the result can go negative; for
            // example, defence 2 with 3 counters gives -1.
            int baseDef = army.BaseDefense - army.damageCounters;
            int mods = GetDefenseModifier(army.lane, owner, opponent);
            return baseDef + mods;
        }

        public static bool IsEffectivelyDead(CardInstance army, PlayerState owner, PlayerState opponent)
        {
            // Zero or less means dead, unless cannotDieThisTurn is set; that flag keeps the army
            // alive at any amount of damage.
            return EffectiveDefense(army, owner, opponent) <= 0 && !army.cannotDieThisTurn;
        }

        // Safe Zone: defender's Keeps take 1 less damage from combat
        public static int ApplyKeepDamageReduction(int damage, PlayerState defender)
        {
            // Each matching Keep subtracts 1, floored at 0, so the reductions stack: damage 1
            // against two Safe Zones gives 0, not -1.
            foreach (var k in defender.keeps)
            {
                if (k.isActivated && !k.IsDestroyed && k.card != null && k.card.name == "Safe Zone")
                    damage = Math.Max(0, damage - 1);
            }
            return damage;
        }

        // Auto upkeep effects
        public static List<string> ExecuteAutoUpkeepEffects(PlayerState player)
        {
            var log = new List<string>();
            // Only activated, undestroyed Sanctum of Steel Keeps are charged, and each one pays on
            // its own.
            foreach (var keep in player.keeps)
            {
                // Sanctum of Steel: at the beginning of the upkeep pay 2 resources or turn face down
                if (!keep.isActivated || keep.IsDestroyed || keep.card?.name != "Sanctum of Steel") continue;
                // Two untapped resources are needed, and the first two in list order are tapped.
                // With fewer, nothing is tapped and the Keep is turned face down by clearing both
                // isActivated and isRevealed, so it is no longer charged and fails every
                // activation check elsewhere.
                var ready = player.resources.FindAll(r => !r.tapped);
                if (ready.Count >= 2)
                {
                    ready[0].tapped = true;
                    ready[1].tapped = true;
                    log.Add("Sanctum of Steel: 2 resources paid.");
                }
                else
                {
                    keep.isActivated = false;
                    keep.isRevealed = false;
                    log.Add("Sanctum of Steel: 2 resources not paid, turned face down.");
                }
            }
            return log;
        }

        // === CLICK ABILITIES ===
        public static bool HasClickAbility(KeepState keep)
        {
            if (keep.card == null) return false;
            // The names that respond to clicks; several of them return null from
            // ExecuteClickAbility.
            return keep.card.name switch
            {
                "Bombard Tower" => true,
                "Army Logistics" => true,
                "Altar" => true,
                "Memorial Service" => true,
                "Infirmary" => true,
                "Sanctum of Steel" => true,
                "Grammar School" => true,
                "Acervus Scriptorum" => true,
                "Insect Colony" => true,
                "Grove Refuge" => true,
                "Cultivation Chamber" => true,
                "Living Catapult" => true,
                "Melting Pot" => true,
                "Information Den" => true,
                _ => false,
            };
        }

        public static bool CanUseClickAbility(KeepState keep, GamePhase phase)
        {
            // Needs a listed name, an activated and undestroyed Keep, an unused ability and the
            // Upkeep phase; if any one fails, the result is false.
            if (!HasClickAbility(keep)) return false;
            if (!keep.isActivated || keep.IsDestroyed) return false;
            if (keep.hasUsedAbility) return false;
            if (phase != GamePhase.Upkeep) return false;
            return true;
        }

        public static string ExecuteClickAbility(KeepState keep, PlayerState player)
        {
            if (keep.card == null) return null;
            // The flag is set before the switch, so every Keep that reaches it counts as used,
            // including those whose case returns null.
            keep.hasUsedAbility = true;

            switch (keep.card.name)
            {
                case "Acervus Scriptorum":
                {
                    // A null from DrawCard is reported as an empty deck.
                    var drawn = player.DrawCard();
                    if (drawn != null)
                        return $"Acervus Scriptorum: {player.name} draws {drawn.name}.";
                    return "Acervus Scriptorum: No cards in deck.";
                }
                case "Grove Refuge":
                    // Adds one Laender mana, creating the pool entry if it is missing.
                    if (player.manaPool.ContainsKey(CardColor.Laender))
                        player.manaPool[CardColor.Laender] += 1;
                    else
                        player.manaPool[CardColor.Laender] = 1;
                    return "Grove Refuge grants 1 Land mana.";

                case "Cultivation Chamber":
                    if (player.deck.Count > 0)
                    {
                        // Moves the top card (index 0) of the deck into the resource area as a new
                        // slot; unlike the slot CombatSystem makes for a destroyed Keep, tapped is
                        // not set here.
                        var top = player.deck[0];
                        player.deck.RemoveAt(0);
                        player.resources.Add(new ResourceSlot(top, top.primaryColor));
                        return $"Cultivation Chamber: {top.name} added to resource area.";
                    }
                    return "Cultivation Chamber: No cards in deck.";

                case "Memorial Service":
                {
                    // Lanes are tried from 0 to 2, and the token goes into the first lane with
                    // fewer than 4 cards. It enters exhausted and marked as a token, so it leaves
                    // no graveyard entry when removed.
                    for (int l = 0; l < 3; l++)
                    {
                        if (player.lanes[l].Count < 4)
                        {
                            var token = new CardInstance(CreateToken("Undead Token", 1, 1, CardColor.Macht, "Undead"), l);
                            token.isToken = true;
                            token.isExhausted = true;
                            player.lanes[l].Add(token);
                            return $"Memorial Service: 1/1 Undead Token created on Lane {l + 1}.";
                        }
                    }
                    return "Memorial Service: No space for token.";
                }

                case "Insect Colony":
                {
                    // Same lane search as Memorial Service, but the token is a Laender Insect.
                    for (int l = 0; l < 3; l++)
                    {
                        if (player.lanes[l].Count < 4)
                        {
                            var token = new CardInstance(CreateToken("Insect Token", 1, 1, CardColor.Laender, "Insect"), l);
                            token.isToken = true;
                            token.isExhausted = true;
                            player.lanes[l].Add(token);
                            return $"Insect Colony: 1/1 Insect Token created on Lane {l + 1}.";
                        }
                    }
                    return "Insect Colony: No space for token.";
                }

                // These four, like Army Logistics, Sanctum of Steel and Melting Pot further down,
                // return null with the ability already marked as used.
                case "Bombard Tower":
                    return null;
                case "Infirmary":
                    return null;
                case "Living Catapult":
                    return null;
                case "Grammar School":
                    return null;

                case "Altar":
                {
                    if (player.deck.Count > 0)
                    {
                        // Mills the top card into the graveyard first, then searches from the last
                        // graveyard index down to 0 for an Army whose subtype contains "Undead"; a
                        // null subtype counts as empty.
                        var milled = player.deck[0];
                        player.deck.RemoveAt(0);
                        player.AddToGraveyard(milled, false);
                        int graveyardIdx = player.graveyard.Count - 1;

                        while (graveyardIdx >= 0)
                        {
                            var entry = player.graveyard[graveyardIdx];
                            if (entry.card.cardType == CardType.Army && (entry.card.subtype ?? "").Contains("Undead"))
                            {
                                for (int l = 0; l < 3; l++)
                                {
                                    // The first lane with fewer than 4 cards takes the raised
                                    // card, exhausted. If every lane is full, the scan moves on to
                                    // older entries, which cannot fit either, and the method ends
                                    // with the no-undead message.
                                    if (player.lanes[l].Count < 4)
                                    {
                                        player.graveyard.RemoveAt(graveyardIdx);
                                        var resurrected = new CardInstance(entry.card, l);
                                        resurrected.isExhausted = true;
                                        player.lanes[l].Add(resurrected);
                                        return $"Altar: Milled {milled.name}. {entry.card.name} raised from graveyard to Lane {l + 1}.";
                                    }
                                }
                            }
                            graveyardIdx--;
                        }
                        return $"Altar: Milled {milled.name}. No undead in graveyard to raise.";
                    }
                    return "Altar: No cards in deck to mill.";
                }

                case "Army Logistics":
                    return null;
                case "Sanctum of Steel":
                    return null;
                case "Melting Pot":
                    return null;
                case "Information Den":
                    // Only reports the top card; the deck is left unchanged.
                    if (player.deck.Count > 0)
                    {
                        var top = player.deck[0];
                        return $"Information Den: Top card is {top.name}.";
                    }
                    return "Information Den: Deck is empty.";
            }
            // Names with no case in the switch also return null.
            return null;
        }

        // === PERMANENT EFFECTS ===
        public static bool HasPassiveEffect(KeepState keep)
        {
            if (keep.card == null) return false;
            // Names with standing effects; Command Center and Safe Zone take effect through
            // CombatSystem and ApplyKeepDamageReduction.
            return keep.card.name switch
            {
                "Command Center" => true,
                "Undertaker's Office" => true,
                "Safe Zone" => true,
                "Book Burning" => true,
                "Oedlingen" => true,
                "Marketplace" => true,
                "Reforestation Chamber" => true,
                "Wealthwood" => true,
                "Confession Chamber" => true,
                _ => false,
            };
        }

        public static string GetAbilityDescription(KeepState keep)
        {
            // A Keep with no card gets fixed text; otherwise the card's own description is
            // returned.
            if (keep.card == null) return "No ability.";
            return keep.card.description;
        }

        public static CardData CreateToken(string name, int atk, int def, CardColor color, string subtype = "")
        {
            // Wrapper over CardDatabase.MakeToken, used by the token abilities above.
            return CardDatabase.MakeToken(name, atk, def, color, subtype);
        }
    }
}
