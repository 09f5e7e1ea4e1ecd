/*
 * Builds the game's fixed card catalogue and keep catalogue as freshly constructed CardData lists.
 * Every entry is numbered through one shared static counter, and each catalogue method resets that
 * counter before it starts building. As a result, cards always get ids 1 to 96 in list order and
 * keeps get 200 to 222, so the two ranges never overlap and an entry keeps the same id on every
 * build. The two lookup methods build their dictionaries lazily from those lists on first use and
 * keep them from then on. CreateDeck and CreateKeepSet clone fixed slices of the catalogues, and
 * MakeToken builds id-0 army cards outside both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelraVex
{
    /// <summary>
    /// Database of all cards in the game, organized by faction.
    /// </summary>
    public static class CardDatabase
    {
        // === Lookup caches ===
        private static Dictionary<int, CardData> _cardCache;
        /// <summary>
        /// Both caches stay null until the first lookup of their kind and are never cleared or
        /// rebuilt afterwards. The objects they hold come from one particular build, so they are
        /// separate instances from anything a later GetAllCards or GetAllKeeps call returns, even
        /// where the ids match.
        /// </summary>
        private static Dictionary<int, CardData> _keepCache;

        /// <summary>
        /// Returns the cached instance for an id, or null when no catalogue card carries it. The
        /// same object comes back on every lookup of that id. For example, id 0, which MakeToken
        /// gives every token, returns null, and so does any keep id from 200 up, because keeps live
        /// only in the other cache.
        /// </summary>
        public static CardData GetCardById(int id)
        {
            // Lazy build: the first call pays for one full GetAllCards pass of 96 MakeCard calls,
            // and every later call is only a dictionary lookup.
            if (_cardCache == null)
            {
                _cardCache = new Dictionary<int, CardData>();
                // The indexer assignment, unlike Add, would let a repeated id overwrite the
                // earlier entry instead of throwing; the counter gives every card a distinct id,
                // so nothing is overwritten here. Building the cache runs GetAllCards, which
                // resets _nextId as a side effect, and leaves the counter at 97.
                foreach (var c in GetAllCards()) _cardCache[c.id] = c;
            }
            // TryGetValue avoids a KeyNotFoundException for unknown ids, so callers get null back
            // instead and must check for it before using the result.
            return _cardCache.TryGetValue(id, out var card) ? card : null;
        }

        /// <summary>
        /// Works the same way as GetCardById but over the keep catalogue, whose valid ids are 200
        /// to 222. A card id such as 1 returns null here, even though GetCardById(1) finds
        /// Sellsword.
        /// </summary>
        public static CardData GetKeepById(int id)
        {
            if (_keepCache == null)
            {
                _keepCache = new Dictionary<int, CardData>();
                // Building this cache calls GetAllKeeps, which sets _nextId to 200 and leaves it
                // at 223 when it finishes. Nothing reads the counter again until the next
                // catalogue build resets it.
                foreach (var k in GetAllKeeps()) _keepCache[k.id] = k;
            }
            // Unknown ids give null rather than an exception, which matches GetCardById.
            return _keepCache.TryGetValue(id, out var keep) ? keep : null;
        }

        /// <summary>
        /// MakeCard reads and increments this counter. Each id therefore depends only on the most
        /// recent reset and on how many MakeCard calls have come after it, so the resets at the top
        /// of GetAllCards and GetAllKeeps are what keep ids stable across repeated builds.
        /// </summary>
        private static int _nextId = 1;

        /// <summary>
        /// MakeCard takes the current counter value as the id and then increments it, so the first
        /// card after the reset to 1 gets id 1 and leaves the counter at 2. Faction costs go into
        /// manaCost and the generic part goes into colorlessCost. For example, Zeppelin gets
        /// {Waffen:1} plus 1 colorless, and Airship gets {Waffen:2} plus 2. Optional parameters
        /// default to zero stats, no keep health, no keywords and an empty subtype.
        /// </summary>
        private static CardData MakeCard(string name, CardType type, string desc, CardColor color,
            Dictionary<CardColor, int> cost, int atk = 0, int def = 0, int keepHp = 0,
            string art = "", int colorless = 0, string[] kw = null, string subtype = "")
        {
            // The art filename falls back to the card name unchanged, spaces included, when art is
            // empty; every catalogue call passes art explicitly. Keywords are copied into a new
            // list, and a null argument gives an empty list, so keywords is never null. Entries
            // such as "Resurrect:4" or "Recuperate:6" are stored verbatim as one string, with the
            // number left inside it.
            return new CardData
            {
                id = _nextId++,
                name = name,
                cardType = type,
                subtype = subtype,
                description = desc,
                primaryColor = color,
                manaCost = cost,
                colorlessCost = colorless,
                attack = atk,
                defense = def,
                keepHealth = keepHp,
                artFilename = string.IsNullOrEmpty(art) ? name : art,
                keywords = kw != null ? new List<string>(kw) : new List<string>()
            };
        }

        // Helper to make cost dicts easily
        private static Dictionary<CardColor, int> C(CardColor c, int n) => new Dictionary<CardColor, int> { { c, n } };
        /// <summary>
        /// Each call to C or NoColor creates a new dictionary, so no two cards share a cost object.
        /// C gives one entry, so C(CardColor.Laender, 3) for Tyrant becomes {Laender:3}. NoColor
        /// has no entries, which means the card has no faction cost at all.
        /// </summary>
        private static Dictionary<CardColor, int> NoColor() => new Dictionary<CardColor, int>(); // colorless (factionless)

        // ==================== WAFFEN (War) ====================

        public static List<CardData> GetAllCards()
        {
            // Ids come purely from position in this list. Sellsword is 1, Elven Rangers 2, Mother
            // 30, Fertilize 92 and Zombie Token 96. Inserting or removing a card in the middle
            // shifts every later id, which changes what GetCardById returns for a stored id and
            // which cards CreateDeck picks.
            _nextId = 1; // Reset IDs each call to avoid growth
            // The list and every CardData in it are built new on each call, so a caller that
            // changes them does not affect other callers or the lookup cache.
            var cards = new List<CardData>();

            // --- Sellsword ---
            cards.Add(MakeCard("Sellsword", CardType.Army,
                "Quick Call\n(This army can be played in the upkeep phase.)",
                CardColor.Waffen, NoColor(), 2, 1, 0, "Sellsword", 0, new[] { "QuickCall" }, "Human"));

            // --- Elven Rangers ---
            cards.Add(MakeCard("Elven Rangers", CardType.Army,
                "Quick Call\nWhen Elven Rangers enter: Deal 1 damage to any target.",
                CardColor.Waffen, NoColor(), 1, 1, 0, "Elven_Ranger", 0, new[] { "QuickCall" }, "Elf"));

            // --- Suicidal Alchemist ---
            cards.Add(MakeCard("Suicidal Alchemist", CardType.Army,
                "Quick Call\nSuicidal Alchemist dies after dealing damage.\nIgnores Wall.",
                CardColor.Waffen, NoColor(), 5, 1, 0, "Suicidal_Alchemist", 0, new[] { "QuickCall" }, "Human"));

            // --- Pirates ---
            cards.Add(MakeCard("Pirates", CardType.Army,
                "Quick Call\n(This army can be played in your upkeep phase.)",
                CardColor.Waffen, C(CardColor.Waffen, 1), 4, 2, 0, "Pirates", 0, new[] { "QuickCall" }, "Human"));

            // --- Zeppelin ---
            cards.Add(MakeCard("Zeppelin", CardType.Army,
                "Flying\n(Can only be attacked or blocked by flying armies or armies with reach.)",
                CardColor.Waffen, C(CardColor.Waffen, 1), 3, 1, 0, "Zeppelin", 1, new[] { "Flying" }, "Mechanical"));

            // --- Airship ---
            cards.Add(MakeCard("Airship", CardType.Army,
                "Flying\n(Can only be attacked or blocked by flying armies or armies with reach.)",
                CardColor.Waffen, C(CardColor.Waffen, 2), 4, 2, 0, "Airship", 2, new[] { "Flying" }, "Mechanical"));

            // --- Ambush Squad ---
            cards.Add(MakeCard("Ambush Squad", CardType.Army,
                "Ambush Squad may attack other armies as if they were Exhausted.",
                CardColor.Waffen, C(CardColor.Waffen, 2), 3, 4, 0, "Ambush_Squad", 0, null, "Human"));

            // --- General ---
            cards.Add(MakeCard("General", CardType.Army,
                "Human armies enter the battlefield with 2 +1/+1 counters.",
                CardColor.Waffen, C(CardColor.Waffen, 2), 4, 3, 0, "General", 0, null, "Human - Heroic"));

            // --- Imperial Legion ---
            cards.Add(MakeCard("Imperial Legion", CardType.Army,
                "Human armies can attack other armies as if they were Exhausted.",
                CardColor.Waffen, C(CardColor.Waffen, 3), 7, 7, 0, "Imperial_Legion", 0, null, "Human"));

            // --- Chop ---
            cards.Add(MakeCard("Chop", CardType.Reaction,
                "Deal 2 damage to any target.", CardColor.Waffen, NoColor(), 0, 0, 0, "Chop"));

            // --- Arrow ---
            cards.Add(MakeCard("Arrow", CardType.Reaction,
                "Deal 4 damage to any army or deal 2 damage to any keep.", CardColor.Waffen, C(CardColor.Waffen, 1), 0, 0, 0, "Arrow"));

            // --- Last Man Standing ---
            cards.Add(MakeCard("Last Man Standing", CardType.Reaction,
                "Target player's armies cannot die this turn. (If they would take fatal damage, reduce their life to 1 instead.)",
                CardColor.Waffen, C(CardColor.Waffen, 1), 0, 0, 0, "Last_Man_Standing"));

            // --- Coordinated Attack ---
            cards.Add(MakeCard("Coordinated Attack", CardType.Tactic,
                "Deal 4 damage to any target.", CardColor.Waffen, C(CardColor.Waffen, 1), 0, 0, 0, "Coordinated_Attack"));

            // ==================== MACHT (Power) ====================

            // --- Necromancer ---
            cards.Add(MakeCard("Necromancer", CardType.Army,
                "When this card enters: Put a +1/+1 counter on each other undead army you control.\nResurrect 4",
                CardColor.Macht, NoColor(), 0, 1, 0, "Necromancer", 0, new[] { "Resurrect:4" }, "Undead"));

            // --- Overfilled Wagon ---
            cards.Add(MakeCard("Overfilled Wagon", CardType.Army,
                "Death: Create 2 1/1 undead army tokens on this battlefield.",
                CardColor.Macht, C(CardColor.Macht, 1), 0, 1, 0, "Overfilled_Wagon", 0, new[] { "Death" }, "Mechanical"));

            // --- Tenacious Dread ---
            cards.Add(MakeCard("Tenacious Dread", CardType.Army,
                "Death: Create a 1/1 undead army token replacing Tenacious Dread.\nResurrect 4",
                CardColor.Macht, C(CardColor.Macht, 1), 2, 2, 0, "Tenacious_Dread", 0, new[] { "Death", "Resurrect:4" }, "Undead"));

            // --- Wall of Bones ---
            cards.Add(MakeCard("Wall of Bones", CardType.Army,
                "Wall\n(Armies with wall may block any number of armies but cannot attack.)\nResurrect 4",
                CardColor.Macht, C(CardColor.Macht, 1), 0, 4, 0, "Wall_of_Bones", 0, new[] { "Wall", "Resurrect:4" }, "Wall"));

            // --- Gargoyle ---
            cards.Add(MakeCard("Gargoyle", CardType.Army,
                "Flying\n(Can only be attacked or blocked by flying armies or armies with reach.)",
                CardColor.Macht, NoColor(), 2, 4, 0, "Gargoyle", 0, new[] { "Flying" }, "Undead"));

            // --- Fallen Academic ---
            cards.Add(MakeCard("Fallen Academic", CardType.Army,
                "You may discard this card from your hand to the graveyard.\nResurrect 4",
                CardColor.Macht, NoColor(), 1, 1, 0, "Fallen_Academic", 0, new[] { "Resurrect:4" }, "Undead"));

            // --- Existential Mess ---
            cards.Add(MakeCard("Existential Mess", CardType.Army,
                "When Existential Mess enters, destroy X undead armies you control:\nGain +1/+1 counters equal to 2 times the number destroyed.",
                CardColor.Macht, NoColor(), 0, 0, 0, "Existential_Mess", 0, null, "Undead"));

            // --- Leprous Zombie ---
            cards.Add(MakeCard("Leprous Zombie", CardType.Army,
                "Death: Recruit a 2/2 undead army token on this battlefield.",
                CardColor.Macht, C(CardColor.Macht, 2), 3, 3, 0, "Leprous_Zombie", 0, new[] { "Death" }, "Undead"));

            // --- Queen ---
            cards.Add(MakeCard("Queen", CardType.Army,
                "When this card enters, target player discards 2 cards.",
                CardColor.Macht, C(CardColor.Macht, 2), 2, 2, 0, "Queen", 0, null, "Human - Heroic"));

            // --- Assassination ---
            cards.Add(MakeCard("Assassination", CardType.Reaction,
                "Destroy target army.", CardColor.Macht, C(CardColor.Macht, 1), 0, 0, 0, "Assassination"));

            // --- Hail Mary ---
            cards.Add(MakeCard("Hail Mary!", CardType.Reaction,
                "Target one of your keeps and destroy it: Put an undead army from your graveyard onto any battlefield.",
                CardColor.Macht, NoColor(), 0, 0, 0, "Hail_Mary"));

            // --- Disease ---
            cards.Add(MakeCard("Disease", CardType.Tactic,
                "Give an army -2/-2 until the end of turn.",
                CardColor.Macht, C(CardColor.Macht, 1), 0, 0, 0, "Disease"));

            // --- Pestilence ---
            cards.Add(MakeCard("Pestilence", CardType.Tactic,
                "Give all armies -4/-4 until the end of turn. Death triggers activate twice.",
                CardColor.Macht, C(CardColor.Macht, 2), 0, 0, 0, "Pestilence"));

            // ==================== GLAUBE (Faith) ====================

            // --- Nun ---
            cards.Add(MakeCard("Nun", CardType.Army,
                "Whenever you heal: Put a +1/+1 counter on target army you control.",
                CardColor.Glaube, NoColor(), 0, 1, 0, "Nun", 0, null, "Human"));

            // --- Zealot ---
            cards.Add(MakeCard("Zealot", CardType.Army,
                "Death: Heal 1 target for 1.",
                CardColor.Glaube, NoColor(), 1, 1, 0, "Zealot", 0, new[] { "Death" }, "Human"));

            // --- Soldier ---
            cards.Add(MakeCard("Soldier", CardType.Army,
                "When Soldier enters: Put a +1/+1 counter on a human army you control.",
                CardColor.Glaube, NoColor(), 1, 1, 0, "Soldier", 0, null, "Human"));

            // --- Mother ---
            cards.Add(MakeCard("Mother", CardType.Army,
                "Exhaust: Target 1 other army you control cannot be attacked, blocked or targeted by opposing effects this turn.",
                CardColor.Glaube, C(CardColor.Glaube, 1), 1, 2, 0, "Mother", 0, null, "Human - Heroic"));

            // --- Apothecary ---
            cards.Add(MakeCard("Apothecary", CardType.Army,
                "Upkeep: Heal 1 target for 1.",
                CardColor.Glaube, C(CardColor.Glaube, 1), 1, 2, 0, "Apothecary", 0, null, "Human"));

            // --- Fanatics ---
            cards.Add(MakeCard("Fanatics", CardType.Army,
                "", // No special ability listed
                CardColor.Glaube, C(CardColor.Glaube, 1), 3, 3, 0, "Fanatics", 0, null, "Human"));

            // --- Paladin ---
            cards.Add(MakeCard("Paladin", CardType.Army,
                "Whenever Paladin attacks: Target another attacking army you control cannot receive damage this turn.",
                CardColor.Glaube, C(CardColor.Glaube, 2), 5, 3, 0, "Paladin", 0, null, "Human"));

            // --- Grand Bishop of Gluttony ---
            cards.Add(MakeCard("Grand Bishop of Gluttony", CardType.Army,
                "Whenever the Grand Bishop is healed, put 2 +1/+1 counters on him.",
                CardColor.Glaube, C(CardColor.Glaube, 2), 0, 3, 0, "Grand_Bishop", 0, null, "Human"));

            // --- Righteous Guardian ---
            cards.Add(MakeCard("Righteous Guardian", CardType.Army,
                "Flying\n(Can only be attacked or blocked by flying armies or armies with reach.)",
                CardColor.Glaube, C(CardColor.Glaube, 2), 5, 5, 0, "Righteous_Guardian", 0, new[] { "Flying" }, "Human, Angel"));

            // --- First Aid ---
            cards.Add(MakeCard("First Aid", CardType.Reaction,
                "Target any 2 targets: Heal them for 2.",
                CardColor.Glaube, C(CardColor.Glaube, 1), 0, 0, 0, "First_Aid"));

            // --- Spiritual Convergence ---
            cards.Add(MakeCard("Spiritual Convergence", CardType.Tactic,
                "Put a +1/+1 counter on each human army you control.",
                CardColor.Glaube, C(CardColor.Glaube, 1), 0, 0, 0, "Spiritual_Convergence"));

            // --- Spiritual Holiday ---
            cards.Add(MakeCard("Spiritual Holiday", CardType.Tactic,
                "Armies you control cannot be attacked until the end of your next turn.",
                CardColor.Glaube, NoColor(), 0, 0, 0, "Spiritual_Holiday"));

            // ==================== WISSEN (Knowledge) ====================

            // --- New Scribe ---
            cards.Add(MakeCard("New Scribe", CardType.Army,
                "When New Scribe enters: Draw 1 card.",
                CardColor.Wissen, NoColor(), 1, 1, 0, "New_Scribe", 0, null, "Mechanical"));

            // --- Old Scribe ---
            cards.Add(MakeCard("Old Scribe", CardType.Army,
                "When Old Scribe enters: Draw 1 card.",
                CardColor.Wissen, NoColor(), 0, 2, 0, "Old_Scribe", 0, null, "Human"));

            // --- Niko Teslow ---
            cards.Add(MakeCard("Niko Teslow", CardType.Army,
                "Whenever Niko Teslow is returned to his owner's hand: Look at the top card of your deck. You may put it on top or bottom.",
                CardColor.Wissen, NoColor(), 0, 1, 0, "Niko_Teslow", 0, null, "Human - Heroic"));

            // --- The Expert ---
            cards.Add(MakeCard("The Expert", CardType.Army,
                "When this army deals damage to an army, return that army to its owner's hand.",
                CardColor.Wissen, C(CardColor.Wissen, 1), 1, 3, 0, "The_Expert", 0, null, "Human"));

            // --- Mental Blockade ---
            cards.Add(MakeCard("Mental Blockade", CardType.Army,
                "This army may block any army from any battlefield.\nWall\n(Armies with wall may block any number of armies but cannot attack.)",
                CardColor.Wissen, C(CardColor.Wissen, 1), 1, 2, 0, "Mental_Blockade", 0, new[] { "Wall" }, "Wall"));

            // --- Eddie's Sons of Sparks ---
            cards.Add(MakeCard("Eddie's Sons of Sparks", CardType.Army,
                "Whenever your opponent is about to draw their second card each turn, draw it instead.",
                CardColor.Wissen, C(CardColor.Wissen, 2), 2, 3, 0, "Eddies_Sons", 0, null, "Human"));

            // --- Great Arguments ---
            cards.Add(MakeCard("Great Arguments", CardType.Reaction,
                "Return target army to its owner's hand.",
                CardColor.Wissen, NoColor(), 0, 0, 0, "Great_Arguments"));

            // --- Bureaucracy ---
            cards.Add(MakeCard("Bureaucracy", CardType.Reaction,
                "Counter target tactic or reaction unless your opponent pays 1 factionless resource.",
                CardColor.Wissen, NoColor(), 0, 0, 0, "Bureaucracy"));

            // --- Planned Obsolescence ---
            cards.Add(MakeCard("Planned Obsolescence", CardType.Reaction,
                "Counter target card.",
                CardColor.Wissen, C(CardColor.Wissen, 2), 0, 0, 0, "Planned_Obsolescence"));

            // --- Sudden Displacement ---
            cards.Add(MakeCard("Sudden Displacement", CardType.Reaction,
                "Target 2 armies: Return them to their owner's hand. Draw 1 card.",
                CardColor.Wissen, C(CardColor.Wissen, 2), 0, 0, 0, "Sudden_Displacement"));

            // --- Accumulate Knowledge ---
            cards.Add(MakeCard("Accumulate Knowledge", CardType.Tactic,
                "Draw 2 cards.",
                CardColor.Wissen, C(CardColor.Wissen, 1), 0, 0, 0, "Accumulate_Knowledge"));

            // --- Illusion of Choice ---
            cards.Add(MakeCard("Illusion of Choice", CardType.Tactic,
                "Choose 1:\n- Look at the top 2 cards of your deck. Put them on top or bottom in any order.\n- Target army: Return it to its owner's hand.\n- Draw 1 card.",
                CardColor.Wissen, C(CardColor.Wissen, 1), 0, 0, 0, "Illusion_of_Choice"));

            // --- Sisyphean Shuffle ---
            cards.Add(MakeCard("Sisyphean Shuffle", CardType.Tactic,
                "Shuffle your graveyard back into your deck. Remove Sisyphean Shuffle from the game.",
                CardColor.Wissen, NoColor(), 0, 0, 0, "Sisyphean_Shuffle"));

            // ==================== LAENDER (Lands) ====================

            // --- Shitling ---
            cards.Add(MakeCard("Shitling", CardType.Army,
                "Shitling enters Exhausted.",
                CardColor.Laender, NoColor(), 0, 1, 0, "Shitling", 0, null, "Oedling"));

            // --- Seed ---
            cards.Add(MakeCard("Seed", CardType.Army,
                "Seed enters Exhausted.\nExhaust: Fertilize 1\n(Put the top card of your deck into your resource area.)",
                CardColor.Laender, NoColor(), 0, 1, 0, "Seed", 0, null, "Plant"));

            // --- Oedling Soldier ---
            cards.Add(MakeCard("Oedling Soldier", CardType.Army,
                "Recuperate 4\n(You may pay the recuperate cost to play this army from your resource area.)",
                CardColor.Laender, NoColor(), 2, 2, 0, "Oedling_Soldier", 0, new[] { "Recuperate:4" }, "Oedling"));

            // --- Darwing ---
            cards.Add(MakeCard("Darwing", CardType.Army,
                "Reach\n(Armies with reach may attack and block armies with flying.)\nRecuperate 6",
                CardColor.Laender, C(CardColor.Laender, 2), 2, 4, 0, "Darwing", 0, new[] { "Reach", "Recuperate:6" }, "Bird"));

            // --- Mole ---
            cards.Add(MakeCard("Mole", CardType.Army,
                "Recuperate 6", CardColor.Laender, C(CardColor.Laender, 2), 3, 3, 0, "Mole", 0, new[] { "Recuperate:6" }, "Beast"));

            // --- Wizard Mushroom ---
            cards.Add(MakeCard("Wizard Mushroom", CardType.Army,
                "Wizard Mushroom may attack armies as if they were exhausted.\nRecuperate 5",
                CardColor.Laender, C(CardColor.Laender, 2), 4, 2, 0, "Wizard_Mushroom", 0, new[] { "Recuperate:5" }, "Plant"));

            // --- Beast ---
            cards.Add(MakeCard("Beast", CardType.Army,
                "Recuperate 6", CardColor.Laender, C(CardColor.Laender, 2), 4, 4, 0, "Beast", 0, new[] { "Recuperate:6" }, "Beast"));

            // --- Tyrant ---
            cards.Add(MakeCard("Tyrant", CardType.Army,
                "Reach\nRecuperate 8", CardColor.Laender, C(CardColor.Laender, 3), 8, 8, 0, "Tyrant", 0, new[] { "Reach", "Recuperate:8" }, "Beast"));

            // --- Oedling Hero ---
            cards.Add(MakeCard("Oedling Hero", CardType.Army,
                "Power and toughness equal to the number of Oedling cards you control.\nCannot be attacked or blocked.",
                CardColor.Laender, NoColor(), 0, 0, 0, "Oedling_Hero", 0, null, "Oedling - Heroic"));

            // --- Gaia ---
            cards.Add(MakeCard("Gaia", CardType.Army,
                "Power and toughness equal to the highest health of active keeps you control.\n(Damage counters still apply normally.)",
                CardColor.Laender, NoColor(), 0, 0, 0, "Gaia", 0, null, "Fable - Heroic"));

            // --- Growth ---
            cards.Add(MakeCard("Growth", CardType.Reaction,
                "Choose 1:\n- You may put 1 card from your hand into your resource area this turn.\n- Give a creature +2/+2 until end of turn.",
                CardColor.Laender, NoColor(), 0, 0, 0, "Growth"));

            // --- Misleading Sign ---
            cards.Add(MakeCard("Misleading Sign", CardType.Reaction,
                "Prevent all combat damage your keeps would take this turn.",
                CardColor.Laender, C(CardColor.Laender, 1), 0, 0, 0, "Misleading_Sign"));

            // --- R-Strategy ---
            cards.Add(MakeCard("R-Strategy", CardType.Tactic,
                "Create 3 1/1 beast army tokens on any 1 battlefield.\nRecuperate 5",
                CardColor.Laender, NoColor(), 0, 0, 0, "R-Strategy", 0, new[] { "Recuperate:5" }));

            // --- K-Strategy ---
            cards.Add(MakeCard("K-Strategy", CardType.Tactic,
                "Target army gains +3/+3 until end of turn.\nRecuperate 4",
                CardColor.Laender, NoColor(), 0, 0, 0, "K-Strategy", 0, new[] { "Recuperate:4" }));

            // --- Scurvy ---
            cards.Add(MakeCard("Scurvy", CardType.Tactic,
                "Non-flying armies target player controls cannot block this turn.\nRecuperate 5",
                CardColor.Laender, C(CardColor.Laender, 1), 0, 0, 0, "Scurvy", 0, new[] { "Recuperate:5" }));

            // --- Call of the Wild ---
            cards.Add(MakeCard("Call of the Wild", CardType.Tactic,
                "Put an army from your deck onto any battlefield.",
                CardColor.Laender, C(CardColor.Laender, 4), 0, 0, 0, "Call_of_the_Wild"));

            // ==================== GOLD ====================

            // --- Banker ---
            cards.Add(MakeCard("Banker", CardType.Army,
                "Pay 1 gold resource: Exhaust Banker.\nWhen Banker refreshes during your upkeep: Add 2 gold resources to your resource pool.",
                CardColor.Gold, NoColor(), 0, 1, 0, "Banker", 0, null, "Human"));

            // --- Diplomat ---
            cards.Add(MakeCard("Diplomat", CardType.Army,
                "Diplomat enters the battlefield Exhausted.\nExhaust: Add 2 resources of any faction to your resource pool until end of turn.",
                CardColor.Gold, NoColor(), 1, 1, 0, "Diplomat", 0, null, "Shapeshifter"));

            // --- Gambler ---
            cards.Add(MakeCard("Gambler", CardType.Army,
                "Pay 1 Gold resource: Roll a die.\n1-3: Add 0 gold resources.\n4-5: Add 1 gold resource.\n6: Add 3 gold resources.",
                CardColor.Gold, NoColor(), 1, 1, 0, "Gambler", 0, null, "Human"));

            // --- Leprechaun ---
            cards.Add(MakeCard("Leprechaun", CardType.Army,
                "Whenever you roll a die, roll an additional one. You may choose any 1 of the rolled dice as a result.",
                CardColor.Gold, NoColor(), 1, 1, 0, "Leprechaun", 0, null, "Fable"));

            // --- Field Medic ---
            cards.Add(MakeCard("Field Medic", CardType.Army,
                "Draw a card for each other human army you control.",
                CardColor.Gold, NoColor(), 0, 1, 0, "Field_Medic", 0, null, "Human"));

            // --- Oedling Merchant ---
            cards.Add(MakeCard("Oedling Merchant", CardType.Army,
                "When enters: Add 3 resources of any faction to your resource pool this turn.",
                CardColor.Gold, NoColor(), 1, 1, 0, "Oedling_Merchant", 0, null, "Oedling"));

            // --- Skeleton Archers ---
            cards.Add(MakeCard("Skeleton Archers", CardType.Army,
                "When this card enters: Deal 1 damage to any target.\nResurrect 4",
                CardColor.Gold, NoColor(), 2, 1, 0, "Skeleton_Archers", 0, new[] { "Resurrect:4" }, "Undead"));

            // --- Militia ---
            cards.Add(MakeCard("Militia", CardType.Army,
                "When Militia enters: Draw 1 card.",
                CardColor.Gold, C(CardColor.Gold, 1), 2, 2, 0, "Militia", 0, null, "Human"));

            // --- Greedy Merchant ---
            cards.Add(MakeCard("Greedy Merchant", CardType.Army,
                "You may reduce the cost of any card or ability by 1 gold resource.\n(Does not reduce factionless costs.)",
                CardColor.Gold, C(CardColor.Gold, 1), 1, 3, 0, "Greedy_Merchant", 0, null, "Human - Heroic"));

            // --- Frog Mercenary ---
            cards.Add(MakeCard("Frog Mercenary", CardType.Army,
                "Jump\n(At the beginning of your upkeep you may move an army with jump to an adjacent battlefield.)\nWhen enters: Fertilize 1",
                CardColor.Gold, C(CardColor.Gold, 1), 2, 2, 0, "Frog_Mercenary", 0, new[] { "Jump" }, "Frog"));

            // --- Dodgy Dude ---
            cards.Add(MakeCard("Dodgy Dude", CardType.Army,
                "When Dodgy Dude enters: Target 2 armies in your graveyard and put them into your hand.",
                CardColor.Gold, C(CardColor.Gold, 2), 2, 1, 0, "Dodgy_Dude", 0, null, "Human"));

            // --- Owl of Prosperity ---
            cards.Add(MakeCard("Owl of Prosperity", CardType.Army,
                "Flying\nWhen Owl of Prosperity enters: Draw 2 cards.",
                CardColor.Gold, C(CardColor.Gold, 2), 3, 3, 0, "Owl_of_Prosperity", 0, new[] { "Flying" }, "Fable"));

            // --- Angel of Punishment ---
            cards.Add(MakeCard("Angel of Punishment", CardType.Army,
                "Flying\nWhen Angel of Punishment enters: Deal 2 damage to all enemy armies.",
                CardColor.Gold, C(CardColor.Gold, 3), 5, 5, 0, "Angel_of_Punishment", 0, new[] { "Flying" }, "Angel"));

            // --- Benevolent Fiend ---
            cards.Add(MakeCard("Benevolent Fiend", CardType.Army,
                "Flying\nWhen Benevolent Fiend enters: Heal all your armies to full health.",
                CardColor.Gold, C(CardColor.Gold, 3), 5, 5, 0, "Benevolent_Fiend", 0, new[] { "Flying" }, "Demon"));

            // --- Bribery (Reaction) ---
            cards.Add(MakeCard("Bribery", CardType.Reaction,
                "Counter target build.", CardColor.Gold, C(CardColor.Gold, 1), 0, 0, 0, "Bribery"));

            // --- Indulgence Letter ---
            cards.Add(MakeCard("Indulgence Letter", CardType.Reaction,
                "Counter target tactic or reaction. You may heal 1 army or keep for 2.",
                CardColor.Gold, C(CardColor.Gold, 1), 0, 0, 0, "Indulgence_Letter"));

            // --- Embargo ---
            cards.Add(MakeCard("Embargo", CardType.Reaction,
                "Roll a die:\n1-3: Target army gets -2/-2.\n4-5: Target army gets -3/-3.\n6: Target army gets -5/-5.",
                CardColor.Gold, NoColor(), 0, 0, 0, "Embargo"));

            // --- Sabotage ---
            cards.Add(MakeCard("Sabotage", CardType.Reaction,
                "Roll a die:\n1-3: Deal 3 damage to any target.\n4-5: Deal 5 damage to any target.\n6: Deal 8 damage to any target.",
                CardColor.Gold, NoColor(), 0, 0, 0, "Sabotage"));

            // --- Democratic Vote ---
            cards.Add(MakeCard("Democratic Vote", CardType.Tactic,
                "Return 1 army to its owner's hand. Draw 1 card.",
                CardColor.Gold, C(CardColor.Gold, 1), 0, 0, 0, "Democratic_Vote"));

            // --- Complete Sellout ---
            cards.Add(MakeCard("Complete Sellout", CardType.Tactic,
                "Destroy all armies.",
                CardColor.Gold, C(CardColor.Gold, 1), 0, 0, 0, "Complete_Sellout"));

            // --- Injust Judgement ---
            cards.Add(MakeCard("Injust Judgement", CardType.Tactic,
                "Draw 2 cards then discard a card. If you discarded a tactic or reaction, return target army to its owner's hand.",
                CardColor.Gold, C(CardColor.Gold, 1), 0, 0, 0, "Injust_Judgement"));

            // --- Public Relations ---
            cards.Add(MakeCard("Public Relations", CardType.Tactic,
                "Roll a die:\n1-3: Draw 1 card.\n4-5: Draw 2 cards.\n6: Draw 3 cards.",
                CardColor.Gold, C(CardColor.Gold, 1), 0, 0, 0, "Public_Relations"));

            // --- Structuralism ---
            cards.Add(MakeCard("Structuralism", CardType.Tactic,
                "Roll a die:\n1-3: Fertilize 1.\n4-5: Fertilize 2.\n6: Fertilize 3.",
                CardColor.Gold, C(CardColor.Gold, 1), 0, 0, 0, "Structuralism"));

            // --- Return to Nature ---
            cards.Add(MakeCard("Return to Nature", CardType.Tactic,
                "Return all armies except beast and fable armies you control to their owner's hand.",
                CardColor.Gold, C(CardColor.Gold, 3), 0, 0, 0, "Return_to_Nature"));

            // --- Fertilize (Tactic) ---
            cards.Add(MakeCard("Fertilize", CardType.Tactic,
                "Put 2 cards from your graveyard into your resource area.",
                CardColor.Gold, C(CardColor.Gold, 1), 0, 0, 0, "Fertilize_Tactic"));

            // --- Case Studies ---
            cards.Add(MakeCard("Case Studies", CardType.Tactic,
                "Roll a die:\n1-3: Heal 1 target for 2.\n4-5: Heal 1 target for 3.\n6: Heal 1 target for 5.",
                CardColor.Gold, NoColor(), 0, 0, 0, "Case_Studies"));

            // --- Stock Market ---
            cards.Add(MakeCard("Stock Market", CardType.Tactic,
                "Roll a die:\n1-3: Add 1 gold resource to your resource pool.\n4-5: Add 2 gold resources.\n6: Add 4 gold resources.",
                CardColor.Gold, NoColor(), 0, 0, 0, "Stock_Market"));

            // --- Fair Duel ---
            cards.Add(MakeCard("Fair Duel", CardType.Tactic,
                "Choose 1:\n- Remove target equipment from the game.\n- Target equipped army you control attacks an army as if it were exhausted.",
                CardColor.Gold, NoColor(), 0, 0, 0, "Fair_Duel"));

            // ==================== TOKENS ====================
            cards.Add(MakeCard("Zombie Token", CardType.Army, "Token\n(This is a summoned token. It does not go to the graveyard when destroyed.)",
                CardColor.Macht, NoColor(), 1, 1, 0, "Zombie_Token", 0, null, "Undead"));

            // Returns 96 entries, with Zombie Token last at id 96. That catalogue entry is
            // separate from tokens made by MakeToken, which all get id 0 and are never put in this
            // list.
            return cards;
        }

        // ==================== KEEPS ====================

        public static List<CardData> GetAllKeeps()
        {
            // Twenty-three keeps follow, so they take ids 200 to 222 in list order. Army Logistics
            // is 200 and Confession Chamber is 222. The card ids stop at 96, so a keep id can
            // never match a card id.
            _nextId = 200; // Keeps start at 200 to avoid ID collisions
            // Every keep is built with keepHealth 15, zero attack and defence, no keywords and an
            // empty subtype. The rule text is held only in the description string.
            var keeps = new List<CardData>();

            // --- Waffen Keeps ---
            keeps.Add(MakeCard("Army Logistics", CardType.Keep,
                "Upkeep: Play a human army for its resource cost.",
                CardColor.Waffen, C(CardColor.Waffen, 2), 0, 0, 15, "Army_Logistics"));
            // Bombard Tower gets id 201. Its single Waffen point sits in manaCost and its
            // colorlessCost stays 0.
            keeps.Add(MakeCard("Bombard Tower", CardType.Keep,
                "Upkeep: Deal 1 damage to any target.",
                CardColor.Waffen, C(CardColor.Waffen, 1), 0, 0, 15, "Bombard_Tower"));
            // Command Center gets id 202. It is the last of the three keeps that CreateKeepSet
            // copies.
            keeps.Add(MakeCard("Command Center", CardType.Keep,
                "Whenever an army you control deals damage to another army: Give it a +1/+1 counter before damage calculation.",
                CardColor.Waffen, C(CardColor.Waffen, 2), 0, 0, 15, "Command_Center"));

            // --- Macht Keeps ---
            keeps.Add(MakeCard("Altar", CardType.Keep,
                "Upkeep: Put the top card of your deck into your graveyard. Then put an undead army from your graveyard onto any battlefield.",
                CardColor.Macht, C(CardColor.Macht, 2), 0, 0, 15, "Altar"));
            // Undertaker's Office gets id 204. Its token rule exists only as text, because no
            // keyword list is passed.
            keeps.Add(MakeCard("Undertaker's Office", CardType.Keep,
                "Whenever a non-token army you control dies: Create a 1/1 undead token replacing it. It enters Exhausted.",
                CardColor.Macht, C(CardColor.Macht, 2), 0, 0, 15, "Undertakers_Office"));
            // Memorial Service gets id 205 and costs {Macht:1}.
            keeps.Add(MakeCard("Memorial Service", CardType.Keep,
                "Upkeep: Create a 1/1 undead army token and put it onto any battlefield. It enters Exhausted.",
                CardColor.Macht, C(CardColor.Macht, 1), 0, 0, 15, "Memorial_Service"));

            // --- Glaube Keeps ---
            keeps.Add(MakeCard("Infirmary", CardType.Keep,
                "Upkeep: Heal any target for 2.",
                CardColor.Glaube, C(CardColor.Glaube, 2), 0, 0, 15, "Infirmary"));
            // Safe Zone gets id 207 and costs {Glaube:1}.
            keeps.Add(MakeCard("Safe Zone", CardType.Keep,
                "Whenever a keep you control would take damage: Prevent 1 damage.",
                CardColor.Glaube, C(CardColor.Glaube, 1), 0, 0, 15, "Safe_Zone"));
            // Sanctum of Steel gets id 208. Its upkeep payment is part of the description only;
            // the stored cost is the {Glaube:2} dictionary.
            keeps.Add(MakeCard("Sanctum of Steel", CardType.Keep,
                "At the beginning of your upkeep pay 2 resources or turn face down.\nUpkeep: Put a +2/+2 counter on target army you control.",
                CardColor.Glaube, C(CardColor.Glaube, 2), 0, 0, 15, "Sanctum_of_Steel"));

            // --- Wissen Keeps ---
            keeps.Add(MakeCard("Grammar School", CardType.Keep,
                "Upkeep: Return 1 target army you control to its owner's hand.",
                CardColor.Wissen, NoColor(), 0, 0, 15, "Grammar_School"));
            // Acervus Scriptorum gets id 210. At {Wissen:3} it has the highest faction cost of any
            // keep in this list.
            keeps.Add(MakeCard("Acervus Scriptorum", CardType.Keep,
                "Upkeep: Draw 1 card.",
                CardColor.Wissen, C(CardColor.Wissen, 3), 0, 0, 15, "Acervus_Scriptorum"));
            // Book Burning gets id 211 and costs {Wissen:2}.
            keeps.Add(MakeCard("Book Burning", CardType.Keep,
                "Whenever a human army enters under your control: Target player puts the top 2 cards from their deck into their graveyard.",
                CardColor.Wissen, C(CardColor.Wissen, 2), 0, 0, 15, "Book_Burning"));

            // --- Laender Keeps ---
            keeps.Add(MakeCard("Insect Colony", CardType.Keep,
                "Upkeep: Put a 1/1 insect army token onto any battlefield.",
                CardColor.Laender, C(CardColor.Laender, 2), 0, 0, 15, "Insect_Colony"));
            // Oedlingen gets id 213 and costs {Laender:1}.
            keeps.Add(MakeCard("Oedlingen", CardType.Keep,
                "You may use resources of any faction to pay for Oedling cards.",
                CardColor.Laender, C(CardColor.Laender, 1), 0, 0, 15, "Oedlingen"));
            // Grove Refuge gets id 214. NoColor combined with the default colorless value of 0
            // leaves it with a fully empty cost.
            keeps.Add(MakeCard("Grove Refuge", CardType.Keep,
                "Upkeep: Add 1 land resource to your resource pool.",
                CardColor.Laender, NoColor(), 0, 0, 15, "Grove_Refuge"));
            // Cultivation Chamber gets id 215, the last Laender keep.
            keeps.Add(MakeCard("Cultivation Chamber", CardType.Keep,
                "Upkeep: Fertilize 1\n(Put the top card of your deck into your resource area.)",
                CardColor.Laender, C(CardColor.Laender, 2), 0, 0, 15, "Cultivation_Chamber"));

            // --- Gold Keeps ---
            keeps.Add(MakeCard("Living Catapult", CardType.Keep,
                "Upkeep: Target an army you control. It deals damage equal to its attack to any target.",
                CardColor.Gold, C(CardColor.Gold, 2), 0, 0, 15, "Living_Catapult"));
            // Marketplace gets id 217 and has an empty cost, like most of the Gold keeps that
            // follow.
            keeps.Add(MakeCard("Marketplace", CardType.Keep,
                "You do not have to pay taxes when converting gold resources to faction resources.",
                CardColor.Gold, NoColor(), 0, 0, 15, "Marketplace"));
            // Melting Pot gets id 218. Its die table exists only in the description text.
            keeps.Add(MakeCard("Melting Pot", CardType.Keep,
                "Pay 1 gold resource: Roll a die.\n1: Deal 1 damage to all your armies.\n2-3: Draw a card.\n4-5: Deal 2 damage to any target.\n6: Deal 4 damage to any target.",
                CardColor.Gold, NoColor(), 0, 0, 15, "Melting_Pot"));
            // Information Den gets id 219 and costs {Gold:2}.
            keeps.Add(MakeCard("Information Den", CardType.Keep,
                "Upkeep: Name a card. Look at the top card of your deck. If it matches, draw it.",
                CardColor.Gold, C(CardColor.Gold, 2), 0, 0, 15, "Information_Den"));
            // Reforestation Chamber gets id 220 and has an empty cost.
            keeps.Add(MakeCard("Reforestation Chamber", CardType.Keep,
                "Whenever an army you control is destroyed by your own effect: Fertilize 1.",
                CardColor.Gold, NoColor(), 0, 0, 15, "Reforestation_Chamber"));
            // Wealthwood gets id 221 and has an empty cost.
            keeps.Add(MakeCard("Wealthwood", CardType.Keep,
                "Whenever an army you control is dealt damage: Put a +1/+1 counter on it.",
                CardColor.Gold, NoColor(), 0, 0, 15, "Wealthwood"));
            // Confession Chamber is the last keep, with id 222, and leaves _nextId at 223.
            keeps.Add(MakeCard("Confession Chamber", CardType.Keep,
                "Whenever a keep is healed: Add 1 gold resource to your resource pool this turn.",
                CardColor.Gold, NoColor(), 0, 0, 15, "Confession_Chamber"));

            // Returns a new list of 23 new keep objects on each call.
            return keeps;
        }

        /// <summary>
        /// Produces the same 30-card deck in the same order on every call, and nothing here
        /// shuffles it. The catalogue holds 96 entries, so i % all.Count never wraps and the deck
        /// is ids 1 to 30, Sellsword through Mother, one copy each.
        /// </summary>
        public static List<CardData> CreateDeck()
        {
            // Builds a full catalogue just to pick from it, which resets _nextId to 1 and leaves
            // it at 97.
            var all = GetAllCards();
            var deck = new List<CardData>();
            // The count of 30 is fixed. If the catalogue had fewer entries, the modulo would start
            // again from the first card; with 20 cards, slot 25 would take index 5.
            for (int i = 0; i < 30; i++)
            {
                // Clone is called on each pick, so the deck holds the clones and not the objects
                // in the freshly built list.
                deck.Add(all[i % all.Count].Clone());
            }
            return deck;
        }

        /// <summary>
        /// Creates a keep set from the first 3 keeps.
        /// </summary>
        public static List<CardData> CreateKeepSet()
        {
            // Builds all 23 keeps only to take the first three: Army Logistics, Bombard Tower and
            // Command Center, ids 200 to 202, all of them Waffen.
            var all = GetAllKeeps();
            var keeps = new List<CardData>();
            // Takes at most three keeps. The count check stops the loop early if the catalogue has
            // fewer than three, instead of indexing past the end.
            for (var i = 0; i < 3 && i < all.Count; i++)
            {
                // Only clones are added, so the list returned never contains the catalogue objects
                // themselves.
                keeps.Add(all[i].Clone());
            }
            // Fill remaining if any
            while (keeps.Count < 3)
                keeps.Add(null);
            // The list always has exactly three slots but may hold nulls from the padding loop, so
            // callers have to allow for a null slot. With 23 keeps in the catalogue, no padding
            // actually happens.
            return keeps;
        }

        /// <summary>
        /// Builds an army card outside the catalogue without touching _nextId, so making tokens
        /// never shifts catalogue ids. Every token gets the same id, so GetCardById cannot find one
        /// and tokens cannot be told apart by id. The cost is an empty dictionary plus 0 colorless,
        /// and the description is always "Token".
        /// </summary>
        public static CardData MakeToken(string name, int atk, int def, CardColor color, string subtype = "")
        {
            // The art filename replaces spaces with underscores, so "Zombie Token" becomes
            // "Zombie_Token", the same art name the catalogue's Zombie Token uses. The name must
            // not be null, because Replace is called on it.
            return new CardData
            {
                id = 0, // Tokens always get id 0
                name = name,
                cardType = CardType.Army,
                subtype = subtype,
                description = "Token",
                primaryColor = color,
                manaCost = new Dictionary<CardColor, int>(),
                colorlessCost = 0,
                attack = atk,
                defense = def,
                keepHealth = 0,
                artFilename = name.Replace(" ", "_"),
                keywords = new List<string>()
            };
        }
    }
}
