/*
 * Turns a string key into a short mono AudioClip synthesized entirely in code at 22,050 Hz. Create
 * asks Resolve for a cue, shot index and length, then fills one sample per frame, from Atmosphere
 * for the ambient loop or from Shot or Effect for everything else. Shot and Effect sum weighted
 * layers built by the small oscillator helpers, and read filtered noise bands from a Noise value
 * that Create advances once per sample. Each clip is loudness-limited before being copied into the
 * AudioClip. The noise seed depends only on cue and shot index, so a given key renders the same
 * samples on each call.
 */
using System;
using UnityEngine;

namespace Fortress.Audio
{
    /// <summary>
    /// Renders the complete SFX identity used by the game so build, combat, and ambience can never drift apart.
    /// </summary>
    public static class ProceduralSoundBank
    {
        /// <summary>
        /// Also the clip's frequency; every duration in seconds becomes a frame count through it,
        /// e.g. 0.22 s gives 4851 frames.
        /// </summary>
        public const int SampleRate = 22050;
        private const double Tau = Math.PI * 2.0;

        public static AudioClip Create(string key)
        {
            Cue cue = Resolve(key, out int shot, out float naturalDuration);
            // Shot clips get a normalized name, so "shot03" yields "shot3". Every unrecognized
            // key, including null, resolves to Ui and is named "ui", so the clip name is never
            // null.
            string name = cue == Cue.Shot ? "shot" + shot : cue == Cue.Ui ? "ui" : key;
            // Rounds to the nearest frame and never goes below two; the default 0.085 s becomes
            // 1874 frames.
            int frameCount = Math.Max(2, (int)Math.Round(naturalDuration * SampleRate));
            var samples = new float[frameCount];
            // In C# + binds before ^, so the constant is XORed with cue*977 plus shot*131, and
            // distinct cues or shot indices start the generator from different states. Because the
            // cue's enum value feeds the seed, reordering Cue changes every clip's noise.
            var noise = new Noise(0x7F4A7C15u ^ ((uint)cue * 977u) + (uint)(shot * 131));
            double peak = 0;

            for (int index = 0; index < frameCount; index++)
            {
                double time = index / (double)SampleRate;
                double value;
                if (cue == Cue.Ambient)
                {
                    value = Atmosphere(time);
                }
                else
                {
                    // Advanced before use, so even the first sample reads a filtered value rather
                    // than the zeros set by the constructor.
                    noise.Next();
                    value = cue == Cue.Shot ? Shot(shot, time, noise) : Effect(cue, time, noise);
                    // Smoothstep envelope that rises from 0 over the first 3 ms and falls to 0
                    // over the last 18 ms, so the first and last frames are exactly silent.
                    // Example: 1 ms in, x = 0.333 gives 0.259.
                    value *= Smooth(time / 0.003) * Smooth((frameCount - 1 - index) / (double)SampleRate / 0.018);
                }
                samples[index] = (float)value;
                peak = Math.Max(peak, Math.Abs(value));
            }

            // Only scales down. A clip whose peak exceeds the limit is rescaled so its peak equals
            // the limit, e.g. peak 0.9 with limit 0.72 gives scale 0.8; quieter clips keep their
            // level.
            double limit = cue == Cue.Ambient ? 0.16 : 0.72;
            if (peak > limit)
            {
                float scale = (float)(limit / peak);
                for (int index = 0; index < frameCount; index++)
                {
                    samples[index] *= scale;
                }
            }
            // One channel, not streamed. SetData writes the whole buffer from offset 0, so the
            // buffer length must equal frameCount.
            AudioClip clip = AudioClip.Create(name, frameCount, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Cue values double as seed input in Create, so the order of members affects the rendered
        /// noise; Shot is 0 and Ambient is last.
        /// </summary>
        private enum Cue
        {
            Shot,
            ImpactPhysical,
            ImpactFire,
            ImpactIce,
            ImpactPoison,
            ImpactLightning,
            MonsterRaider,
            MonsterHealer,
            MonsterTank,
            MonsterBooster,
            Death,
            Build,
            Merge,
            Research,
            Ui,
            Wave,
            Victory,
            Defeat,
            Ambient
        }

        /// <summary>
        /// Length in seconds for each shot index. Its 17 entries bound the valid shot range in
        /// Resolve and line up with cases 0 to 16 in Shot.
        /// </summary>
        private static readonly float[] ShotDurations =
        {
            0.22f, 0.33f, 0.32f, 0.26f, 0.24f, 0.10f, 0.50f, 0.58f, 0.22f,
            0.68f, 0.31f, 0.62f, 0.17f, 0.55f, 0.42f, 0.40f, 0.78f
        };

        /// <summary>
        /// Maps a key to a cue and outputs its length in seconds; shot is meaningful only for
        /// Cue.Shot and is 0 otherwise.
        /// </summary>
        private static Cue Resolve(string key, out int shot, out float duration)
        {
            shot = 0;
            // Accepts "shot" followed by an integer in 0..16. int.TryParse also tolerates
            // surrounding white space and a leading sign, so "shot +3" maps to shot 3. Anything
            // else, such as "shot17" or "shotX", falls through to the switch and, matching no
            // case, becomes Ui.
            if (key != null && key.StartsWith("shot", StringComparison.Ordinal) &&
                int.TryParse(key.Substring(4), out shot) && shot >= 0 && shot < ShotDurations.Length)
            {
                duration = ShotDurations[shot];
                return Cue.Shot;
            }
            // Resets the index because a failed range check may have left a parsed out-of-range
            // value in it.
            shot = 0;
            switch (key)
            {
                case "impactPhysical": duration = 0.18f; return Cue.ImpactPhysical;
                case "impactFire": duration = 0.32f; return Cue.ImpactFire;
                case "impactIce": duration = 0.28f; return Cue.ImpactIce;
                case "impactPoison": duration = 0.26f; return Cue.ImpactPoison;
                case "impactLightning": duration = 0.23f; return Cue.ImpactLightning;
                case "monsterRaider": duration = 0.36f; return Cue.MonsterRaider;
                case "monsterHealer": duration = 0.44f; return Cue.MonsterHealer;
                case "monsterTank": duration = 0.55f; return Cue.MonsterTank;
                case "monsterBooster": duration = 0.40f; return Cue.MonsterBooster;
                case "death": duration = 0.42f; return Cue.Death;
                case "build": duration = 0.23f; return Cue.Build;
                case "merge": duration = 0.80f; return Cue.Merge;
                case "research": duration = 0.90f; return Cue.Research;
                case "wave": duration = 1.15f; return Cue.Wave;
                case "victory": duration = 1.50f; return Cue.Victory;
                case "defeat": duration = 1.40f; return Cue.Defeat;
                case "ambient": duration = 16f; return Cue.Ambient;
                // Null and any unknown key land here.
                default: duration = 0.085f; return Cue.Ui;
            }
        }

        /// <summary>
        /// Each case is a weighted sum of layers, mostly a pitch sweep or bell for the tone plus a
        /// noise band for the transient, each with its own decay time in seconds. Weights are not
        /// normalized; Create's limiter caps the peak afterward. The default returns silence and is
        /// not reached from Create, since Resolve only yields indices 0 to 16.
        /// </summary>
        private static double Shot(int id, double t, Noise n)
        {
            switch (id)
            {
                case 0:
                    return .48 * Sweep(t, 210, 75, 22) * Decay(t, .075) + .26 * n.Mid * Decay(t, .035) + .13 * Bell(t, 660, .05);
                case 1:
                    return .50 * n.Low * Decay(t, .105) + .22 * Sweep(t, 150, 48, 13) * Decay(t, .14) + .14 * n.Mid * Decay(t, .018);
                case 2:
                    return .23 * Bell(t, 1174.66, .09) + .17 * Bell(t, 1760, .13) + .22 * Sweep(t, 2100, 680, 16) * Decay(t, .065) + .10 * n.High * Decay(t, .018);
                case 3:
                    return .38 * Sweep(t, 390, 92, 28) * Decay(t, .095) + .22 * n.Low * Decay(t, .080) + .12 * Bubble(t, .080, 490);
                case 4:
                    return .30 * Electric(t, 820, 17) * Decay(t, .067) + .18 * Sweep(t, 2500, 400, 28) * Decay(t, .040) + .17 * n.Mid * Decay(t, .022);
                case 5:
                    return .32 * Sweep(t, 340, 130, 45) * Decay(t, .021) + .34 * n.Mid * Decay(t, .014) + .13 * Bell(t, 1360, .018);
                case 6:
                    return .33 * Sweep(t, 3400, 330, 19) * Decay(t, .095) + .24 * Bell(t, 880, .16) + .12 * Bell(t, 1764, .12) + .18 * n.Mid * Decay(t, .024);
                case 7:
                    return .56 * Sweep(t, 135, 43, 12) * Decay(t, .14) + .31 * n.Low * Decay(t, .11) + .10 * Bell(t, 275, .18);
                case 8:
                    // Low noise is amplitude-modulated at 33 Hz, swinging between 0.4 and 1.0 of
                    // its level.
                    return .62 * n.Low * Decay(t, .09) * (.7 + .3 * Math.Sin(33 * Tau * t)) + .18 * n.Mid * Decay(t, .05) + .15 * Sweep(t, 120, 60, 14) * Decay(t, .07);
                case 9:
                    // The third layer is a falling sweep that starts 45 ms in.
                    return .42 * Sweep(t, 105, 35, 9) * Decay(t, .19) + .48 * n.Low * Decay(t, .19) + .19 * DelayedSweep(t, .045, 260, 65, .10);
                case 10:
                    return .22 * Note(t, 0, 1318.51, .075) + .19 * Note(t, .022, 1760, .075) + .17 * Note(t, .043, 2093, .09) + .14 * n.High * Decay(t, .023);
                case 11:
                    return .31 * Bell(t, 391.99, .20) + .20 * Bell(t, 1046.50, .18) + .27 * Sweep(t, 240, 65, 16) * Decay(t, .13) + .16 * n.Mid * Decay(t, .06);
                case 12:
                    return .27 * n.Mid * Decay(t, .045) + .20 * Bubble(t, .006, 520) + .17 * Bubble(t, .047, 740);
                case 13:
                    return .38 * Sweep(t, 185, 56, 12) * Decay(t, .15) + .20 * Bell(t, 330, .14) + .21 * n.Low * Decay(t, .13) + .19 * Bubble(t, .085, 370);
                case 14:
                    return .25 * Electric(t, 620, 23) * Decay(t, .10) + .19 * Note(t, .045, 1244.5, .05) + .17 * Note(t, .09, 1661.2, .05) + .13 * Bell(t, 155.56, .15);
                case 15:
                    return .19 * Bell(t, 659.25, .14) + .16 * Bell(t, 830.61, .13) + .14 * Bell(t, 987.77, .12) + .13 * Sweep(t, 350, 1550, 18) * Decay(t, .08);
                case 16:
                    return .37 * Sweep(t, 180, 46, 7) * Decay(t, .23) + .19 * Electric(t, 311.13, 11) * Decay(t, .20) + .23 * n.Low * Decay(t, .17) + .11 * Bell(t, 932.33, .24);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Same layering scheme for non-shot cues. Note and Horn layers with later delays play as
        /// staggered notes, and in Merge and Victory several notes share a start time to form a
        /// chord. Shot and Ambient would hit the default and return silence, but Create never
        /// routes them here.
        /// </summary>
        private static double Effect(Cue cue, double t, Noise n)
        {
            switch (cue)
            {
                case Cue.ImpactPhysical:
                    return .38 * n.Mid * Decay(t, .023) + .26 * Sweep(t, 200, 65, 30) * Decay(t, .045);
                case Cue.ImpactFire:
                    return .53 * n.Low * Decay(t, .100) + .24 * Sweep(t, 125, 42, 16) * Decay(t, .090);
                case Cue.ImpactIce:
                    return .23 * Bell(t, 1568, .072) + .17 * Bell(t, 2637, .05) + .20 * n.High * Decay(t, .024);
                case Cue.ImpactPoison:
                    return .28 * Bubble(t, .003, 650) + .20 * Bubble(t, .048, 380) + .19 * n.Low * Decay(t, .055);
                case Cue.ImpactLightning:
                    return .25 * Electric(t, 1200, 31) * Decay(t, .040) + .21 * n.Mid * Decay(t, .027);
                case Cue.MonsterRaider:
                    return .36 * Growl(t, 145, 6.5) * Decay(t, .11) + .13 * n.Low * Decay(t, .09);
                case Cue.MonsterHealer:
                    return .25 * Growl(t, 260, 4) * Decay(t, .15) + .13 * Bell(t, 523.25, .14);
                case Cue.MonsterTank:
                    return .42 * Growl(t, 72, 3.5) * Decay(t, .19) + .16 * n.Low * Decay(t, .11);
                case Cue.MonsterBooster:
                    return .29 * Growl(t, 185, 10) * Decay(t, .13) + .15 * Sweep(t, 320, 540, 9) * Decay(t, .10);
                case Cue.Death:
                    return .25 * n.Mid * Decay(t, .08) + .25 * Sweep(t, 230, 48, 18) * Decay(t, .085) +
                           .11 * Note(t, .063, 730, .05) + .08 * Note(t, .112, 490, .06);
                case Cue.Build:
                    return .26 * Sweep(t, 200, 90, 25) * Decay(t, .045) + .13 * n.Mid * Decay(t, .025) +
                           .20 * Note(t, .055, 587.33, .06);
                case Cue.Merge:
                    return .20 * Note(t, 0, 293.665, .15) + .21 * Note(t, .10, 369.994, .15) +
                           .22 * Note(t, .20, 440, .18) + .24 * Note(t, .30, 587.33, .22) + .10 * Note(t, .30, 1174.66, .18);
                case Cue.Research:
                    return .19 * Note(t, 0, 440, .12) + .21 * Note(t, .12, 587.33, .17) +
                           .21 * Note(t, .24, 739.989, .25) + .14 * Note(t, .24, 1174.66, .22);
                case Cue.Ui:
                    return .21 * Bell(t, 880, .019) + .08 * Bell(t, 1320, .014);
                case Cue.Wave:
                    return .24 * Horn(t, 0, 146.832, .34) + .23 * Horn(t, .28, 220, .40);
                case Cue.Victory:
                    return .21 * Note(t, 0, 293.665, .27) + .22 * Note(t, .18, 369.994, .29) +
                           .23 * Note(t, .36, 440, .31) + .23 * Note(t, .55, 587.33, .36) +
                           .13 * Note(t, .55, 739.989, .32) + .10 * Note(t, .55, 880, .28);
                case Cue.Defeat:
                    return .22 * Horn(t, 0, 220, .30) + .23 * Horn(t, .22, 174.614, .35) + .21 * Horn(t, .47, 146.832, .35);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Ambient drone with no noise or envelope. Every period fits the 16 s clip a whole number
        /// of times: the swells last 16, 8 and 4 s, and 146.8125 Hz gives 2349 cycles. The sample
        /// after the last would therefore equal the first, so the clip loops without a seam. The
        /// sum never exceeds 0.104, below the 0.16 ambient limit, so it is never rescaled.
        /// </summary>
        private static double Atmosphere(double t)
        {
            return (.78 + .16 * Math.Cos(Tau * t / 16.0) + .06 * Math.Cos(Tau * t / 8.0)) *
                   (.039 * Math.Cos(146.8125 * Tau * t) + .027 * Math.Cos(220.0 * Tau * t) +
                    .018 * Math.Cos(293.625 * Tau * t) + .011 * Math.Cos(369.9375 * Tau * t)) +
                   .009 * (.5 + .5 * Math.Cos(Tau * t / 4.0)) * Math.Cos(587.25 * Tau * t);
        }

        /// <summary>
        /// Exponential fade: 1 at t = 0 and about 0.37 after one time constant.
        /// </summary>
        private static double Decay(double t, double time) { return Math.Exp(-t / time); }
        /// <summary>
        /// Clamped smoothstep 3x^2 - 2x^3: 0 at or below 0, 1 at or above 1, 0.5 at the midpoint,
        /// with zero slope at both ends.
        /// </summary>
        private static double Smooth(double x) { x = Math.Max(0, Math.Min(1, x)); return x * x * (3 - 2 * x); }

        /// <summary>
        /// Sine plus an 18% partial at 2.003 times the pitch; the slight offset from an exact
        /// octave adds a slow beat, e.g. 3 Hz for 1000 Hz.
        /// </summary>
        private static double Bell(double t, double frequency, double decay)
        {
            return (Math.Sin(Tau * frequency * t) + .18 * Math.Sin(Tau * frequency * 2.003 * t)) * Decay(t, decay);
        }

        /// <summary>
        /// Phase is the integral of a frequency that starts at from and decays exponentially toward
        /// to at the given rate, so the pitch glides without phase jumps; rate must be nonzero.
        /// Example: from 210, to 75, rate 22 gives 210 Hz at t = 0 and about 125 Hz at 45 ms.
        /// </summary>
        private static double Sweep(double t, double from, double to, double rate)
        {
            return Math.Sin(Tau * (to * t + (from - to) * (1 - Math.Exp(-rate * t)) / rate));
        }

        /// <summary>
        /// Phase-modulates the pitch with a wobble-rate sine of index 1.5, then adds a 22% octave.
        /// </summary>
        private static double Electric(double t, double frequency, double wobble)
        {
            return Math.Sin(Tau * frequency * t + 1.5 * Math.Sin(Tau * wobble * t)) + .22 * Math.Sin(Tau * frequency * 2.0 * t);
        }

        /// <summary>
        /// Like Electric but with a deeper index of 1.9 and a 20% octave, multiplied by a 9 Hz
        /// tremolo that swings between 0.44 and 1.0.
        /// </summary>
        private static double Growl(double t, double frequency, double wobble)
        {
            return (.72 * Math.Sin(Tau * frequency * t + 1.9 * Math.Sin(Tau * wobble * t)) + .20 * Math.Sin(Tau * frequency * 2.0 * t)) *
                   (.72 + .28 * Math.Sin(9 * Tau * t));
        }

        /// <summary>
        /// Bell started at delay seconds with a 7 ms smoothstep attack. Before the delay it returns
        /// 0, and the decay is timed from the note's own start.
        /// </summary>
        private static double Note(double t, double delay, double frequency, double decay)
        {
            t -= delay; if (t < 0) return 0; return Smooth(t / .007) * Bell(t, frequency, decay);
        }

        /// <summary>
        /// Delayed tone with a 25 ms attack and harmonics 1, 2 and 3 weighted 1, 0.22 and 0.08.
        /// </summary>
        private static double Horn(double t, double delay, double frequency, double decay)
        {
            t -= delay; if (t < 0) return 0;
            return Smooth(t / .025) * Decay(t, decay) *
                   (Math.Sin(Tau * frequency * t) + .22 * Math.Sin(Tau * frequency * 2 * t) + .08 * Math.Sin(Tau * frequency * 3 * t));
        }

        /// <summary>
        /// Delayed Sweep with a fixed glide rate of 24 and a 3 ms attack.
        /// </summary>
        private static double DelayedSweep(double t, double delay, double from, double to, double decay)
        {
            t -= delay; if (t < 0) return 0;
            return Smooth(t / .003) * Sweep(t, from, to, 24) * Decay(t, decay);
        }
        /// <summary>
        /// Short drop to a quarter of the starting pitch with a 40 ms decay, e.g. 490 Hz falls
        /// toward 122.5 Hz.
        /// </summary>
        private static double Bubble(double t, double delay, double frequency)
        {
            return DelayedSweep(t, delay, frequency, frequency * .25, .040);
        }

        /// <summary>
        /// Filtered noise source. Create owns one instance and calls Next once per sample; Shot and
        /// Effect only read Low, Mid and High from the copy they receive.
        /// </summary>
        private struct Noise
        {
            private uint state;
            private double low, mid;
            public double Low, Mid, High;
            /// <summary>
            /// An xorshift state of zero would stay zero forever, so a zero seed is replaced by 1.
            /// </summary>
            public Noise(uint seed) { state = seed == 0 ? 1u : seed; low = mid = Low = Mid = High = 0; }
            public void Next()
            {
                // 32-bit xorshift step with shifts 13, 17 and 5; uint arithmetic discards the
                // overflowed bits.
                state ^= state << 13; state ^= state >> 17; state ^= state << 5;
                // Maps the state onto the range -1 to 1 as white noise.
                double white = state / (double)uint.MaxValue * 2.0 - 1.0;
                // Two one-pole low-pass filters, low following slowly and mid faster. Low is the
                // slow filter scaled up, Mid is the band between the two filters, and High is the
                // part of white that mid does not follow.
                low += .075 * (white - low); mid += .38 * (white - mid);
                Low = low * 2.5; Mid = (mid - low) * 1.7; High = (white - mid) * .72;
            }
        }
    }
}
