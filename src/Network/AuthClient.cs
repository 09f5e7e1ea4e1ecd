/*
 * Sends login and registration requests to the game server as Unity coroutines and stores the
 * returned session in NetworkConfig. Each method builds a JSON body, POSTs it and waits for the
 * response. On success it copies the token, user id, display name and username into NetworkConfig,
 * then calls the callback with true and null. On failure the callback gets false and a message,
 * taken from the response's error field when the body parses as JSON. The returned enumerator must
 * be run with StartCoroutine for the request to be sent.
 */
using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraVex.Network
{
    public static class AuthClient
    {
        /// <summary>
        /// The callback receives (success, message), and message is null only on success.
        /// </summary>
        public static IEnumerator Login(string username, string password, Action<bool, string> callback)
        {
            var body = new JObject { ["username"] = username, ["password"] = password };
            var bodyStr = body.ToString();
            var url = NetworkConfig.BaseUrl + NetworkConfig.LoginEndpoint;

            using var req = new UnityWebRequest(url, "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyStr));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            // The timeout is in seconds, so a request still running after 10 seconds ends with a
            // non-success result and takes the error branch.
            req.timeout = 10;

            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var resp = JObject.Parse(req.downloadHandler.text);
                    NetworkConfig.AuthToken = resp["token"]?.ToString();
                    // A missing user_id leaves UserId at 0, while a value that cannot convert to
                    // int throws and is reported through the catch below.
                    NetworkConfig.UserId = resp["user_id"]?.ToObject<int>() ?? 0;
                    NetworkConfig.DisplayName = resp["display_name"]?.ToString();
                    NetworkConfig.Username = resp["username"]?.ToString();
                    callback(true, null);
                }
                catch (Exception e)
                {
                    callback(false, $"Antwort konnte nicht verarbeitet werden: {e.Message}");
                }
            }
            else
            {
                // Every non-success result ends up here, whether a connection failure or an HTTP
                // error status; an error status can still come with a body that carries an error
                // field.
                string errorMsg = "Verbindungsfehler.";
                // An empty or non-JSON body throws on parse, and the swallowed exception keeps the
                // fallback message.
                try
                {
                    var resp = JObject.Parse(req.downloadHandler.text);
                    errorMsg = resp["error"]?.ToString() ?? errorMsg;
                }
                catch { }
                callback(false, errorMsg);
            }
        }

        /// <summary>
        /// Both password fields are sent as given with no comparison on the client, and a success
        /// stores the session exactly as Login does, so a successful registration also leaves the
        /// user logged in.
        /// </summary>
        public static IEnumerator Register(string username, string password, string password2, string displayName, Action<bool, string> callback)
        {
            var body = new JObject
            {
                ["username"] = username,
                ["password"] = password,
                ["password2"] = password2,
                ["display_name"] = displayName
            };
            var bodyStr = body.ToString();
            var url = NetworkConfig.BaseUrl + NetworkConfig.RegisterEndpoint;

            using var req = new UnityWebRequest(url, "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyStr));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 10;

            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var resp = JObject.Parse(req.downloadHandler.text);
                    NetworkConfig.AuthToken = resp["token"]?.ToString();
                    NetworkConfig.UserId = resp["user_id"]?.ToObject<int>() ?? 0;
                    NetworkConfig.DisplayName = resp["display_name"]?.ToString();
                    NetworkConfig.Username = resp["username"]?.ToString();
                    callback(true, null);
                }
                catch (Exception e)
                {
                    callback(false, $"Antwort konnte nicht verarbeitet werden: {e.Message}");
                }
            }
            else
            {
                string errorMsg = "Verbindungsfehler.";
                try
                {
                    var resp = JObject.Parse(req.downloadHandler.text);
                    errorMsg = resp["error"]?.ToString() ?? errorMsg;
                }
                catch { }
                callback(false, errorMsg);
            }
        }
    }
}
