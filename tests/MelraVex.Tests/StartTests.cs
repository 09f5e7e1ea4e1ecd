/*
 * Checks the pause menu on the login screen and checks that DeckStorage keeps decks across
 * Host.Reset. Saving under an existing name replaces that deck in place, and deleting a deck also
 * holds after a reset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MelraVex.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void EscapePausesTheGameAndResumeGoesBack()
        {
            // Escape works even on the login screen and covers its Login button.
            Do("key Escape");
            Assert.Contains("<Resume>", Screen());
            Assert.DoesNotContain("<Login>", Screen());
            Do("click Resume");
            Assert.DoesNotContain("Pause", Screen());
            Assert.Contains("<Login>", Screen());
        }

        [Fact]
        public void DecksAreSavedListedReplacedAndDeletedAcrossReloads()
        {
            DeckStorage.Save(new DeckData { name = "A", cardIds = new List<int> { 1, 2 } });
            DeckStorage.Save(new DeckData { name = "B" });
            // Saving under the name "A" again replaces the first deck, so "A" stays ahead of "B"
            // and holds only card 3.
            DeckStorage.Save(new DeckData { name = "A", cardIds = new List<int> { 3 } });
            // The reset clears the cache, so LoadAll must read the decks back from storage.
            Host.Reset();

            var decks = DeckStorage.LoadAll();
            Assert.Equal(new[] { "A", "B" }, decks.Select(d => d.name));
            Assert.Equal(new[] { 3 }, decks[0].cardIds);

            DeckStorage.Delete("A");
            Host.Reset();
            Assert.Equal(new[] { "B" }, DeckStorage.LoadAll().Select(d => d.name));
        }
    }
}
