/*
 * Generates the procedural sound clips, checks their PCM samples against numeric limits, and then
 * sends a burst of mixed requests to the live audio service to check that playback stays inside
 * its voice limit. Run passes each clip to Audit, which reads the samples, reports pass or fail
 * through the supplied check callback and destroys the clip afterwards. Only the shot clips add to
 * a shared set of hashes, which is used to show that the shots differ. Export writes a fixed
 * selection of clips as 16-bit PCM WAV files into an audio-demo folder under the given directory.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Fortress.Audio;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>
    /// Separately verifies PCM quality, shot differentiation,
    /// voice-limited mixing and exports WAV demonstration files.
    /// </summary>
    public static class AudioAcceptance
    {
        /// <summary>
        /// Non-shot clip keys; they are audited without hashing and later cued once each to start
        /// playback.
        /// </summary>
        static readonly string[] OtherKeys =
        {
            "impactPhysical","impactFire","impactIce","impactPoison","impactLightning",
            "monsterRaider","monsterHealer","monsterTank","monsterBooster","death",
            "build","merge","research","ui","wave","victory","defeat","ambient"
        };

        public static void Run(Action<bool, string> check)
        {
            // Receives one waveform hash per shot; 17 entries at the end means no two shots hashed
            // alike.
            var signatures = new HashSet<ulong>();
            for (var i = 0; i < 17; i++) Audit("shot" + i, check, signatures);
            foreach (var key in OtherKeys) Audit(key, check, null);
            check(signatures.Count == 17, "All 17 weapon shots have distinct PCM waveforms");

            var audio = FortressAudio.Instance;
            check(audio != null, "Audio service exists with a 16-voice budget");
            // Without the service, none of the playback checks can run.
            if (audio == null) return;
            foreach (var key in OtherKeys) FortressAudio.Cue(key);
            check(audio.ActiveVoices > 0, "Audio requests start real playback voices");
            var bounded = true;
            // Request kinds cycle by i % 5, so each of the five kinds gets 102 or 103 of the 512
            // calls; positions cycle over x from -3 to 3 and z from -2 to 2.
            for (var i = 0; i < 512; i++)
            {
                var position = new Vector3(i % 7 - 3, 0, i % 5 - 2);
                switch (i % 5)
                {
                    case 0: FortressAudio.Shot(i % 17, position); break;
                    // The element index advances once every five calls and wraps after five: i = 1
                    // gives 0, i = 6 gives 1, i = 21 gives 4.
                    case 1: FortressAudio.Impact((CannonElement)(i / 5 % 5), position); break;
                    case 2: FortressAudio.Monster("Raider", position); break;
                    case 3: FortressAudio.Death(position); break;
                    default: FortressAudio.Cue("ui"); break;
                }
                // Sampled after every request, so a momentary overshoot fails the check even if
                // voices are reclaimed later.
                bounded &= audio.ActiveVoices is >= 0 and <= FortressAudio.VoiceLimit;
            }
            check(bounded, "512 mixed sound requests never exceed 16 active voices");
        }

        /// <summary>
        /// Failures are reported through check, not thrown; a null signatures set means the hash is
        /// not collected.
        /// </summary>
        static void Audit(string key, Action<bool, string> check, HashSet<ulong> signatures)
        {
            var clip = ProceduralSoundBank.Create(key);
            try
            {
                check(clip != null, "Audio clip generated: " + key);
                if (clip == null) return;
                // Samples are interleaved, so the buffer holds samples times channels floats.
                var data = new float[clip.samples * clip.channels];
                var read = clip.GetData(data, 0);
                var finite = true;
                double energy = 0;
                float peak = 0;
                // Each sample is quantised to millionths and folded into a 64-bit FNV-1a style
                // xor-then-multiply hash; 0.25 becomes 250000 before the xor, and negative values
                // wrap when cast to uint.
                var hash = 14695981039346656037UL;
                foreach (var raw in data)
                {
                    finite &= !float.IsNaN(raw) && !float.IsInfinity(raw);
                    energy += (double)raw * raw;
                    peak = Mathf.Max(peak, Mathf.Abs(raw));
                    hash = (hash ^ (uint)Mathf.RoundToInt(raw * 1_000_000)) * 1099511628211UL;
                }
                // Folding in the rate and channel count makes clips with equal samples but
                // different formats hash differently.
                hash = (hash ^ (uint)clip.frequency) * 1099511628211UL;
                hash = (hash ^ (uint)clip.channels) * 1099511628211UL;
                var ambient = key == "ambient";
                // The ambient clip must last 2 to 60 seconds; every other clip must last 0.015 to
                // 8 seconds.
                var duration = clip.length >= (ambient ? 2 : 0.015f) &&
                               clip.length <= (ambient ? 60 : 8);
                // Audible means a mean square above 1e-10, and the Math.Max guard keeps the
                // division defined; a peak of at most 1 rejects samples that would clip.
                check(read && finite && data.Length > 0 && energy / Math.Max(1, data.Length) > 0.0000000001 &&
                      peak <= 1 && duration,
                    "Audio PCM is finite, audible, unclipped and bounded in duration: " + key);
                // Null for non-shot keys, so only shot hashes are collected.
                signatures?.Add(hash);
                if (!ambient) return;

                // The remaining checks run only for the ambient loop, per channel, so that its end
                // flows into its start.
                var loop = true;
                for (var c = 0; c < clip.channels; c++)
                {
                    var first = data[c];
                    // The last frame's sample for this channel; with 2 channels and c = 1 this is
                    // the final float in the buffer.
                    var last = data[data.Length - clip.channels + c];
                    // A jump of 0.025 or more across the wrap point fails the boundary check.
                    loop &= Mathf.Abs(first - last) < 0.025f;
                    double sum = 0;
                    for (var i = 0; i < clip.samples; i++) sum += data[i * clip.channels + c];
                    // The channel mean must stay within 0.01 of zero, so there is no DC offset.
                    loop &= Math.Abs(sum / clip.samples) < 0.01;
                    // Checks the first 63 frame-to-frame steps and the mirrored last 63 steps; for
                    // i = 1, end is the last frame and is compared with the frame before it. Any
                    // step of 0.08 or more fails.
                    for (var i = 1; i < Math.Min(64, clip.samples); i++)
                    {
                        var sample = i * clip.channels + c;
                        var beginning = Mathf.Abs(data[sample] - data[sample - clip.channels]);
                        var end = (clip.samples - i) * clip.channels + c;
                        var reverse = Mathf.Abs(data[end] - data[end - clip.channels]);
                        loop &= beginning < 0.08f && reverse < 0.08f;
                    }
                }
                check(loop, "Ambient loop has continuous boundaries without sample spikes or DC offset");
            }
            finally
            {
                // Runs even if check throws, so generated clips are not left alive.
                if (clip != null) UnityEngine.Object.Destroy(clip);
            }
        }

        /// <summary>
        /// Unlike Audit, a missing or unreadable clip throws InvalidOperationException and stops
        /// the export.
        /// </summary>
        public static void Export(string directory)
        {
            var path = Path.Combine(directory, "audio-demo");
            Directory.CreateDirectory(path);
            var keys = new[] { "shot0", "shot5", "shot10", "shot16", "impactFire", "monsterRaider", "merge", "ambient" };
            foreach (var key in keys)
            {
                var clip = ProceduralSoundBank.Create(key);
                if (clip == null) throw new InvalidOperationException("Missing demo clip: " + key);
                try
                {
                    var data = new float[clip.samples * clip.channels];
                    if (!clip.GetData(data, 0))
                        throw new InvalidOperationException("Unreadable demo clip: " + key);
                    // BinaryWriter writes little-endian values, which matches the RIFF layout; the
                    // header takes 44 bytes before the sample data.
                    using var stream = new BinaryWriter(File.Create(Path.Combine(path, key + ".wav")));
                    // Two bytes per 16-bit sample: 1000 floats give 2000 data bytes and a RIFF
                    // size field of 2036.
                    var bytes = data.Length * 2;
                    stream.Write(Encoding.ASCII.GetBytes("RIFF"));
                    stream.Write(36 + bytes);
                    stream.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    stream.Write(16);
                    // Format tag 1 means uncompressed PCM.
                    stream.Write((short)1);
                    stream.Write((short)clip.channels);
                    stream.Write(clip.frequency);
                    // Byte rate, then block align: with 2 channels a frame is 4 bytes, so the byte
                    // rate is 4 times the sample rate.
                    stream.Write(clip.frequency * clip.channels * 2);
                    stream.Write((short)(clip.channels * 2));
                    stream.Write((short)16);
                    stream.Write(Encoding.ASCII.GetBytes("data"));
                    stream.Write(bytes);
                    // Each float is clamped to [-1, 1] and scaled by short.MaxValue, so -1 maps to
                    // -32767 and 1 to 32767.
                    foreach (var raw in data)
                        stream.Write((short)Mathf.RoundToInt(Mathf.Clamp(raw, -1, 1) * short.MaxValue));
                }
                finally
                {
                    // Runs even when a file write throws, so the clip is still destroyed.
                    UnityEngine.Object.Destroy(clip);
                }
            }
        }
    }
}
