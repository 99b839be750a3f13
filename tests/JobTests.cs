/*
 * Runs the plug-in end to end through GameRun, which gives each test a fresh folder, camera, audio
 * manager and player at 100 health and loads the plug-in. The tests then drive hits, direct
 * healing and 1/60 s engine frames, so 60 frames are one second. They check the saved config file,
 * the alpha of what the vignette drew, the heartbeat's AudioSource and the ApplyDamage patch.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using HitType = HitData.HitType;

namespace JaldeRen.Tests
{
    public class JobTests
    {
        [Fact]
        public void Start_BindsEverySettingPatchesApplyDamageAndAddsTheDriver()
        {
            using var run = new GameRun();

            // Keeping only lines with " = " drops section headers, blank lines and the "# "
            // description lines that Save writes.
            string[] saved = File.ReadAllLines(GameRun.ConfigPath).Where(l => l.Contains(" = ")).ToArray();
            // Save orders sections and then keys ordinally, so the expected lines run Damage
            // flash, Heartbeat, Internal, Vignette. On a fresh start all four Internal markers are
            // already True.
            Assert.Equal(new[]
            {
                "Enabled = True", "Flash duration = 0.6", "Flash opacity = 0.2",
                "Enabled = True", "Loudness curve = Exponential", "Start below health (%) = 40", "Volume = 0.5",
                "Heartbeat volume updated to 0.1.1 = True", "Migrated flash duration to 0.2.4 = True",
                "Migrated to 0.2.0 = True", "Migrated to 0.2.1 = True",
                "Enabled = True", "Maximum opacity = 0.76", "Pulse = True", "Start below health (%) = 65"
            }, saved);
            Assert.NotNull(run.Manager.GetComponent<HealthVignetteDriver>());
            // The hit goes through the patched ApplyDamage, so the flag turning true shows the
            // patch is in place.
            run.Hit(HitType.EnemyHit, 10f);
            Assert.True(DamageGate.HasTakenDamage);
        }

        /// <summary>
        /// Each row pairs an old config file with the heartbeat volume expected once the plug-in
        /// has loaded it. The first row also carries values and a whole section that must not
        /// survive the load.
        /// </summary>
        [Theory]
        [InlineData("[Internal]\nHeartbeat volume updated to 0.1.1 = true\n[Heartbeat]\nVolume = 0.38\n[Vignette]\nStart below health (%) = 50\n"
            + "[Damage flash]\nFlash duration = 0.34\n[Status vignettes]\nBurning = false\nTared = true\n", 0.5f)]
        [InlineData("[Internal]\nHeartbeat volume updated to 0.1.1 = true\n[Heartbeat]\nVolume = 0.3\n", 0.25f)]
        [InlineData("[Heartbeat]\nVolume = 0.28\n", 0.38f)]
        [InlineData("[Internal]\nMigrated to 0.2.0 = true\n[Heartbeat]\nVolume = 0.5\n", 0.25f)]
        public void Migrations_RunOnceAndDropTheRemovedKeys(string oldConfig, float volume)
        {
            using var run = new GameRun(oldConfig);
            // All four rows give 65 here, so even the first row's stored 50 is not kept. Likewise
            // its flash duration of 0.34 comes back as 0.6.
            Assert.Equal(65f, Plugin.StartHealthPercent.Value);
            Assert.Equal(volume, Plugin.HeartbeatVolume.Value, 4);
            Assert.Equal(0.6f, Plugin.HitFlashDuration.Value);
            string saved = File.ReadAllText(GameRun.ConfigPath);
            // ConfigFile keeps unbound keys through Save until they are removed, so the Burning
            // and Tared entries are gone only if the plug-in removes them.
            Assert.DoesNotContain("Status vignettes", saved);
            // Every marker is set; the other switches default to true.
            Assert.DoesNotContain("= False", saved);

            // A later start keeps what the user set, even an old default.
            Plugin.StartHealthPercent.Value = 50f;
            Plugin.HeartbeatVolume.Value = 0.38f;
            // Setting Value does not write the file, so Save is called by hand. Restart then
            // builds a new plug-in that reads this file, with its markers now set.
            run.Manager.GetComponent<Plugin>().Config.Save();
            run.Restart();
            Assert.Equal(50f, Plugin.StartHealthPercent.Value);
            Assert.Equal(0.38f, Plugin.HeartbeatVolume.Value);
        }

        [Fact]
        public void Vignette_GrowsAsHealthFallsAndFadesAfterHealing()
        {
            using var run = new GameRun();
            run.Frames(1);
            // GL.Vertices is reset at each frame's start, so an empty list means nothing was drawn
            // at full health.
            Assert.Empty(GL.Vertices);

            run.Hit(HitType.EnemyHit, 50f);
            // 50 damage leaves 50% health, and a second of frames lets the vignette settle before
            // its alpha is read.
            run.Frames(60);
            float atHalf = run.MaxAlpha;
            run.Hit(HitType.EnemyHit, 30f);
            run.Frames(60);
            // At 20% health the vignette must be stronger than at 50%, by at least 0.1 in alpha.
            Assert.InRange(atHalf, 0.05f, run.MaxAlpha - 0.1f);
            Assert.Equal(0f, run.CentreAlpha);

            // Setting the field heals without going through ApplyDamage, so no flash is started.
            run.Player.m_health = 100f;
            run.Frames(60);
            Assert.Empty(GL.Vertices);
        }

        [Fact]
        public void DirectHit_FlashesForTheFlashDurationAndBurningDoesNot()
        {
            using var run = new GameRun();
            run.Frames(1);
            run.Hit(HitType.Burning, 10f);
            run.Frames(2);
            // At 80% health, above the vignette's 65% start, any vertex here would have come from
            // a flash, and a Burning hit must not start one.
            Assert.Empty(GL.Vertices);

            run.Hit(HitType.EnemyHit, 10f);
            run.Frames(2);
            Assert.InRange(run.MaxAlpha, 0.05f, 0.2f);
            // 2 + 36 frames are about 0.63 s, past the default 0.6 s flash duration.
            run.Frames(36);
            Assert.Empty(GL.Vertices);
        }

        [Fact]
        public void Heartbeat_PlaysLouderAsHealthFallsAndStopsAfterHealing()
        {
            using var run = new GameRun();
            run.Frames(1);
            // 65 damage leaves 35% health, below the heartbeat's 40% start, and 90 frames give it
            // 1.5 s to start.
            run.Hit(HitType.EnemyHit, 65f);
            run.Frames(90);
            Assert.True(run.Heartbeat.isPlaying);
            float at35 = run.Heartbeat.volume;
            run.Hit(HitType.EnemyHit, 20f);
            run.Frames(90);
            // At 15% health the volume must be at least 0.1 above its level at 35%.
            Assert.InRange(at35, 0.1f, run.Heartbeat.volume - 0.1f);

            run.Player.m_health = 100f;
            run.Frames(120);
            Assert.False(run.Heartbeat.isPlaying);
        }

        [Fact]
        public void Unload_UnpatchesApplyDamageAndResetsDamageGate()
        {
            using var run = new GameRun();
            // The first hit sets the flag, so the reset on unload can be seen.
            run.Hit(HitType.EnemyHit, 10f);

            // Destroying the manager sends OnDisable and OnDestroy to the plug-in, as the loader
            // does at exit. The camera callback must be cleared, and a later hit must no longer
            // reach the patch.
            Object.Destroy(run.Manager);
            Assert.False(DamageGate.HasTakenDamage);
            Assert.Null(Camera.onPostRender);
            run.Hit(HitType.EnemyHit, 10f);
            Assert.False(DamageGate.HasTakenDamage);
        }
    }
}
