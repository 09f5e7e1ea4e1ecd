/*
 * Turns the server's wire objects, which use lowercase string keys and nullable fields, into the
 * client's card, army, keep, resource and player models. Lookup tables map strings to enums, and
 * each Parse method falls back to a fixed default instead of failing on unknown text.
 * ConvertPlayers builds both seats, and ConvertPlayer puts the smaller converters together: it
 * replaces hidden hand cards with placeholders and pads lanes and keeps to three. Hidden or null
 * cards convert to null, and the callers skip them.
 */
using System.Collections.Generic;
using MelraVex;

namespace MelraVex.Network
{
    /// <summary>
    /// Converts server state objects to client state objects.
    /// When hidden data is present, uses approximations from state.
    /// </summary>
    public static class StateConverter
    {
        /// <summary>
        /// Keys are lowercase, and every lookup lowercases its input first, so "Waffen" and
        /// "WAFFEN" both match.
        /// </summary>
        private static readonly Dictionary<string, CardColor> ColorMap = new Dictionary<string, CardColor>
        {
            { "waffen", CardColor.Waffen },
            { "macht", CardColor.Macht },
            { "laender", CardColor.Laender },
            { "glaube", CardColor.Glaube },
            { "wissen", CardColor.Wissen },
            { "gold", CardColor.Gold }
        };

        private static readonly Dictionary<string, CardType> TypeMap = new Dictionary<string, CardType>
        {
            { "army", CardType.Army },
            { "reaction", CardType.Reaction },
            { "tactic", CardType.Tactic },
            { "keep", CardType.Keep }
        };

        private static readonly Dictionary<string, GamePhase> PhaseMap = new Dictionary<string, GamePhase>
        {
            { "draw", GamePhase.Draw },
            { "upkeep", GamePhase.Upkeep },
            { "attack", GamePhase.Attack },
            { "block", GamePhase.Block },
            { "damage", GamePhase.Damage },
            { "build", GamePhase.Build },
            { "end", GamePhase.End }
        };

        /// <summary>
        /// Null or unknown text yields Draw. Example: "Attack" lowercases to "attack" and returns
        /// Attack, while "lunch" returns Draw.
        /// </summary>
        public static GamePhase ParsePhase(string s)
        {
            if (s != null && PhaseMap.TryGetValue(s.ToLower(), out var p)) return p;
            return GamePhase.Draw;
        }

        /// <summary>
        /// Null or unknown colors fall back to Gold, the same color the hidden-card placeholders
        /// use.
        /// </summary>
        public static CardColor ParseColor(string s)
        {
            if (s != null && ColorMap.TryGetValue(s.ToLower(), out var c)) return c;
            return CardColor.Gold;
        }

        /// <summary>
        /// Null or unknown types fall back to Army.
        /// </summary>
        public static CardType ParseType(string s)
        {
            if (s != null && TypeMap.TryGetValue(s.ToLower(), out var t)) return t;
            return CardType.Army;
        }

        /// <summary>
        /// Convert a ServerCardData to client CardData.
        /// </summary>
        public static CardData ConvertCard(ServerCardData sc)
        {
            // Hidden cards return null so callers can skip or replace them; a missing id, name or
            // description falls back to 0, "Unbekannt" or an empty string.
            if (sc == null || sc.hidden) return null;
            var card = new CardData
            {
                id = sc.id ?? 0,
                name = sc.name ?? "Unbekannt",
                cardType = ParseType(sc.card_type),
                description = sc.description ?? "",
                primaryColor = ParseColor(sc.primary_color),
                secondaryColor = sc.secondary_color != null ? (CardColor?)ParseColor(sc.secondary_color) : null,
                attack = sc.attack ?? 0,
                defense = sc.defense ?? 0,
                keepHealth = sc.keep_health ?? 0,
                artFilename = sc.art_filename,
                keywords = sc.keywords ?? new List<string>()
            };
            // The keys "farblos" and "colorless" match only in exactly that case and set the
            // generic cost. Other keys go through the color table, and unknown keys are dropped.
            // Example: {"waffen":2,"farblos":1} gives manaCost[Waffen]=2 and colorlessCost=1.
            if (sc.mana_cost != null)
            {
                foreach (var kv in sc.mana_cost)
                {
                    if (kv.Key == "farblos" || kv.Key == "colorless")
                        card.colorlessCost = kv.Value;
                    else if (ColorMap.TryGetValue(kv.Key.ToLower(), out var color))
                        card.manaCost[color] = kv.Value;
                }
            }
            return card;
        }

        /// <summary>
        /// Convert a ServerArmyInstance to client CardInstance.
        /// </summary>
        public static CardInstance ConvertArmy(ServerArmyInstance sa)
        {
            if (sa == null) return null;
            // Reuses the card conversion, so a hidden army yields null and is left out of its
            // lane.
            var card = ConvertCard(sa);
            if (card == null) return null;
            // Overwrites the base values from ConvertCard with the server's effective attack and
            // defense.
            card.attack = sa.effective_attack;
            card.defense = sa.effective_defense;
            return new CardInstance(card, sa.lane)
            {
                currentDefense = sa.current_defense,
                damageCounters = sa.damage_counters,
                isExhausted = sa.is_exhausted,
                resurrectUsed = sa.resurrect_used
            };
        }

        /// <summary>
        /// Convert a ServerKeepState to client KeepState.
        /// </summary>
        public static KeepState ConvertKeep(ServerKeepState sk)
        {
            if (sk == null) return null;
            var card = sk.card != null ? ConvertCard(sk.card) : null;
            // A keep whose card is absent or hidden still gets a KeepState for its lane, built
            // through the card-less constructor.
            var keep = card != null ? new KeepState(card, sk.lane) : new KeepState(sk.lane);
            // A null server name keeps whatever name the constructor assigned.
            keep.name = sk.name ?? keep.name;
            keep.maxHealth = sk.max_health;
            keep.currentHealth = sk.current_health;
            keep.damageCounters = sk.damage_counters;
            keep.isRevealed = sk.is_revealed;
            keep.isActivated = sk.is_activated;
            keep.hasUsedAbility = sk.has_used_ability;
            return keep;
        }

        public static ResourceSlot ConvertResource(ServerResourceSlot sr)
        {
            if (sr == null) return null;
            var card = sr.card != null ? ConvertCard(sr.card) : null;
            // The slot color is parsed separately from the card, so a slot whose card is hidden
            // still gets its color.
            var color = ParseColor(sr.color);
            return new ResourceSlot(card, color) { tapped = sr.tapped };
        }

        public static Dictionary<CardColor, int> ConvertManaPool(Dictionary<string, int> pool)
        {
            // Every color starts at 0, so lookups on the result never miss, and unknown keys are
            // ignored. Example: {"Waffen":3} gives Waffen 3 and 0 for every other color.
            var result = new Dictionary<CardColor, int>();
            foreach (CardColor c in System.Enum.GetValues(typeof(CardColor)))
                result[c] = 0;
            if (pool != null)
            {
                foreach (var kv in pool)
                {
                    if (ColorMap.TryGetValue(kv.Key.ToLower(), out var c))
                        result[c] = kv.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Convert full server state to client PlayerState for a given player number.
        /// </summary>
        public static (PlayerState, PlayerState) ConvertPlayers(ServerGameState state, int myPlayerNum)
        {
            // Players are keyed "1" and "2"; a missing entry still yields an empty PlayerState for
            // that seat.
            var p1 = ConvertPlayer(state.players != null && state.players.ContainsKey("1") ? state.players["1"] : null, 1, myPlayerNum);
            var p2 = ConvertPlayer(state.players != null && state.players.ContainsKey("2") ? state.players["2"] : null, 2, myPlayerNum);
            return (p1, p2);
        }

        private static PlayerState ConvertPlayer(ServerPlayerState sp, int playerNum, int myPlayerNum)
        {
            var ps = new PlayerState($"Player {playerNum}", playerNum);
            // Without server data, the player keeps only its name and number.
            if (sp == null) return ps;

            ps.hasPlayedResource = sp.has_played_resource;
            ps.destroyedKeeps = sp.destroyed_keeps;
            ps.resourceToken = sp.resource_token;

            ps.hand.Clear();
            if (sp.hand != null)
                foreach (var sc in sp.hand)
                {
                    // Hidden hand cards become placeholders so the hand count matches the
                    // server's.
                    if (sc.hidden)
                        ps.hand.Add(new CardData { name = "?", cardType = CardType.Army, primaryColor = CardColor.Gold });
                    else
                    { var cd = ConvertCard(sc); if (cd != null) ps.hand.Add(cd); }
                }

            ps.deck.Clear();
            // CRITICAL: Don't put CardDatabase templates in deck — mutating them corrupts art rendering
            for (int i = 0; i < sp.deck_count; i++)
                ps.deck.Add(new CardData { name = "?", primaryColor = CardColor.Gold });

            ps.graveyard.Clear();
            if (sp.graveyard != null)
                foreach (var sc in sp.graveyard)
                {
                    var cd = ConvertCard(sc);
                    // Hidden graveyard cards are dropped; each card's own resurrect flag is passed
                    // along with it.
                    if (cd != null) ps.AddToGraveyard(cd, sc.resurrect_used);
                }

            ps.resources.Clear();
            if (sp.resources != null)
                foreach (var sr in sp.resources) { var r = ConvertResource(sr); if (r != null) ps.resources.Add(r); }

            ps.lanes.Clear();
            // Always exactly three lanes: missing or null server lanes become empty lists, and any
            // lane past the third is ignored.
            for (int l = 0; l < 3; l++)
            {
                var lane = new List<CardInstance>();
                if (sp.lanes != null && l < sp.lanes.Count && sp.lanes[l] != null)
                    foreach (var sa in sp.lanes[l])
                    { var ca = ConvertArmy(sa); if (ca != null) lane.Add(ca); }
                ps.lanes.Add(lane);
            }

            ps.keeps.Clear();
            // Padded afterwards to three keeps, each new one built from its index. Example: one
            // server keep gives that keep plus new KeepState(1) and KeepState(2).
            if (sp.keeps != null)
                foreach (var sk in sp.keeps) ps.keeps.Add(ConvertKeep(sk));
            while (ps.keeps.Count < 3) ps.keeps.Add(new KeepState(ps.keeps.Count));

            // Replaced with a complete map rather than merged, so every color has an entry.
            ps.manaPool = ConvertManaPool(sp.mana_pool);
            return ps;
        }

        /// <summary>
        /// Convert attacker infos from server response.
        /// </summary>
        public static List<AttackerInfo> ConvertAttackers(List<ServerAttackerInfo> attackers, PlayerState attackingPlayer)
        {
            var result = new List<AttackerInfo>();
            if (attackers == null) return result;
            foreach (var sa in attackers)
            {
                // Only the exact string "army" marks an army target, and a null target index
                // becomes 0.
                var ai = new AttackerInfo
                {
                    lane = sa.lane,
                    armyIndex = sa.army_index,
                    armyName = sa.army_name ?? "?",
                    targetIsArmy = sa.target_type == "army",
                    targetArmyIndex = sa.target_index ?? 0
                };
                // Resolve local references
                if (attackingPlayer != null && sa.lane >= 0 && sa.lane < attackingPlayer.lanes.Count &&
                    sa.army_index >= 0 && sa.army_index < attackingPlayer.lanes[sa.lane].Count)
                    ai.army = attackingPlayer.lanes[sa.lane][sa.army_index];
                // ai.army stays unset when no attacking player is given or the lane or index is
                // out of range; the entry is still added.
                result.Add(ai);
            }
            return result;
        }
    }
}
