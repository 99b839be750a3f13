/*
 * Draws a red screen-edge vignette whose strength follows the local player's missing health, adds
 * a brief flash on direct hits, and drives the heartbeat loop. Update runs each frame: it checks
 * eligibility, feeds DamageGate, consumes any queued flash, eases the persistent strength toward
 * its target, advances the pulse phase and passes severity, volume and pitch to the HeartbeatSound
 * it adds to the same object. OnCameraPostRender then draws, for the game's world camera only, a
 * ring-and-segment mesh of alpha-blended triangles with GL immediate mode and a lazily built
 * material. Nothing persistent shows until DamageGate reports damage since health was last full.
 */
using UnityEngine;

namespace JaldeRen
{
    internal sealed class HealthVignetteDriver : MonoBehaviour
    {
        private static readonly int SrcBlend = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlend = Shader.PropertyToID("_DstBlend");
        private static readonly int Cull = Shader.PropertyToID("_Cull");
        private static readonly int ZWrite = Shader.PropertyToID("_ZWrite");
        private static readonly int ZTest = Shader.PropertyToID("_ZTest");
        /// <summary>
        /// 18 rings times 72 segments gives 1296 quads, each drawn as two triangles.
        /// </summary>
        private const int Rings = 18;
        private const int Segments = 72;

        private Material _overlay;
        private Camera _worldCamera;
        private float _strength;
        /// <summary>
        /// Starts far beyond any flash duration, so EvaluateFlashAlpha returns 0 until a hit resets
        /// it.
        /// </summary>
        private float _flashElapsed = 999f;
        private float _flashStrength;
        // Captured at trigger time, so a new hit while the flash is fading
        // starts from the currently visible flash level.
        private float _flashAttackStartAlpha;
        private float _pulsePhase;
        private HeartbeatSound _sound;

        /// <summary>
        /// The postRender subscription is paired with the removal in OnDisable, so each enable adds
        /// exactly one handler.
        /// </summary>
        private void OnEnable()
        {
            Camera.onPostRender += OnCameraPostRender;
            if (_sound == null) _sound = gameObject.AddComponent<HeartbeatSound>();
        }

        private void OnDisable()
        {
            Camera.onPostRender -= OnCameraPostRender;
            if (_sound != null) _sound.StopNow();
            // Resetting the gate means a re-enabled driver starts from a fresh health baseline.
            DamageGate.Reset();
        }

        private void OnDestroy()
        {
            if (_overlay != null) Object.Destroy(_overlay);
        }

        private void Update()
        {
            GameCamera gameCamera = GameCamera.instance;
            // Looked up every frame because the game camera can appear or disappear between
            // frames.
            _worldCamera = gameCamera != null
                ? gameCamera.GetComponent<Camera>()
                : null;

            Player player = Player.m_localPlayer;
            // When ineligible (dead, teleporting, free-fly, no camera or zero max), health reads
            // as 100 and Observe gets null, so damage must be seen again before the vignette
            // returns.
            bool eligible = player != null && !player.IsDead() && !player.IsTeleporting()
                && !GameCamera.InFreeFly() && _worldCamera != null && player.GetMaxHealth() > 0.001f;

            float health = eligible ? 100f * Mathf.Clamp01(player.GetHealth() / player.GetMaxHealth()) : 100f;
            // Floored at 1 so the divisions below never divide by zero.
            float startHealth = Mathf.Max(1f, Plugin.StartHealthPercent.Value);
            DamageGate.Observe(eligible ? player : null);
            bool hasTakenDamage = DamageGate.HasTakenDamage;
            // Consumed even when ineligible, so a flash queued on such a frame is dropped.
            float directFlashTrigger = DamageGate.ConsumeDirectFlash();

            if (!eligible)
            {
                _flashElapsed = 999f;
                _flashStrength = 0f;
                _flashAttackStartAlpha = 0f;
            }
            else if (directFlashTrigger > 0f)
            {
                // Captured before elapsed is reset, so the new attack starts from the flash level
                // visible right now.
                _flashAttackStartAlpha = EvaluateFlashAlpha();
                _flashElapsed = 0f;
                _flashStrength = Mathf.Clamp01(directFlashTrigger);
            }
            else
            {
                _flashElapsed += Time.unscaledDeltaTime;
            }

            // Example: start 65 and health 40 give (65 - 40) / 65, about 0.385; health 0 gives 1;
            // health above the start is negative and clamps to 0.
            float target = eligible && hasTakenDamage && Plugin.Enabled.Value
                ? Mathf.Clamp01((startHealth - health) / startHealth)
                : 0f;
            // Gentle tween, never a jagged strobe as health oscillates near the threshold.
            _strength = Mathf.MoveTowards(_strength, target, Time.unscaledDeltaTime * 2.2f);

            // Slow pulse at moderate health, quicker and subtly stronger when near death.
            float period = Mathf.Lerp(1.18f, 0.78f, _strength);
            // Period runs from 1.18 s at strength 0 to 0.78 s at strength 1; subtracting the floor
            // keeps the phase within [0, 1).
            _pulsePhase += Time.unscaledDeltaTime / period;
            _pulsePhase -= Mathf.Floor(_pulsePhase);

            float heartbeatStartHealth = Mathf.Max(1f, Plugin.HeartbeatStartPercent.Value);
            bool heartbeatEligible = eligible && hasTakenDamage && Plugin.HeartbeatEnabled.Value
                && health <= heartbeatStartHealth;
            // Example: threshold 40 and health 20 give severity 0.5, and pitch Lerp(0.95, 1.3, 1)
            // = 1.3, so pitch reaches its top at half severity.
            float heartbeatSeverity = heartbeatEligible
                ? Mathf.Clamp01((heartbeatStartHealth - health) / heartbeatStartHealth) : 0f;
            if (_sound != null)
            {
                _sound.UpdateSound(heartbeatEligible, heartbeatSeverity, Plugin.HeartbeatVolume.Value,
                    Plugin.HeartbeatCurve.Value, Mathf.Lerp(0.95f, 1.3f, Mathf.Clamp01(heartbeatSeverity * 2f)));
            }
        }

        private void OnCameraPostRender(Camera cam)
        {
            // onPostRender fires for every camera, so drawing is limited to the world camera.
            if (_worldCamera == null || cam != _worldCamera) return;

            // Combined transient + health strength; red-edge only.
            float flashAlpha = EvaluateFlashAlpha();
            // Skips drawing, and creating the material, while both parts are invisible.
            if (_strength <= 0.001f && flashAlpha <= 0.001f) return;
            if (!EnsureMaterial()) return;

            float pulse = 0f;
            if (Plugin.Pulse.Value)
            {
                // Very subtle and double-beat, instead of a metronome-like throb.
                pulse = Peak(_pulsePhase, 0.12f, 0.068f) + 0.58f * Peak(_pulsePhase, 0.31f, 0.078f);
            }

            float maxOpacity = Mathf.Clamp01(Plugin.MaxOpacity.Value);
            // Example: maxOpacity 0.76, strength 0.5 and pulse 1 give 0.38 × (1 + 0.155), about
            // 0.439. The outer Min keeps the pulse from ever exceeding maxOpacity.
            float persistent = Mathf.Min(maxOpacity, Mathf.Clamp01(_strength * maxOpacity
                * (1f + pulse * (0.04f + 0.23f * _strength))));
            // Transient flash only ever adds and stays at or under 0.20.
            float alpha = Mathf.Min(0.96f, persistent + Mathf.Min(0.20f, flashAlpha));
            Color red = new Color(0.81f, 0.025f, 0.055f);

            _overlay.SetPass(0);
            GL.PushMatrix();
            // Orthographic 0..1 coordinates, which Point produces.
            GL.LoadOrtho();
            GL.Begin(GL.TRIANGLES);
            for (int ring = 0; ring < Rings; ring++)
            {
                float innerRadius = ring / (float)Rings;
                float outerRadius = (ring + 1) / (float)Rings;
                // Alpha is set per ring edge and interpolated across each quad, giving a smooth
                // gradient between rings.
                float innerAlpha = RadialAlpha(innerRadius) * alpha;
                float outerAlpha = RadialAlpha(outerRadius) * alpha;
                for (int segment = 0; segment < Segments; segment++)
                {
                    float a0 = Mathf.PI * 2f * segment / Segments;
                    float a1 = Mathf.PI * 2f * (segment + 1) / Segments;
                    Vector2 p00 = Point(innerRadius, a0);
                    Vector2 p01 = Point(innerRadius, a1);
                    Vector2 p10 = Point(outerRadius, a0);
                    Vector2 p11 = Point(outerRadius, a1);
                    // Two triangles, p00-p10-p11 and p00-p11-p01, cover each quad; culling is off,
                    // so winding does not matter.
                    Vertex(p00, innerAlpha, red);
                    Vertex(p10, outerAlpha, red);
                    Vertex(p11, outerAlpha, red);
                    Vertex(p00, innerAlpha, red);
                    Vertex(p11, outerAlpha, red);
                    Vertex(p01, innerAlpha, red);
                }
            }
            GL.End();
            GL.PopMatrix();
        }

        /// <summary>
        /// A short attack rises from the captured start alpha to the peak, then a smoothstep fade
        /// runs to zero at the duration. Example: a 0.6 s duration gives attack Min(0.025, 0.072) =
        /// 0.025 s and a fade over the remaining 0.575 s.
        /// </summary>
        private float EvaluateFlashAlpha()
        {
            if (!Plugin.HitFlashEnabled.Value) return 0f;
            float duration = Mathf.Max(0.06f, Plugin.HitFlashDuration.Value);
            if (_flashElapsed >= duration) return 0f;

            const float minimumAttack = 0.025f; // never gentler than "almost immediate"
            float attack = Mathf.Min(minimumAttack, duration * 0.12f);
            // Example: opacity 0.2 × strength 0.864 is about 0.173, capped at 0.20.
            float opacity = Mathf.Clamp(Plugin.HitFlashOpacity.Value * _flashStrength, 0f, 0.20f);
            // Taking the max of both values keeps a weaker new hit during a fade from making the
            // visible flash drop suddenly.
            float flashPeak = Mathf.Max(_flashAttackStartAlpha, opacity);

            if (_flashElapsed < attack)
            {
                float rawT = Mathf.Clamp01(_flashElapsed / attack);
                return Mathf.Lerp(_flashAttackStartAlpha, flashPeak, Mathf.SmoothStep(0f, 1f, rawT));
            }

            float fadeT = Mathf.Clamp01((_flashElapsed - attack) / Mathf.Max(0.001f, duration - attack));
            return flashPeak * (1f - Mathf.SmoothStep(0f, 1f, fadeT));
        }

        /// <summary>
        /// Built once on the first visible frame from the first built-in shader found; if neither
        /// exists, this frame's draw is skipped and the next frame tries again.
        /// </summary>
        private bool EnsureMaterial()
        {
            if (_overlay != null) return true;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return false;
            _overlay = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _overlay.SetInt(SrcBlend, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _overlay.SetInt(DstBlend, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _overlay.SetInt(Cull, (int)UnityEngine.Rendering.CullMode.Off);
            // No depth write, an always-passing depth test and no culling make the overlay cover
            // the whole frame regardless of scene depth.
            _overlay.SetInt(ZWrite, 0);
            _overlay.SetInt(ZTest, (int)UnityEngine.Rendering.CompareFunction.Always);
            return true;
        }

        /// <summary>
        /// Project a square's border point in radial direction, so vertical and
        /// horizontal edges stay straight instead of becoming circular.
        /// </summary>
        private static Vector2 Point(float r, float angle)
        {
            float x = Mathf.Cos(angle);
            float y = Mathf.Sin(angle);
            // The larger of |x| and |y| is scaled to 0.5, so r = 1 traces the screen border.
            // Example: angle 0 gives (1, 0.5); 45° gives x = y ≈ 0.707 and scale ≈ 0.707, which is
            // the corner (1, 1).
            float scale = 0.5f / Mathf.Max(0.00001f, Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)));
            return new Vector2(0.5f + x * scale * r, 0.5f + y * scale * r);
        }

        private static float RadialAlpha(float radius)
        {
            // Clear the central 10%, then ease smoothly toward the edge.
            float t = Mathf.Clamp01((radius - 0.10f) / 0.90f);
            // Example: radius 0.55 gives t 0.5, smoothstep 0.5, then 0.5^1.35 ≈ 0.39; radius 0.10
            // or less gives 0 and radius 1 gives 1.
            return Mathf.Pow(t * t * (3f - 2f * t), 1.35f);
        }

        private static float Peak(float position, float center, float spread)
        {
            float d = Mathf.Abs(position - center);
            // Distance is measured around the wrapped phase. Example: position 0.95 and center
            // 0.12 give d = min(0.83, 0.17) = 0.17.
            d = Mathf.Min(d, 1f - d);
            float x = d / spread;
            // A Gaussian bump that equals 1 at the center and exp(-2) ≈ 0.135 at one spread away.
            return Mathf.Exp(-x * x * 2f);
        }

        private static void Vertex(Vector2 p, float alpha, Color tint)
        {
            GL.Color(new Color(tint.r, tint.g, tint.b, alpha));
            GL.Vertex3(p.x, p.y, 0f);
        }
    }
}
