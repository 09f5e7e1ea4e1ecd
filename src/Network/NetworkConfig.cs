/*
 * Holds the server addresses, endpoint paths and the current login session shared by the network
 * classes. AuthClient fills the session fields, IsLoggedIn reports whether a token is set, and
 * Clear resets them all.
 */
namespace MelraVex.Network
{
    public static class NetworkConfig
    {
        /// <summary>
        /// Read from the environment on every access, with a fallback when the variable is unset.
        /// </summary>
        public static string BaseUrl => System.Environment.GetEnvironmentVariable("GAME_SERVER_URL") ?? "https://game-server.example";
        public static string WsUrl => System.Environment.GetEnvironmentVariable("GAME_SERVER_WS_URL") ?? "wss://game-server.example";

        public const string LoginEndpoint = "/accounts/api/login/";
        public const string RegisterEndpoint = "/accounts/api/register/";
        public const string LobbyWsEndpoint = "/ws/lobby/";
        /// <summary>
        /// {0} is filled with the game id, so game 42 gives /ws/game/42/.
        /// </summary>
        public const string GameWsEndpoint = "/ws/game/{0}/";

        public static string AuthToken { get; set; }
        public static int UserId { get; set; }
        public static string DisplayName { get; set; }
        public static string Username { get; set; }

        public static bool IsLoggedIn => !string.IsNullOrEmpty(AuthToken);

        public static void Clear()
        {
            AuthToken = null;
            UserId = 0;
            DisplayName = null;
            Username = null;
        }
    }
}
