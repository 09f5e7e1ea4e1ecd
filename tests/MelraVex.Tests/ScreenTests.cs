/*
 * Drives the game's screens through clicks, typed text and keys, then reads the rendered screen
 * text and the game state to check the result. The helpers build on each other: MainMenu fakes a
 * logged-in session and opens the menu, Press clicks a deck-builder button many times in one
 * frame, and BuildDeck uses Press to fill a deck of a given size. Tests that need the menu call
 * MainMenu first. Tests that change the environment or PlayerPrefs either put it back in a finally
 * block or rely on Host.Reset to clear it.
 */
using System;
using System.Linq;
using MelraVex.Network;
using MelraVex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MelraVex.Tests
{
    /// <summary>Login, registration, main menu, deck builder, pause menu and toast, driven by clicks.</summary>
    public class ScreenTests : GameTest
    {
        /// <summary>The main menu as after a login: a session in NetworkConfig, then GameManager's ShowMainMenu.</summary>
        void MainMenu()
        {
            NetworkConfig.AuthToken = "token";
            NetworkConfig.Username = "anna";
            NetworkConfig.DisplayName = "Anna";
            Gm.ShowMainMenu();
            // Runs 0.3 s of frames so the menu is built before the first click.
            Host.RunFor(0.3f);
        }

        /// <summary>Clicks the button with that object name several times in one frame (50 clicks at 0.5 s each would be slow).</summary>
        static void Press(string name, int times)
        {
            // First throws if no button has that name, so a renamed button fails the test here.
            var button = UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.name == name);
            for (int i = 0; i < times; i++) button.OnPointerClick(new PointerEventData(null));
            // One frame after all the clicks lets the screen show the new count.
            Host.Frame();
        }

        /// <summary>In the deck builder: a name, 25 Sellswords, the rest Pirates, and three keeps.</summary>
        void BuildDeck(string name, int cards)
        {
            Do($"type DeckNameInput {name}");
            Press("Add_Sellsword", 25);
            // Requires cards of at least 25; for 49 this adds 24 Pirates, for 50 it adds 25.
            Press("Add_Pirates", cards - 25);
            Do("click Army Logistics");
            Do("click Bombard Tower");
            Do("click Command Center");
        }

        [Fact]
        public void LoginAtStart_EmptyFieldGivesError()
        {
            // Only the password is filled in, so the empty username must cause the error; the
            // six-letter password shows as six asterisks.
            Do("type PasswordInput geheim");
            Do("click Login");
            var screen = Screen();
            Assert.Contains("[UsernameInput: ]", screen);
            Assert.Contains("[PasswordInput: ******]", screen);
            Assert.Contains("Enter username and password.", screen);
            Assert.False(NetworkConfig.IsLoggedIn);
        }

        [Fact]
        public void Register_OpensRegistration_BackReturnsToLogin()
        {
            Do("click Register");
            Assert.Contains("[Password2Input: ]", Screen());
            Do("click Back");
            var screen = Screen();
            Assert.Contains("<Login>", screen);
            Assert.DoesNotContain("Registration", screen);
        }

        [Fact]
        public void MainMenu_ButtonsOpenScreens_BackReturns()
        {
            MainMenu();
            Assert.Contains("Eingeloggt als: Anna", Screen());

            Do("click Deck Builder");
            Assert.Contains("Cards: 0/50", Screen());
            Do("click Back");
            Assert.Contains("<Testmodus>", Screen());

            // No server: a closed local port, so the lobby's connection fails at once.
            Environment.SetEnvironmentVariable("GAME_SERVER_WS_URL", "ws://127.0.0.1:9");
            // The finally block clears the variable, so later tests do not use the unreachable
            // address.
            try
            {
                Do("click Online Lobby");
                Assert.Contains("players online", Screen());
                Do("click Back");
                Assert.Contains("<Testmodus>", Screen());
            }
            finally { Environment.SetEnvironmentVariable("GAME_SERVER_WS_URL", null); }

            // With no saved deck, test mode starts a game at once.
            Do("click Testmodus");
            // A BoardBuilder on the GameManager shows that a game has started.
            Assert.NotNull(Gm.GetComponent<BoardBuilder>());
            Assert.DoesNotContain("<Testmodus>", Screen());
        }

        [Fact]
        public void SavedDeck_ListedInTestMode_AfterReload_GameStartsWithIt()
        {
            MainMenu();
            Do("click Deck Builder");
            BuildDeck("Mine", 50);
            Assert.Contains("Cards: 50/50", Screen());
            Do("click Save");
            Assert.Contains("Deck \"Mine\" saved.", Screen());

            // A new run: the world and the PlayerPrefs cache go, the file stays.
            Host.Reset();
            new GameObject("GameManager").AddComponent<GameManager>();
            Host.RunFor(0.3f);
            MainMenu();
            Do("click Testmodus");
            Assert.Contains("Testmodus - Deck waehlen", Screen());
            Do("click Mine");
            // The second entry named Mine is clicked as well; the loop below requires both player1
            // and player2 to hold the saved deck.
            Do("click#2 Mine");
            Do("click Spiel starten");

            foreach (var p in new[] { Gm.player1, Gm.player2 })
            {
                // Cards already drawn sit in the hand, so deck and hand together must make the 50
                // saved cards.
                var cards = p.deck.Concat(p.hand).ToList();
                Assert.Equal(50, cards.Count);
                Assert.All(cards, c => Assert.Contains(c.name, new[] { "Sellsword", "Pirates" }));
                Assert.Equal(new[] { "Army Logistics", "Bombard Tower", "Command Center" }, p.keeps.Select(k => k.card.name));
            }
        }

        [Fact]
        public void DeckBuilder_LoadChangeDelete_49CardsRefused()
        {
            PlayerPrefs.SetString("KeepsDeckCollection", "not json");   // unreadable: no saved decks
            MainMenu();
            Do("click Deck Builder");
            Assert.Contains("No saved decks.", Screen());
            Assert.DoesNotContain("Zombie Token", Screen());       // summoned tokens are no deck cards
            BuildDeck("Mine", 49);
            Do("click Save");
            Assert.Contains("The deck needs 50 cards (49 chosen).", Screen());
            // A refused save writes nothing, so storage stays empty.
            Assert.Empty(DeckStorage.LoadAll());

            // One more Pirates makes 50 cards, so this save succeeds and stores 25 Sellswords and
            // 25 Pirates.
            Press("Add_Pirates", 1);
            Do("click Save");
            Press("Remove_Sellsword", 2);
            Assert.Contains("Cards: 48/50", Screen());

            // Loading replaces the unsaved 48-card state with the stored 50 cards.
            Do("click Load_Mine");
            Assert.Contains("Cards: 50/50", Screen());
            // Removing one Sellsword (24 left) and adding one Arrow brings the count back to 50,
            // so the next save is allowed.
            Do("click Remove_Sellsword");
            Do("click Add_Arrow");
            Press("Keep_Command Center", 1);
            Press("Keep_Altar", 1);
            Do("click Save");
            // Saving under the same name replaces the deck rather than adding one, so exactly one
            // remains.
            var saved = Assert.Single(DeckStorage.LoadAll());
            Assert.Equal(24, saved.cardIds.Count(id => CardDatabase.GetCardById(id).name == "Sellsword"));
            Assert.Contains(CardDatabase.GetAllCards().Find(c => c.name == "Arrow").id, saved.cardIds);
            Assert.Contains(CardDatabase.GetAllKeeps().Find(c => c.name == "Altar").id, saved.keepIds);

            Do("click Delete_Mine");
            Assert.Empty(DeckStorage.LoadAll());
            Assert.Contains("No saved decks.", Screen());
        }

        [Fact]
        public void EscapeMenu_MainMenu_ThenLogoutClearsSession()
        {
            MainMenu();
            Do("click Testmodus");
            // Escape during a game opens the pause menu, which offers Main Menu and, later,
            // Logout.
            Do("key Escape");
            Assert.Contains("<Resume>", Screen());
            Do("click Main Menu");
            Assert.Contains("Eingeloggt als: Anna", Screen());

            Do("key Escape");
            Do("click Logout");
            Assert.False(NetworkConfig.IsLoggedIn);
            Assert.Contains("<Login>", Screen());
        }

        [Fact]
        public void Toast_ShowsAndGoesAway()
        {
            // The toast is shown for 0.5 s, and one frame is enough for it to appear.
            Gm.toast.Show("Nicht genug Ressourcen", 0.5f);
            Host.Frame();
            Assert.Contains("Nicht genug Ressourcen", Screen());
            // After its 0.5 s have passed, the toast must be gone.
            Do("wait 0.5");
            Assert.DoesNotContain("Nicht genug Ressourcen", Screen());
        }
    }
}
