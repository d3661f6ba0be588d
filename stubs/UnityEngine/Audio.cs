// Stand-in for Unity's audio and web requests (not Unity): MP3 clips decoded with NLayer, an audio
// source whose clock follows Time while it plays (no sound output), and file:// requests for clips.
using System;
using System.Collections.Generic;
using System.IO;
using NLayer;

namespace UnityEngine
{
    /// <summary>
    /// Decodes the whole MP3 file into memory on load, and both request types call that load before
    /// returning, so a clip is already Loaded before any caller waits on it.
    /// </summary>
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public enum AudioType { MPEG }

    public class AudioClip : Object
    {
        float[] data = new float[0];

        public int frequency { get; private set; }
        public int channels { get; private set; }
        public int samples { get { return channels == 0 ? 0 : data.Length / channels; } }
        public float length { get { return frequency == 0 ? 0f : samples / (float)frequency; } }
        public AudioDataLoadState loadState { get; private set; }

        public bool GetData(float[] buffer, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, buffer, 0, Math.Min(buffer.Length, data.Length - offsetSamples * channels));
            return true;
        }

        internal static AudioClip Load(string path)
        {
            var clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            using (var mpeg = new MpegFile(path))
            {
                clip.frequency = mpeg.SampleRate;
                clip.channels = mpeg.Channels;
                var all = new List<float>();
                var buffer = new float[16384];
                int read;
                while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    all.AddRange(new ArraySegment<float>(buffer, 0, read));
                clip.data = all.ToArray();
            }
            clip.loadState = AudioDataLoadState.Loaded;
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        float position;
        float delay;
        bool playing;
        bool paused;

        public AudioClip clip;
        public bool isPlaying { get { return playing; } }

        public float time
        {
            get { return position; }
            set { position = clip == null ? 0f : Math.Clamp(value, 0f, clip.length); }
        }

        public int timeSamples { get { return clip == null ? 0 : (int)(position * clip.frequency); } }

        public void Play() { PlayDelayed(0f); }

        public void PlayDelayed(float seconds)
        {
            delay = seconds;
            playing = true;
            paused = false;
        }

        public void Pause()
        {
            paused = playing;
            playing = false;
        }

        public void UnPause()
        {
            playing = playing || paused;
            paused = false;
        }

        // The clock moves with Time; at the clip's end playback stops and the time returns to 0.
        internal override void Tick(float deltaTime)
        {
            if (!playing || clip == null) return;
            if (delay > 0f)
            {
                delay -= deltaTime;
                if (delay > 0f) return;
                position -= delay;
                delay = 0f;
            }
            else
                position += deltaTime;
            if (position >= clip.length)
            {
                playing = false;
                position = 0f;
            }
        }
    }

    public class WWW : IDisposable
    {
        AudioClip clip;

        /// <summary>
        /// The constructor loads the clip at once and isDone is fixed at true, whereas Unity's WWW
        /// finishes over later frames.
        /// </summary>
        public WWW(string url) { clip = AudioClip.Load(new Uri(url).LocalPath); }
        public bool isDone { get { return true; } }
        /// <summary>
        /// threeD is ignored, while Unity uses it to make a 2D or 3D clip.
        /// </summary>
        public AudioClip GetAudioClip(bool threeD) { return clip; }
        public void Dispose() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool isDone;
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public bool isDone { get; internal set; }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public AudioClip audioClip { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        internal string url;

        public DownloadHandler downloadHandler { get; internal set; }
        public bool isNetworkError { get; private set; }
        public string error { get; private set; }

        // Reads and decodes the file at once; the operation is done when it is yielded.
        public AsyncOperation SendWebRequest()
        {
            try
            {
                ((DownloadHandlerAudioClip)downloadHandler).audioClip = AudioClip.Load(new Uri(url).LocalPath);
                downloadHandler.isDone = true;
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
            return new AsyncOperation { isDone = true, progress = 1f };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored and every file is decoded as MP3, whereas Unity uses it to choose
        /// the decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip() };
        }
    }
}
