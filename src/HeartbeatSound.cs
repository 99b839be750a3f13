/*
 * Loads a WAV loop from the plugin assembly's folder and plays it through a looping, non-spatial
 * AudioSource whose volume and pitch UpdateSound eases each frame. Awake sets up the source and
 * starts the loading coroutine; until the clip loads successfully, UpdateSound does nothing.
 * StopNow silences the source at once, and OnDestroy also stops loading, destroys the clip and
 * removes the log source.
 */
using System.Collections;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace JaldeRen
{
    internal sealed class HeartbeatSound : MonoBehaviour
    {
        private const string ClipFileName = "heartbeat.wav";
        private AudioSource _source;
        private AudioClip _clip;
        private Coroutine _loading;
        private bool _ready;
        private ManualLogSource _log;

        private void Awake()
        {
            _log = BepInEx.Logging.Logger.CreateLogSource("Vex's Damage Vignette Audio");
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = true;
            // A spatialBlend of 0 plays the loop as 2D sound, independent of camera position.
            _source.spatialBlend = 0f;
            _source.dopplerLevel = 0f;
            _source.priority = 96;
            _source.volume = 0f;
            _source.ignoreListenerPause = false;

            // The clip is expected next to the plugin DLL; if it is missing, no loading starts and
            // the sound stays silent for the session.
            string pluginFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string file = Path.Combine(pluginFolder, ClipFileName);
            if (!File.Exists(file))
            {
                _log.LogError("Heartbeat recording not found: " + file);
                return;
            }

            _loading = StartCoroutine(LoadClip(file));
        }

        private IEnumerator LoadClip(string file)
        {
            // Converts the file path to a file URI, which UnityWebRequest needs for local files.
            string url = new System.Uri(file).AbsoluteUri;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.WAV))
            {
                // Suspends the coroutine until the request completes.
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    _log.LogError("Couldn't load heartbeat: " + request.error);
                    yield break;
                }

                AudioClip loaded = DownloadHandlerAudioClip.GetContent(request);
                if (loaded == null)
                {
                    _log.LogError("Heartbeat loader returned an empty AudioClip.");
                    yield break;
                }

                _clip = loaded;
                _clip.name = "Vex_DamageVignette_Heartbeat_Loop";
                _source.clip = _clip;
                // Only now does UpdateSound start controlling the source.
                _ready = true;
                _log.LogInfo("Heartbeat ready: " + _clip.length.ToString("F2") + "s, " + _clip.channels + " channel(s).");
            }

            _loading = null;
        }

        internal void UpdateSound(bool active, float severity, float volume, VolumeCurve curve, float pitch)
        {
            if (_source == null || !_ready) return;

            // Both curves start at the same quiet level and end at the same level at zero health.
            float s = Mathf.Clamp01(severity);
            // Both curves give 0.58 at s = 0; at s = 1 the exponential gives 0.58 × 1.6034484² ≈
            // 1.491, which matches endLoudness. Example target: volume 0.5 at s = 0 gives 0.5 ×
            // 2.4 × 0.58 = 0.696, and at s = 1 about 1.79, clamped to 1.
            float endLoudness = 1.4912069f;
            float loudness;
            if (curve == VolumeCurve.Exponential)
            {
                loudness = 0.58f * Mathf.Pow(1.6034484f, 2f * s);
            }
            else
            {
                loudness = Mathf.Lerp(0.58f, endLoudness, s);
            }
            // Keep the designed quiet level, but make the user's volume setting reach silence.
            float target = active ? Mathf.Clamp01(volume * 2.4f * loudness) : 0f;

            // Route through the game's GUI mixer so the in-game volume settings apply.
            if (AudioMan.instance != null && AudioMan.instance.m_guiMixer != null)
            {
                // Assigned on every call, so the routing still applies when the audio manager
                // appears after this component.
                _source.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            }

            // Volume moves 0.75 per second, so silence to full takes about 1.33 s; pitch moves 0.4
            // per second toward a value clamped to 0.85–1.4.
            _source.volume = Mathf.MoveTowards(_source.volume, target, Time.unscaledDeltaTime * 0.75f);
            _source.pitch = Mathf.MoveTowards(_source.pitch,
                Mathf.Clamp(pitch, 0.85f, 1.4f), Time.unscaledDeltaTime * 0.4f);

            // Play starts at the current, possibly zero, volume and fades in; Stop waits until the
            // volume has faded to near zero, so the loop never cuts off audibly.
            if (active && !_source.isPlaying) _source.Play();
            else if (!active && _source.isPlaying && _source.volume <= 0.0001f) _source.Stop();
        }

        internal void StopNow()
        {
            if (_source == null) return;
            _source.volume = 0f;
            _source.Stop();
        }

        private void OnDestroy()
        {
            StopNow();
            if (_loading != null) StopCoroutine(_loading);
            if (_clip != null) Object.Destroy(_clip);
            // Unregisters this log source from BepInEx so it does not outlive the component.
            if (_log != null) BepInEx.Logging.Logger.Sources.Remove(_log);
        }
    }
}
