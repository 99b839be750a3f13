/*
 * Runs xUnit checks on three things: how DamageGate decides the local player was hurt and how
 * strong the hit flash is, when the vignette is drawn and faded during a GameRun, and how the
 * heartbeat volume and sound file behave. DamageGate, Player.m_localPlayer, the Plugin settings
 * and GL.Vertices are static and shared between tests. Each test therefore calls DamageGate.Reset
 * or builds a new GameRun first, and clears m_localPlayer when it is done.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using HitType = HitData.HitType;

namespace JaldeRen.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Sets the maximum before the current health, so a player starts at any health the test
        /// asks for.
        /// </summary>
        private static Player NewPlayer(float health, float maximum = 100f)
        {
            Player player = new GameObject("Player").AddComponent<Player>();
            player.m_maxHealth = maximum;
            player.m_health = health;
            return player;
        }

        /// <summary>
        /// Acts like a real hit: it saves the health, subtracts the damage, then gives DamageGate
        /// both the earlier value and a HitData. Zero damage leaves health unchanged.
        /// </summary>
        private static void Damage(Player player, HitType type, float damage, bool triggerEffects = true)
        {
            float before = player.m_health;
            player.m_health -= damage;
            DamageGate.OnActualDamage(player, before, new HitData { m_hitType = type, m_damage = damage }, triggerEffects);
        }

        [Fact]
        public void DamageGate_ObserveMarksOnlyRealDropsFromABaseline()
        {
            // The first Observe only sets a baseline. Going from 50 to 40 counts as damage, and
            // healing back to 100 clears it.
            DamageGate.Reset();
            Player player = NewPlayer(50f);
            DamageGate.Observe(player);
            Assert.False(DamageGate.HasTakenDamage);
            player.m_health = 40f;
            DamageGate.Observe(player);
            Assert.True(DamageGate.HasTakenDamage);
            player.m_health = 100f;
            DamageGate.Observe(player);
            Assert.False(DamageGate.HasTakenDamage);

            // After the maximum drops from 100 to 50 and health goes from 60 to 45, the test
            // expects no damage. A later drop from 45 to 30 under the same maximum does count.
            player = NewPlayer(60f);
            DamageGate.Observe(player);
            player.m_maxHealth = 50f;
            player.m_health = 45f;
            DamageGate.Observe(player);
            Assert.False(DamageGate.HasTakenDamage);

            player.m_health = 30f;
            DamageGate.Observe(player);
            Assert.True(DamageGate.HasTakenDamage);
            // A different player becomes the new baseline and clears the flag. Going back to the
            // first player is another new baseline, so its change from 30 to 20 is never compared,
            // and null leaves the flag clear.
            DamageGate.Observe(NewPlayer(10f));
            Assert.False(DamageGate.HasTakenDamage);
            player.m_health = 20f;
            DamageGate.Observe(player);
            DamageGate.Observe(null);
            Assert.False(DamageGate.HasTakenDamage);
        }

        [Theory]
        [InlineData(HitType.EnemyHit, true, true)]
        [InlineData(HitType.Catapult, false, true)]
        [InlineData((HitType)23, true, true)]
        [InlineData(HitType.Burning, true, false)]
        [InlineData((HitType)22, true, false)]
        [InlineData(HitType.Undefined, true, true)]
        [InlineData(HitType.Undefined, false, false)]
        public void DamageGate_FlashesOnlyForDirectHits(HitType type, bool triggerEffects, bool flashes)
        {
            // Every hit type marks damage. Burning and type 22 never flash, Catapult flashes even
            // without effects, and Undefined flashes only when effects are on.
            DamageGate.Reset();
            Player.m_localPlayer = NewPlayer(100f);
            Damage(Player.m_localPlayer, type, 10f, triggerEffects);
            Assert.True(DamageGate.HasTakenDamage);
            Assert.Equal(flashes, DamageGate.ConsumeDirectFlash() > 0f);
            // Clears the static local player so later tests don't see this one.
            Player.m_localPlayer = null;
        }

        [Fact]
        public void DamageGate_CountsOnlyTheLocalPlayersRealDamageAndKeepsTheStrongestFlash()
        {
            DamageGate.Reset();
            Player player = NewPlayer(100f);
            Player.m_localPlayer = player;
            // Damage to a player that isn't local is ignored, and so is a zero-damage hit on the
            // local player.
            Damage(NewPlayer(100f), HitType.EnemyHit, 50f);
            Damage(player, HitType.EnemyHit, 0f);
            Assert.False(DamageGate.HasTakenDamage);
            Assert.Equal(0f, DamageGate.ConsumeDirectFlash());

            Damage(player, HitType.EnemyHit, 10f);
            Damage(player, HitType.EnemyHit, 40f);
            Damage(player, HitType.EnemyHit, 5f);
            // Of hits of 10, 40 and 5, only the strongest flash is kept and read back as 1. The
            // second read returns 0, so reading clears it.
            Assert.Equal(1f, DamageGate.ConsumeDirectFlash());
            Assert.Equal(0f, DamageGate.ConsumeDirectFlash());
            Player.m_localPlayer = null;
        }

        /// <summary>
        /// Applies the setting before the first frame, then takes a Burning hit of 90 and runs 60
        /// frames so the overlay builds up. The caller disposes the run.
        /// </summary>
        private static GameRun Wounded(Action setting)
        {
            var run = new GameRun();
            setting();
            run.Frames(1);
            run.Hit(HitType.Burning, 90f);
            run.Frames(60);
            return run;
        }

        [Fact]
        public void Vignette_FollowsItsSwitchesAndFadesWhileIneligible()
        {
            // When disabled, nothing is drawn. A maximum opacity of 0.3 caps alpha between 0.2 and
            // 0.3.
            using (Wounded(() => Plugin.Enabled.Value = false)) Assert.Empty(GL.Vertices);
            using (GameRun run = Wounded(() => Plugin.MaxOpacity.Value = 0.3f)) Assert.InRange(run.MaxAlpha, 0.2f, 0.3f);

            foreach (Action<GameRun> ineligible in new Action<GameRun>[]
                { r => r.Player.m_dead = true, r => r.Player.m_teleporting = true, r => GameCamera.instance.m_freeFly = true })
            {
                using GameRun run = Wounded(() => { });
                // Each state that makes the vignette ineligible is applied only after it is
                // visible. After 60 more frames it has fully faded out.
                Assert.InRange(run.MaxAlpha, 0.5f, 0.96f);
                ineligible(run);
                run.Frames(60);
                Assert.Empty(GL.Vertices);
            }
        }

        [Fact]
        public void Heartbeat_ExponentialCurveIsQuieterThanLinearHalfway()
        {
            // The curve and volume are set before the first frame. The volume is read once
            // severity is half after an 80 hit and 90 frames.
            float VolumeAtHalfSeverity(VolumeCurve curve)
            {
                using var run = new GameRun();
                Plugin.HeartbeatCurve.Value = curve;
                Plugin.HeartbeatVolume.Value = 0.2f;
                run.Frames(1);
                run.Hit(HitType.Burning, 80f);
                run.Frames(90);
                return run.Heartbeat.volume;
            }

            // 0.2 * 2.4 * 0.58 * 1.6034484 against 0.2 * 2.4 * (0.58 + 1.4912069) / 2.
            Assert.Equal(0.4464, VolumeAtHalfSeverity(VolumeCurve.Exponential), 3);
            Assert.Equal(0.4971, VolumeAtHalfSeverity(VolumeCurve.Linear), 3);
        }

        [Theory]
        [InlineData(null, "Heartbeat recording not found")]
        [InlineData("not a recording", "Couldn't load heartbeat")]
        public void Heartbeat_UnreadableRecordingIsLoggedAndSilent(string content, string logged)
        {
            // The recording sits next to the plugin assembly and is moved aside. A null content
            // tests a missing file, and any other content tests one that can't be decoded.
            string wav = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "heartbeat.wav");
            TextWriter console = Console.Out;
            var log = new StringWriter();
            File.Move(wav, wav + ".kept");
            try
            {
                if (content != null) File.WriteAllText(wav, content);
                Console.SetOut(log);
                using GameRun run = Wounded(() => { });
                Assert.Contains(logged, log.ToString());
                Assert.False(run.Heartbeat.isPlaying);
                // Even if the sound fails, the vignette is still drawn.
                Assert.NotEmpty(GL.Vertices);
            }
            finally
            {
                Console.SetOut(console);
                // Restores the console and puts the real file back, overwriting any test file.
                File.Move(wav + ".kept", wav, true);
            }
        }
    }
}
