/*
 * Loads an embedded mono 16-bit 48 kHz WAV once, converts it to floats and streams it into the
 * Wwise audio input event Play_VideoAudio on the local player's object. MonoPcmWave.Read checks
 * the RIFF header and walks the chunks. MonoPcmPlayback hands successive sample blocks to the
 * engine's fill callback. DalekPlayback caches the decoded wave, stops any earlier playing ID
 * before posting a new one, and supplies the one-channel format.
 */
using System;
using System.IO;
using Pigeon.Movement;

namespace MikuGlider
{
    internal sealed class MonoPcmWave
    {
        internal const uint SampleRate = 48000;
        internal readonly float[] Samples;

        private MonoPcmWave(float[] samples)
        {
            Samples = samples;
        }

        internal static MonoPcmWave Read(Stream stream)
        {
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, true))
            {
                // The file must be seekable and between 44 bytes and 4 MiB. Its RIFF size field
                // must equal the stream length minus 8.
                if (!stream.CanSeek || stream.Length < 44 || stream.Length > 4 * 1024 * 1024 ||
                    reader.ReadUInt32() != 0x46464952 || reader.ReadUInt32() != stream.Length - 8 ||
                    reader.ReadUInt32() != 0x45564157)
                    throw new InvalidDataException("Invalid Dalek RIFF/WAVE resource.");
                bool hasFormat = false;
                byte[] data = null;
                while (stream.Position < stream.Length)
                {
                    if (stream.Length - stream.Position < 8)
                        throw new InvalidDataException("Truncated WAV chunk header.");
                    uint id = reader.ReadUInt32();
                    uint size = reader.ReadUInt32();
                    // Chunks are padded to an even length, so a chunk of size 7 ends 8 bytes after
                    // its header.
                    long next = stream.Position + size + (size & 1);
                    if (next > stream.Length)
                        throw new InvalidDataException("Truncated WAV chunk.");
                    if (id == 0x20746D66)
                    {
                        // 96000 is the byte rate for 48000 samples per second at a block align of
                        // 2 bytes. Any other format field rejects the file.
                        if (size < 16 || reader.ReadUInt16() != 1 || reader.ReadUInt16() != 1 ||
                            reader.ReadUInt32() != SampleRate || reader.ReadUInt32() != 96000 ||
                            reader.ReadUInt16() != 2 || reader.ReadUInt16() != 16)
                            throw new InvalidDataException("Dalek audio must be mono 48 kHz PCM16 WAV.");
                        hasFormat = true;
                    }
                    else if (id == 0x61746164)
                    {
                        // A second data chunk, an empty one or an odd-sized one is rejected, so
                        // the bytes always split into whole 16-bit samples.
                        if (data != null || size == 0 || (size & 1) != 0)
                            throw new InvalidDataException("Invalid WAV sample data.");
                        data = reader.ReadBytes((int)size);
                    }
                    // Seeking to next skips unknown chunks and any unread tail of the format
                    // chunk.
                    stream.Position = next;
                }
                if (!hasFormat || data == null)
                    throw new InvalidDataException("Missing WAV format or samples.");
                var samples = new float[data.Length / 2];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
                return new MonoPcmWave(samples);
            }
        }
    }

    internal sealed class MonoPcmPlayback
    {
        private readonly float[] samples;
        private int position;

        internal MonoPcmPlayback(MonoPcmWave wave)
        {
            samples = wave.Samples;
        }

        internal bool Fill(uint playingId, uint channel, float[] buffer)
        {
            // The buffer is cleared first, so a short final block is padded with silence. Channels
            // other than 0, and reads past the end, get silence and false.
            Array.Clear(buffer, 0, buffer.Length);
            if (channel != 0 || position >= samples.Length) return false;
            int count = Math.Min(buffer.Length, samples.Length - position);
            Array.Copy(samples, position, buffer, 0, count);
            // position only moves forward, so each MonoPcmPlayback plays the wave once; Play
            // creates a fresh one each time.
            position += count;
            return true;
        }
    }

    internal sealed class DalekPlayback
    {
        private MonoPcmWave wave;
        private uint playingId;

        internal uint Play()
        {
            if (PlayerLook.Instance == null)
                throw new InvalidOperationException("Local audio emitter is unavailable.");
            // The wave is decoded only on the first Play and reused after that.
            if (wave == null)
                using (var stream = new EmbeddedResources("MikuGlider.Audio").Open("DalekExterminate", 4 * 1024 * 1024))
                    wave = MonoPcmWave.Read(stream);
            // Any earlier instance is stopped first, so only one playing ID is tracked at a time.
            Stop();
            var playback = new MonoPcmPlayback(wave);
            playingId = AkAudioInputManager.PostAudioInputEvent(
                "Play_VideoAudio",
                PlayerLook.Instance.gameObject,
                playback.Fill,
                SetFormat);
            return playingId;
        }

        private static void SetFormat(uint id, AkAudioFormat format)
        {
            format.channelConfig.uNumChannels = 1;
            format.channelConfig.eConfigType = 1;
            format.channelConfig.uChannelMask = 4;
            format.uSampleRate = MonoPcmWave.SampleRate;
        }

        internal void Stop()
        {
            // playingId is cleared before stopping, so a second Stop does nothing.
            uint id = playingId;
            playingId = 0;
            if (id != 0)
                AkUnitySoundEngine.StopPlayingID(id);
        }
    }
}
