using System;
using System.IO;
using MelraVex;
using MelraVex.Network;
using UnityEngine;
using Xunit;

// The stand-in's world is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraVex.Tests
{
    /// <summary>Starts the game as example/ does, on a fresh world and a fresh PlayerPrefs file.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string PrefsFile = Path.Combine(Path.GetTempPath(), $"prefs-{Guid.NewGuid():N}.json");

        protected GameTest()
        {
            Host.Reset();
            Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", PrefsFile);
            NetworkConfig.Clear();
            new GameObject("GameManager").AddComponent<GameManager>();
            Host.RunFor(0.3f);
        }

        protected GameManager Gm => GameManager.Instance;
        protected string Do(string command) => Host.Execute(command);
        protected string Screen() => Host.Screen();

        public virtual void Dispose()
        {
            Host.Reset();
            File.Delete(PrefsFile);
        }
    }
}
