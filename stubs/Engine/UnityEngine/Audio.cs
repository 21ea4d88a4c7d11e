// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking): audio sources keep their
// clip and settings and whether they play (nothing is heard); a web request for an audio clip reads
// the file behind a file:// URL and accepts only MP3 data.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13
    }

    public class AudioClip : Object
    {
        public AudioClip(string name)
        {
            this.name = name;
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool mute { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying { get; private set; }

        // With no audio device nothing is ever virtualised.
        public bool isVirtual
        {
            get { return false; }
        }

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError = 4
        }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        // Only local files can be reached; the read is done by the time the operation is.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var uri = new Uri(url);
            if (!uri.IsFile || !File.Exists(uri.LocalPath))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                error = downloadHandler?.Receive(File.ReadAllBytes(uri.LocalPath), Path.GetFileNameWithoutExtension(uri.LocalPath));
                result = error == null ? Result.Success : Result.DataProcessingError;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
            downloadHandler = null;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public abstract class DownloadHandler
    {
        // Takes the received bytes; gives an error text, or null when they are good.
        internal abstract string Receive(byte[] data, string name);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            this.audioType = audioType;
        }

        public AudioClip audioClip { get; private set; }

        internal override string Receive(byte[] data, string name)
        {
            // An MP3 starts with an ID3 tag or with an MPEG frame's 11 sync bits.
            bool mp3 = data.Length >= 3 && ((data[0] == 'I' && data[1] == 'D' && data[2] == '3') || (data[0] == 0xFF && (data[1] & 0xE0) == 0xE0));
            if (audioType != AudioType.MPEG || !mp3) return "Unable to decode audio data: not " + audioType;
            audioClip = new AudioClip(name);
            return null;
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            return (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }
}
