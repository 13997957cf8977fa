// Stand-in for the Wwise Unity integration's audio input (AkAudioInputManager, AkAudioFormat, AkChannelConfig,
// AkUnitySoundEngine.StopPlayingID). A posted input gets a fresh playing id, its format callback is called once at
// once (on a blank format that the callback fills in), and a hidden pump behaviour then pulls, each frame, as many 1024-sample
// buffers per channel as Time.deltaTime at the chosen rate requires, until the callback returns false or the id is
// stopped. Nothing reaches a sound device; the host reads each input back through Posted / Find.
using System.Collections.Generic;
using UnityEngine;

public sealed class AkChannelConfig
{
    public uint uNumChannels { get; set; }
    public uint eConfigType { get; set; }
    public uint uChannelMask { get; set; }
}

public sealed class AkAudioFormat
{
    public AkChannelConfig channelConfig { get; } = new AkChannelConfig();
    public uint uSampleRate { get; set; }
}

public static class AkAudioInputManager
{
    public delegate bool AudioSamplesDelegate(uint playingID, uint channelIndex, float[] samples);
    public delegate void AudioFormatDelegate(uint playingID, AkAudioFormat format);

    public const int BufferLength = 1024;

    // Host-side record of one posted input (not Wwise API).
    public sealed class AudioInput
    {
        internal AudioSamplesDelegate samples;
        internal readonly float[] buffer = new float[BufferLength];
        internal double owed;
        public uint PlayingId { get; internal set; }
        public string EventName { get; internal set; }
        public GameObject GameObject { get; internal set; }
        public AkAudioFormat Format { get; } = new AkAudioFormat();
        // Frames (samples per channel) delivered in buffers for which the callback returned true.
        public long SamplesPulled { get; internal set; }
        public bool IsPlaying { get; internal set; }
        public bool Finished { get; internal set; }
        public bool Stopped { get; internal set; }
    }

    static readonly List<AudioInput> posted = new();
    static uint lastId;
    static Pump pump;

    public static IReadOnlyList<AudioInput> Posted => posted;
    public static AudioInput Find(uint playingId) => posted.Find(input => input.PlayingId == playingId);

    public static uint PostAudioInputEvent(string akEventName, GameObject gameObject, AudioSamplesDelegate sampleDelegate,
        AudioFormatDelegate formatDelegate = null)
    {
        var input = new AudioInput { PlayingId = ++lastId, EventName = akEventName, GameObject = gameObject, samples = sampleDelegate, IsPlaying = true };
        posted.Add(input);
        formatDelegate?.Invoke(input.PlayingId, input.Format);
        if (pump == null)
        {
            var host = new GameObject("AkAudioInputPump");
            Object.DontDestroyOnLoad(host);
            pump = host.AddComponent<Pump>();
        }
        return input.PlayingId;
    }

    internal static void Stop(uint playingId)
    {
        var input = Find(playingId);
        if (input == null || !input.IsPlaying) return;
        input.IsPlaying = false;
        input.Stopped = true;
    }

    static void Advance(float seconds)
    {
        foreach (var input in posted.ToArray())
        {
            uint channels = input.Format.channelConfig.uNumChannels;
            if (!input.IsPlaying) continue;
            if (channels == 0 || input.Format.uSampleRate == 0 || input.samples == null) { End(input); continue; }
            input.owed += input.Format.uSampleRate * (double)seconds;
            while (input.IsPlaying && input.owed >= BufferLength)
            {
                input.owed -= BufferLength;
                bool more = false;
                for (uint channel = 0; channel < channels && input.IsPlaying; channel++)
                    more |= input.samples(input.PlayingId, channel, input.buffer);
                if (!input.IsPlaying) break;
                if (more) input.SamplesPulled += BufferLength;
                else End(input);
            }
        }
    }

    static void End(AudioInput input)
    {
        input.IsPlaying = false;
        input.Finished = true;
    }

    sealed class Pump : MonoBehaviour
    {
        void Update() => Advance(Time.deltaTime);
    }
}

public static class AkUnitySoundEngine
{
    public static void StopPlayingID(uint in_playingID) => AkAudioInputManager.Stop(in_playingID);
}
