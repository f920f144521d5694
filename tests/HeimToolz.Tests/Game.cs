using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimToolz;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("HeimToolz.Tests.TeardownLast", "HeimToolz.Tests")]

namespace HeimToolz.Tests
{
    /// <summary>
    /// Starts the plug-in once per run, the way BepInEx does: a fresh BepInEx folder, HeimToolz.dll in its plugins
    /// folder, the chainloader stand-in, then frames. The mod's state is static, so every test shares this start.
    /// </summary>
    public sealed class Game
    {
        private static Game _started;
        public static readonly List<string> Log = new List<string>();
        public readonly string Root;

        private Game()
        {
            Root = Path.Combine(Path.GetTempPath(), "HeimToolzTests-" + Guid.NewGuid().ToString("N"));
            BepInEx.Logging.Logger.Listeners.Clear();
            BepInEx.Logging.Logger.Listeners.Add(new Capture());
            Chainloader.Initialize(Root);
            // A value saved under the old AutoCrafting key, and one already saved under a new key.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "HeimToolz.Valheim.cfg"),
                "[18 - AutoCrafting]\nRange = 35\n\n[19 - AutoCrafting]\n30 - Kiln Charcoal Target = 50\n");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "HeimToolz.dll"), Path.Combine(Paths.PluginPath, "HeimToolz.dll"));
            Chainloader.Start();
            Frames(1f);
        }

        public static Game Start() { return _started ?? (_started = new Game()); }

        public static ConfigFile Config { get { return HeimToolzPlugin.Instance.Config; } }

        public static void Frames(float seconds, float step = 0.05f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += step) EngineLoop.RunFrame(step);
        }

        public static bool Logged(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }

        /// <summary>Sets a setting for one test; Dispose puts the old value back.</summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() { _undo(); }
        }

        private sealed class Capture : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.Level + " " + e.Data); }
        }
    }

    public sealed class GameFixture { public GameFixture() { Game.Start(); } }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>Teardown destroys the runtime host, so its collection runs after every other.</summary>
    [CollectionDefinition("Teardown")]
    public sealed class TeardownCollection : ICollectionFixture<GameFixture> { }

    public sealed class TeardownLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName.Contains("Teardown") ? 1 : 0);
        }
    }
}
