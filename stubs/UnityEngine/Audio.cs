// Stand-in for the Unity engine's audio and its web request for local audio files. Nothing is
// heard: a source only knows its clip and whether it is still playing; an Ogg Vorbis file is
// decoded for real with NVorbis.
using System;
using System.IO;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN,
        OGGVORBIS,
    }

    public sealed class AudioClip : Object
    {
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
        public int samples { get; internal set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        internal float[] Data { get; set; }
    }

    public sealed class AudioSource : Component
    {
        private float _startedAt = float.NaN;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }

        /// <summary>True from Play until the clip's length has passed.</summary>
        public bool isPlaying => clip != null && Time.time - _startedAt < clip.length;

        public void Play() => _startedAt = Time.time;
    }

    public sealed class AudioListener : Component
    {
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored here and every file is decoded as Ogg Vorbis, unlike Unity,
        /// where the type passed in chooses the decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        internal UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal AudioClip Clip { get; private set; }

        /// <summary>Reads and decodes the file at once; the operation is done when it returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Unity sends the request in the background and finishes it over later frames; here
            // decoding runs inside this call, so the yield in the loader resumes with the result
            // already set.
            try
            {
                using (var reader = new VorbisReader(new Uri(url).LocalPath))
                {
                    var data = new float[reader.TotalSamples * reader.Channels];
                    int read = reader.ReadSamples(data, 0, data.Length);
                    Clip = new AudioClip { channels = reader.Channels, frequency = reader.SampleRate, samples = read / reader.Channels, Data = data };
                }

                result = Result.Success;
            }
            catch (IOException ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            catch (Exception ex)
            {
                result = Result.DataProcessingError;
                error = ex.Message;
            }

            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// This stub has nothing to free, so Dispose is empty; Unity's releases the request's
        /// native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) =>
            www.result == UnityWebRequest.Result.Success ? www.Clip : throw new InvalidOperationException(www.error);
    }
}
