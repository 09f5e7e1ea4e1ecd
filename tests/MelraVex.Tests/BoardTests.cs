using System.Linq;
using MelraVex;
using Xunit;

namespace MelraVex.Tests
{
    /// <summary>The board's cards as a player reads them on the screen.</summary>
    public class BoardTests : GameTest
    {
        /// <summary>A saved deck of 50 copies of one card and the first three keeps.</summary>
        static DeckData Deck(string name, string card) => new DeckData
        {
            name = name,
            cardIds = Enumerable.Repeat(CardDatabase.GetAllCards().Find(c => c.name == card).id, 50).ToList(),
            keepIds = CardDatabase.GetAllKeeps().Take(3).Select(k => k.id).ToList(),
        };

        [Fact]
        public void TestGame_HandCardsAndPlayedArmy_ReadOnScreen()
        {
            DeckStorage.Save(Deck("Pirate deck", "Pirates"));
            DeckStorage.Save(Deck("Sellsword deck", "Sellsword"));
            Gm.ShowDeckSelection();
            Do("wait 0");
            Do("click Pirate deck");
            Do("click#2 Sellsword deck");
            Do("click Spiel starten");

            // Both hands face up in test mode: name, cost, type, keywords, attack/defense.
            string screen = Screen();
            Assert.Contains("<Pirates 1W Army - Human QuickCall 4/2>", screen);
            Assert.Contains("<Sellsword Army - Human QuickCall 2/1>", screen);
            Assert.Contains("<Army Logistics 15/15 Hidden>", screen);

            // Pirates as a Waffen resource, then another on lane 1, paid by tapping it.
            Do("click Pirates");
            Do("click Play as Waffen resource");
            Do("click Pirates");
            Do("click Play on lane 1");
            Assert.Matches(@"Kosten:\s+1W\s", Screen());
            Do("click W");
            Do("click Play");
            Do("wait 3"); // the tap and play animations run before the board is rebuilt

            screen = Screen();
            int lane1 = screen.IndexOf("Lane 1"), lane2 = screen.IndexOf("Lane 2");
            Assert.Contains("<Pirates QuickCall 4/2>", screen.Substring(lane1, lane2 - lane1));
        }
    }
}
