// Plain stand-in for the engine's audio and its web request for audio clips. Nothing is played:
// AudioSource keeps its settings and whether it plays. A file URI is read for real, and a
// RIFF/WAVE file's header gives the clip's channels and length.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType
    {
        WAV = 20
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int channels { get; internal set; }
    }

    public sealed class AudioSource : Component
    {
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; }
        public int priority { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Play only sets isPlaying, which stays true until Stop even for a clip that does not
        /// loop. In Unity it turns false when such a clip ends.
        /// </summary>
        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored here and every file is read as RIFF/WAVE, whereas Unity
        /// decodes by the type given.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public sealed class UnityWebRequestAsyncOperation
    {
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly string _uri;

        internal UnityWebRequest(string uri)
        {
            _uri = uri;
        }

        public Result result { get; private set; }
        public string error { get; private set; }
        internal AudioClip Clip { get; private set; }

        /// <summary>
        /// Reads the whole file at once; the coroutine that yields the operation goes on next frame.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(_uri).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot open file: " + path;
            }
            else if ((Clip = ReadWave(File.ReadAllBytes(path))) == null)
            {
                result = Result.DataProcessingError;
                error = "Not a RIFF/WAVE file: " + path;
            }
            else
            {
                result = Result.Success;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }

        private static AudioClip ReadWave(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return null;
            int channels = 0, sampleRate = 0, blockAlign = 0;
            for (int at = 12; at + 8 <= data.Length; )
            {
                string id = Encoding.ASCII.GetString(data, at, 4);
                int size = BitConverter.ToInt32(data, at + 4);
                if (id == "fmt " && size >= 16 && at + 24 <= data.Length)
                {
                    channels = BitConverter.ToUInt16(data, at + 10);
                    sampleRate = BitConverter.ToInt32(data, at + 12);
                    blockAlign = BitConverter.ToUInt16(data, at + 20);
                }
                else if (id == "data" && sampleRate > 0 && blockAlign > 0)
                {
                    return new AudioClip { channels = channels, length = size / blockAlign / (float)sampleRate };
                }
                // Chunks are padded to an even size.
                at += 8 + size + (size & 1);
            }
            return null;
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
    }
}
