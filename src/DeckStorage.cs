/*
 * Saves and loads player decks as one JSON collection under a single PlayerPrefs key, and turns
 * stored card and keep ids into CardData copies. Every Save or Delete reloads the whole
 * collection, edits it in memory and writes all of it back, matching decks by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelraVex
{
    [Serializable]
    public class DeckData
    {
        public List<int> cardIds = new List<int>();
        public List<int> keepIds = new List<int>();
        public string name;
        /// <summary>
        /// A deck counts as complete only with a non-empty name, exactly 50 card ids and exactly 3
        /// keep ids.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(name) && cardIds.Count == 50 && keepIds.Count == 3;
    }

    [Serializable]
    public class DeckCollection
    {
        public List<DeckData> decks = new List<DeckData>();
    }

    public static class DeckStorage
    {
        const string PrefsKey = "KeepsDeckCollection";

        public static List<DeckData> LoadAll()
        {
            if (!PlayerPrefs.HasKey(PrefsKey))
                return new List<DeckData>();

            string json = PlayerPrefs.GetString(PrefsKey, "");
            if (string.IsNullOrEmpty(json)) return new List<DeckData>();
            // JSON that cannot be read gives an empty list instead of an exception.
            try
            {
                var collection = JsonUtility.FromJson<DeckCollection>(json);
                return collection?.decks ?? new List<DeckData>();
            }
            catch (Exception)
            {
                return new List<DeckData>();
            }
        }

        public static void Save(DeckData deck)
        {
            var all = LoadAll();
            // The name is the key: the first deck with the same name is replaced in place;
            // otherwise the deck is appended.
            int idx = all.FindIndex(d => d.name == deck.name);
            if (idx >= 0)
                all[idx] = deck;
            else
                all.Add(deck);

            var collection = new DeckCollection { decks = all };
            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(collection));
            PlayerPrefs.Save();
        }

        public static void Delete(string name)
        {
            var all = LoadAll();
            // Removes every deck with this name, not just the first.
            all.RemoveAll(d => d.name == name);
            var collection = new DeckCollection { decks = all };
            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(collection));
            PlayerPrefs.Save();
        }

        public static List<CardData> ResolveDeck(DeckData deck)
        {
            var cards = new List<CardData>();
            foreach (int id in deck.cardIds)
            {
                var card = CardDatabase.GetCardById(id);
                // Unknown ids are skipped, so the result can be shorter than the id list.
                if (card != null) cards.Add(card.Clone());
            }
            return cards;
        }

        public static List<CardData> ResolveKeeps(DeckData deck)
        {
            var keeps = new List<CardData>();
            foreach (int id in deck.keepIds)
            {
                var keep = CardDatabase.GetKeepById(id);
                if (keep != null) keeps.Add(keep.Clone());
            }
            while (keeps.Count < 3) keeps.Add(null);
            return keeps;
        }
    }
}
