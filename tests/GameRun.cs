using System;
using System.IO;
using System.Linq;
using JaldeRen;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

// The tests share the plug-in's, DamageGate's, the game's and the engine stand-in's statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeRen.Tests
{
    /// <summary>
    /// The loader's and the game's part, as the example plays them, in a fresh folder.
    /// </summary>
    internal sealed class GameRun : IDisposable
    {
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly GameObject[] _world;

        internal GameRun(string oldConfig = null)
        {
            Directory.SetCurrentDirectory(_folder);
            if (oldConfig != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, oldConfig);
            }
            Restart();
            _world = new[] { new GameObject("Main Camera"), new GameObject("_AudioMan"), new GameObject("Player") };
            _world[0].AddComponent<Camera>();
            _world[0].AddComponent<GameCamera>();
            _world[1].AddComponent<AudioMan>().m_guiMixer = new AudioMixerGroup();
            Player = _world[2].AddComponent<Player>();
            Player.m_maxHealth = Player.m_health = 100f;
            Player.m_localPlayer = Player;
        }

        internal static string ConfigPath => Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        internal GameObject Manager { get; private set; }
        internal Player Player { get; }
        internal AudioSource Heartbeat => Manager.GetComponent<AudioSource>();
        internal float MaxAlpha => GL.Vertices.Max(v => v.Color.a);
        // The central tenth of the screen, which the vignette leaves clear.
        internal float CentreAlpha => GL.Vertices.Where(v => Math.Max(Math.Abs(v.X - 0.5f), Math.Abs(v.Y - 0.5f)) <= 0.05f).Max(v => v.Color.a);

        /// <summary>
        /// Unloads the plug-in, if loaded, and loads it again from the same folder.
        /// </summary>
        internal void Restart()
        {
            if (Manager != null) UnityEngine.Object.Destroy(Manager);
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<Plugin>();
        }

        internal void Hit(HitData.HitType type, float damage) =>
            Player.ApplyDamage(new HitData { m_hitType = type, m_damage = damage }, true);

        internal void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame(1f / 60f);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Manager);
            foreach (GameObject gameObject in _world) UnityEngine.Object.Destroy(gameObject);
            Player.m_localPlayer = null;
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }
    }
}
