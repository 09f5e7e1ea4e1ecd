/*
 * Resolves one attack step. Each declared attacker either trades damage with a blocker, fights a
 * chosen enemy army, or strikes the defender's Keep in its own lane. Damage and death checks go
 * through KeepEffects so Keep rules apply. Deaths are collected during the pass and removed only
 * after every attacker has been handled. Callers build AttackerInfo records, check CanAttack and
 * CanBlock when declaring, then call ResolveCombat and display the log lines it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MelraVex
{
    /// <summary>
    /// One declared attack. ResolveCombat reads army, blocker, targetIsArmy, targetArmy and lane;
    /// lane indexes the defender's keeps list when the attack is neither blocked nor aimed at an
    /// army.
    /// </summary>
    [Serializable]
    public class AttackerInfo
    {
        public int lane;
        public int armyIndex;
        public string armyName;
        public CardInstance army;
        public string blockedBy;
        public int blockerLane;
        public int blockerIndex;
        public CardInstance blocker;
        public bool targetIsArmy;
        public CardInstance targetArmy;
        public int targetArmyIndex;
    }

    public static class CombatSystem
    {
        public static bool CanBlock(CardInstance attacker, CardInstance blocker)
        {
            // A Flying attacker can be blocked only by a blocker with Flying or Reach; every other
            // pairing is allowed.
            if (attacker.HasKeyword("Flying") && !blocker.HasKeyword("Flying") && !blocker.HasKeyword("Reach"))
                return false;
            return true;
        }

        public static bool CanAttack(CardInstance army)
        {
            // A Wall never attacks, even when it is not exhausted.
            if (army.HasKeyword("Wall")) return false;
            if (army.isExhausted) return false;
            return true;
        }

        public static List<string> ResolveCombat(List<AttackerInfo> attackers, PlayerState attackingPlayer, PlayerState defendingPlayer,
            Action<CardInstance, PlayerState, int> onDeath = null)
        {
            var log = new List<string>();
            var deadArmies = new List<CardInstance>();
            var deadBlockers = new List<CardInstance>();

            // Attackers resolve in list order. Cards found dead stay in their lanes until the loop
            // ends, and the IsDead check at the top is what skips them.
            foreach (var att in attackers)
            {
                if (att.army == null || att.army.IsDead) continue;

                // Command Center: triggers on any combat involving a defender
                if (att.blocker != null || att.targetIsArmy)
                {
                    // Only the first activated, undestroyed Command Center counts, so two copies
                    // still give one counter per attacker. The test above checks only blocker !=
                    // null, so the counter is added even when that blocker is already dead. The
                    // counter is added before the attack value is read below.
                    foreach (var k in attackingPlayer.keeps)
                    {
                        if (k.isActivated && !k.IsDestroyed && k.card?.name == "Command Center")
                        {
                            att.army.AddCounters(1);
                            log.Add("Command Center: +1/+1 counter on " + att.army.data.name + ".");
                            break;
                        }
                    }
                }

                if (att.blocker != null && !att.blocker.IsDead)
                {
                    // Both damage values are read before either is applied, so the fight is
                    // simultaneous. For example, attack 3 into a blocker with attack 2 and defence
                    // 2 puts 3 counters on the blocker and 2 on the attacker; the blocker's
                    // defence becomes 2 - 3 = -1, so it dies unless cannotDieThisTurn is set.
                    int atkDmg = KeepEffects.EffectiveAttack(att.army, attackingPlayer, defendingPlayer);
                    int blkDmg = KeepEffects.EffectiveAttack(att.blocker, defendingPlayer, attackingPlayer);

                    att.blocker.damageCounters += atkDmg;
                    att.army.damageCounters += blkDmg;

                    log.Add($"{att.army.data.name} fights {att.blocker.data.name} ({atkDmg} vs {blkDmg} damage)");

                    if (KeepEffects.IsEffectivelyDead(att.blocker, defendingPlayer, attackingPlayer))
                    {
                        log.Add($"{att.blocker.data.name} was destroyed!");
                        deadBlockers.Add(att.blocker);
                    }
                    if (KeepEffects.IsEffectivelyDead(att.army, attackingPlayer, defendingPlayer))
                    {
                        log.Add($"{att.army.data.name} was destroyed!");
                        deadArmies.Add(att.army);
                    }
                }
                else if (att.targetIsArmy && att.targetArmy != null && !att.targetArmy.IsDead)
                {
                    // The same simultaneous trade against a chosen army. The target is filed in
                    // deadBlockers, so its removal and death callback use the defending player.
                    int atkDmg = KeepEffects.EffectiveAttack(att.army, attackingPlayer, defendingPlayer);
                    int defDmg = KeepEffects.EffectiveAttack(att.targetArmy, defendingPlayer, attackingPlayer);
                    att.targetArmy.damageCounters += atkDmg;
                    att.army.damageCounters += defDmg;

                    log.Add($"{att.army.data.name} attacks {att.targetArmy.data.name} ({atkDmg} vs {defDmg} damage)");

                    if (KeepEffects.IsEffectivelyDead(att.targetArmy, defendingPlayer, attackingPlayer))
                    {
                        log.Add($"{att.targetArmy.data.name} was destroyed!");
                        deadBlockers.Add(att.targetArmy);
                    }
                    if (KeepEffects.IsEffectivelyDead(att.army, attackingPlayer, defendingPlayer))
                    {
                        log.Add($"{att.army.data.name} was destroyed!");
                        deadArmies.Add(att.army);
                    }
                }
                else
                {
                    int damage = KeepEffects.EffectiveAttack(att.army, attackingPlayer, defendingPlayer);
                    // Only damage to a Keep is reduced by Safe Zone; for example, attack 3 against
                    // two active Safe Zones lands 1.
                    damage = KeepEffects.ApplyKeepDamageReduction(damage, defendingPlayer);

                    // The Keep is chosen by the attacker's lane. A Keep that is already destroyed
                    // takes the hit with no effect and no log line.
                    var targetKeep = defendingPlayer.keeps[att.lane];
                    if (!targetKeep.IsDestroyed)
                    {
                        targetKeep.currentHealth -= damage;
                        log.Add($"{att.army.data.name} hits {targetKeep.name} for {damage} damage! ({targetKeep.currentHealth}/{targetKeep.maxHealth})");

                        // The destroyed check runs after the subtraction, so only the hit that
                        // crosses the threshold counts the Keep once toward destroyedKeeps and
                        // gives its card to the defender as a tapped resource slot.
                        if (targetKeep.IsDestroyed)
                        {
                            defendingPlayer.destroyedKeeps++;
                            log.Add($"*** {targetKeep.name} was DESTROYED! *** ({defendingPlayer.destroyedKeeps}/2 Keeps destroyed)");

                            if (targetKeep.card != null)
                            {
                                var slot = new ResourceSlot(targetKeep.card, targetKeep.card.primaryColor);
                                slot.tapped = true;
                                defendingPlayer.resources.Add(slot);
                            }
                        }
                    }
                }

                // Every attacker processed here ends exhausted, including one that has just died.
                att.army.isExhausted = true;
            }

            // Attackers are removed before defenders; each list holds cards of one player only.
            // Each dead army's death trigger runs first, in the lane it died in.
            foreach (var dead in deadArmies) { onDeath?.Invoke(dead, attackingPlayer, dead.lane); RemoveArmy(attackingPlayer, dead); }
            foreach (var dead in deadBlockers) { onDeath?.Invoke(dead, defendingPlayer, dead.lane); RemoveArmy(defendingPlayer, dead); }

            return log;
        }

        /// <summary>
        /// The card is removed from its lane only when its stored lane index is in range. Tokens
        /// leave no graveyard entry; other cards carry their resurrectUsed flag into it.
        /// </summary>
        public static void RemoveArmy(PlayerState player, CardInstance army)
        {
            if (army.lane >= 0 && army.lane < player.lanes.Count)
                player.lanes[army.lane].Remove(army);
            if (!army.isToken)
                player.AddToGraveyard(army.data, army.resurrectUsed);
        }
    }
}
