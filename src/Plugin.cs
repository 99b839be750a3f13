/*
 * Entry point of the BepInEx plugin. It binds the configuration entries that the other classes
 * read through static fields, applies one-time value migrations guarded by hidden marker entries,
 * patches with Harmony and attaches HealthVignetteDriver to its own GameObject. Each migration
 * reads its marker, changes values only while the marker is unset, then sets the marker and saves,
 * so it runs once per config file. The order matters because later migrations read flags captured
 * from earlier markers. OnDestroy resets DamageGate and removes this plugin's patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldeRen
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "vex.valheim.healthvignetting";
        public const string Name = "Vex's Damage Vignette";
        public const string Version = "0.2.5";

        /// <summary>
        /// Static so the driver, gate and sound can read settings directly; they stay null until
        /// Awake binds them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> StartHealthPercent, MaxOpacity;
        internal static ConfigEntry<bool> Pulse;
        internal static ConfigEntry<bool> HeartbeatEnabled;
        internal static ConfigEntry<float> HeartbeatVolume, HeartbeatStartPercent;
        internal static ConfigEntry<VolumeCurve> HeartbeatCurve;
        internal static ConfigEntry<bool> HitFlashEnabled;
        internal static ConfigEntry<float> HitFlashOpacity, HitFlashDuration;
        private Harmony _harmony;

        private void Awake()
        {
            Enabled = Config.Bind("Vignette", "Enabled", true,
                "Display a red, texture-free vignette while below the configured health percentage.");
            StartHealthPercent = Config.Bind("Vignette", "Start below health (%)", 65f,
                new ConfigDescription("Health percentage where the vignette begins. Intensity increases smoothly toward zero health.", new AcceptableValueRange<float>(1f, 100f)));
            MaxOpacity = Config.Bind("Vignette", "Maximum opacity", 0.76f,
                new ConfigDescription("Maximum red-edge opacity at zero health. Does not darken the center of the screen.", new AcceptableValueRange<float>(0f, 1f)));
            Pulse = Config.Bind("Vignette", "Pulse", true,
                "Subtle pulsing as health drops; pulse intensity increases the lower your health gets.");
            HeartbeatEnabled = Config.Bind("Heartbeat", "Enabled", true,
                "Play the included recorded heartbeat loop below the separate heartbeat threshold.");
            HeartbeatStartPercent = Config.Bind("Heartbeat", "Start below health (%)", 40f,
                new ConfigDescription("Health percentage where the heartbeat begins; independent of the red vignette.", new AcceptableValueRange<float>(1f, 100f)));
            HeartbeatCurve = Config.Bind("Heartbeat", "Loudness curve", VolumeCurve.Exponential,
                "Exponential builds faster as health falls. Linear increases evenly toward zero health.");
            HeartbeatVolume = Config.Bind("Heartbeat", "Volume", 0.5f,
                new ConfigDescription("Heartbeat loudness, routed through the game's SFX/GUI mixer and therefore controlled by both the in-game SFX and master volume settings.", new AcceptableValueRange<float>(0f, 1f)));
            HitFlashEnabled = Config.Bind("Damage flash", "Enabled", true,
                "Briefly flash a soft red vignette when a direct hit actually reduces health. Damage-over-time ticks never trigger the flash.");
            HitFlashOpacity = Config.Bind("Damage flash", "Flash opacity", 0.2f,
                 new ConfigDescription("Additional red-edge opacity added on top of the persistent low-health vignette on a direct hit, up to 0.20. Combined opacity is capped at 0.96.",
                    new AcceptableValueRange<float>(0f, 0.2f)));
            HitFlashDuration = Config.Bind("Damage flash", "Flash duration", 0.6f,
                new ConfigDescription("Total lifetime of the direct-hit flash in seconds. It appears almost immediately (~0.025 seconds) then fades out smoothly over the remaining time.",
                    new AcceptableValueRange<float>(0.15f, 1.5f)));

            // Browsable = false hides this marker in Configuration Manager through
            // ConfigurationManagerAttributes.
            var heartbeatVolumeMigration = Config.Bind("Internal", "Heartbeat volume updated to 0.1.1", false,
                new ConfigDescription("Internal upgrade marker.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // Captured before the marker is set below, so the next migration can tell whether this
            // one ran in an earlier session.
            bool heartbeatVolumeMigrationAlreadyApplied = heartbeatVolumeMigration.Value;
            if (!heartbeatVolumeMigration.Value)
            {
                // Only an exact 0.28 is rewritten; any other user value is left as it is.
                if (Mathf.Abs(HeartbeatVolume.Value - 0.28f) < 0.0001f)
                {
                    HeartbeatVolume.Value = 0.38f;
                }
                heartbeatVolumeMigration.Value = true;
                Config.Save();
            }

            var defaultMigration = Config.Bind("Internal", "Migrated to 0.2.0", false,
                new ConfigDescription("One-time default migration.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // Captured before being set, so the 0.2.1 step below can tell whether this step had
            // already run in an earlier session.
            bool hadReleasedHeartbeatBoost = defaultMigration.Value;
            if (!defaultMigration.Value)
            {
                if (Mathf.Abs(StartHealthPercent.Value - 50f) < 0.001f) StartHealthPercent.Value = 65f;
                // Runs only when the previous marker had already been set at load. Example: 0.38
                // becomes 0.5, and 0.6 becomes 0.6 / 1.2 = 0.5.
                if (heartbeatVolumeMigrationAlreadyApplied)
                {
                    float oldVolume = HeartbeatVolume.Value;
                    if (Mathf.Abs(oldVolume - 0.38f) < 0.001f) HeartbeatVolume.Value = 0.5f;
                    else HeartbeatVolume.Value = Mathf.Clamp01(oldVolume / 1.2f);
                }
                defaultMigration.Value = true;
                Config.Save();
            }

            // Halve the volume once for configs that had already gone through the 0.2.0 migration.
            var volumeScaleMigration = Config.Bind("Internal", "Migrated to 0.2.1", false,
                new ConfigDescription("Heartbeat volume scale migration.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (!volumeScaleMigration.Value)
            {
                // Example: 0.5 becomes 0.25, but only for configs whose 0.2.0 marker was already
                // set at load; configs migrated in this same session keep their value.
                if (hadReleasedHeartbeatBoost) HeartbeatVolume.Value = Mathf.Clamp01(HeartbeatVolume.Value * 0.5f);
                volumeScaleMigration.Value = true;
                Config.Save();
            }

            // One-time migration of the old default flash duration to the slower default.
            var flashMigration = Config.Bind("Internal", "Migrated flash duration to 0.2.4", false,
                new ConfigDescription("One-time hit flash duration default upgrade.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (!flashMigration.Value)
            {
                // Only an exact 0.34 is replaced; custom durations stay as they are.
                if (Mathf.Abs(HitFlashDuration.Value - 0.34f) < 0.0001f) HitFlashDuration.Value = 0.6f;
                flashMigration.Value = true;
                Config.Save();
            }

            // Binding each key claims any stored value, and removing its definition before saving
            // leaves it out of the saved file.
            RemoveLegacyColorSettings();
            _harmony = new Harmony(Guid);
            // PatchAll applies every [HarmonyPatch] class in this assembly, including
            // ActualDamagePatch.
            _harmony.PatchAll();
            // The driver lives on the plugin's own GameObject, so its lifetime follows the
            // plugin's.
            gameObject.AddComponent<HealthVignetteDriver>();
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            DamageGate.Reset();
            // The null-conditional call covers an Awake that stopped before the Harmony instance
            // was created.
            _harmony?.UnpatchSelf();
        }

        private void RemoveLegacyColorSettings()
        {
            string[] names =
            {
                "Freezing", "Frost damage", "Burning",
                "Poisoned", "Smoke", "Spirit",
                "Lightning", "Tared"
            };
            foreach (string name in names)
            {
                var legacy = Config.Bind("Status vignettes", name, true, "Removed in 0.2.2.");
                Config.Remove(legacy.Definition);
            }
            Config.Save();
        }
    }

    internal enum VolumeCurve
    {
        Exponential = 0,
        Linear = 1
    }

    /// <summary>
    /// Tag read by Configuration Manager to hide internal entries.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Configuration Manager reads this field by name; false hides the entry.
        /// </summary>
        public bool? Browsable = false;
    }
}
