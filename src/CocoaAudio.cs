/*
 * Plays short barks as panned stereo sound through the Windows waveOut API instead of the game's
 * audio engine. Init decodes embedded WAV resources into mono 16-bit clips. Bark takes volume from
 * the game's console settings, the config and the distance to the rendering camera, picks a clip
 * and queues playback on a thread-pool thread. There PlayStereo resamples for pitch, applies
 * per-channel gain and polls the device until the buffer finishes. The activeVoices counter limits
 * concurrent clips, and MuteAll bumps generation so running loops stop early. If the custom sound
 * is disabled or no clips loaded, the game's own sound plays instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>
    /// A panned Cocoa bark. The tracks are embedded as WAV resources, decoded at
    /// load time, pitch-shifted per request, and played through waveOut.
    /// </summary>
    internal static class CocoaAudio
    {
        /// <summary>
        /// One decoded track: samples averaged across the file's channels, plus the file's sample
        /// rate.
        /// </summary>
        private struct Clip
        {
            public short[] samples;
            public int rate;
        }

        /// <summary>
        /// Starts empty, so a Bark before Init takes the fallback path instead of indexing a null
        /// array.
        /// </summary>
        private static Clip[] barks = Array.Empty<Clip>();
        private static readonly System.Random rng = new System.Random();

        /// <summary>Clips playing right now; capped at <see cref="MaxVoices"/>.</summary>
        private static int activeVoices;
        /// <summary>
        /// Bark reads the counter and returns early at this value; each queued playback increments
        /// it, and its finally block decrements it.
        /// </summary>
        private const int MaxVoices = 8;

        public static void Init()
        {
            var list = new System.Collections.Generic.List<Clip>();
            foreach (string name in new[] { "Bark1.wav", "Bark2.wav", "Bark3.wav" })
            {
                Clip c = LoadWav(name);
                // A resource that is missing or fails to decode comes back with null samples and
                // is skipped, so barks can hold fewer than three clips.
                if (c.samples != null) list.Add(c);
            }
            barks = list.ToArray();
            Log.Info($"Cocoa bark clips loaded: {barks.Length}");
        }

        /// <summary>Who barks: Cocoa herself or one of her pups.</summary>
        public enum Voice { Cocoa, Pup }

        /// <summary>Plays a bark panned towards a world position (camera-relative).</summary>
        public static void Bark(Vector3 at, float loudness = 1f, int clip = -1, float pitch = 1f,
            bool fullRange = false, bool distort = false, Voice voice = Voice.Cocoa)
        {
            // muted is checked before the config test, so muting also suppresses the fallback
            // sound.
            if (muted) return;
            try
            {
                if (!ModConfig.CustomBarkSound.Value || barks.Length == 0)
                {
                    FallbackBark(at);
                    return;
                }
                if (PauseManager.isPaused) return;   // no new barks while paused
                // CompareExchange with equal comparand and value is used here as an atomic read of
                // the counter.
                if (System.Threading.Interlocked.CompareExchange(ref activeVoices, 0, 0) >= MaxVoices)
                    return;                          // too many clips already playing

                // E.g. master 1, sfx 0.8, BarkVolume 50 and loudness 1 give 0.4 before distance
                // attenuation.
                float vol = GameVolume() * (ModConfig.BarkVolume.Value / 100f) * loudness;
                float pan = 0f;
                Transform cam = ListenerCamera();
                if (cam)
                {
                    Vector3 to = at - cam.position;
                    float dist = to.magnitude;
                    if (!fullRange)
                        vol *= Mathf.Lerp(1f, 0.3f, Mathf.InverseLerp(40f, 320f, dist));
                    if (dist > 0.5f)
                        pan = Mathf.Clamp(Vector3.Dot(to / dist, cam.right), -1f, 1f) * 0.6f;
                }
                if (vol <= 0.001f) return;

                // An out-of-range index, including the default -1, picks a random clip.
                Clip src = barks[clip >= 0 && clip < barks.Length ? clip : rng.Next(barks.Length)];
                // Adds up to ±4% random pitch variation so repeated barks differ.
                pitch *= 1f + ((float)rng.NextDouble() - 0.5f) * 0.08f;
                // Equal-power pan.
                float gl = Mathf.Cos((pan + 1f) * Mathf.PI * 0.25f) * 1.4142f;
                float gr = Mathf.Sin((pan + 1f) * Mathf.PI * 0.25f) * 1.4142f;
                // The √2 factor gives both channels gain 1 at centre, and the cap stops the near
                // side from boosting; pan 0.6 gives left about 0.44 and right 1.
                gl = Mathf.Min(gl, 1f) * vol;
                gr = Mathf.Min(gr, 1f) * vol;

                // Incremented on the calling thread before queuing, so the cap also counts work
                // that has not started yet.
                System.Threading.Interlocked.Increment(ref activeVoices);
                // Captured now, so a MuteAll after this point ends this clip's polling loop.
                int gen = generation;
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { PlayStereo(src, pitch, gl, gr, distort, gen); }
                    catch (Exception ex) { Log.Warning("Cocoa bark playback failed: " + ex.Message); }
                    finally { System.Threading.Interlocked.Decrement(ref activeVoices); }
                });
            }
            catch (Exception ex)
            {
                Log.Warning("Cocoa bark failed: " + ex.Message);
            }
        }

        /// <summary>The game's own beetle-queen sound, played on the active boss.</summary>
        private static void FallbackBark(Vector3 at)
        {
            GameObject o = CocoaPhaseController.Active
                ? CocoaPhaseController.Active.gameObject : null;
            // Nothing plays when no phase controller is active.
            if (o) RoR2.Util.PlaySound("Play_beetle_queen_attack2_shoot", o);
        }

        /// <summary>The listener: the active camera the game is actually rendering.</summary>
        private static Transform ListenerCamera()
        {
            var rigs = CameraRigController.readOnlyInstancesList;
            if (rigs != null)
            {
                foreach (var r in rigs)
                {
                    // The first rig whose scene camera is active and enabled wins. Otherwise
                    // Camera.main is used, and with no camera at all the bark is neither panned
                    // nor attenuated.
                    if (r && r.sceneCam && r.sceneCam.isActiveAndEnabled)
                        return r.sceneCam.transform;
                }
            }
            return Camera.main ? Camera.main.transform : null;
        }

        /// <summary>master × sfx, via the console.</summary>
        private static float GameVolume()
        {
            float Read(string name)
            {
                try
                {
                    var v = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                    // Values above 1 are read as percentages, so 80 and 0.8 both give 0.8; a
                    // missing or unparsable variable counts as full volume.
                    if (v != null && float.TryParse(v.GetString(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float f))
                        return Mathf.Clamp01(f > 1.0001f ? f / 100f : f);
                }
                catch { }
                return 1f;
            }
            return Read("volume_master") * Read("volume_sfx");
        }

        private static Clip LoadWav(string resourceName)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string res = Array.Find(asm.GetManifestResourceNames(),
                    n => n.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
                if (res == null)
                {
                    Log.Warning("Embedded sound " + resourceName + " not found.");
                    return default;
                }
                using (Stream s = asm.GetManifestResourceStream(res))
                using (var br = new BinaryReader(s))
                {
                    // Only RIFF/WAVE streams are accepted; the RIFF size field is read and
                    // ignored, and the chunks are then walked to the end of the stream.
                    if (new string(br.ReadChars(4)) != "RIFF") return default;
                    br.ReadInt32();
                    if (new string(br.ReadChars(4)) != "WAVE") return default;

                    int channels = 1, rate = 44100, bits = 16;
                    short[] mono = null;
                    while (s.Position + 8 <= s.Length)
                    {
                        string chunk = new string(br.ReadChars(4));
                        int size = br.ReadInt32();
                        // Chunk bodies are padded to an even length, so an odd size skips one
                        // extra byte; e.g. size 17 puts the next chunk header 18 bytes on.
                        long next = s.Position + size + (size & 1);
                        if (chunk == "fmt ")
                        {
                            // Of the format fields, only channel count, sample rate and bit depth
                            // are kept; format tag, byte rate and block align are read past.
                            br.ReadInt16();
                            channels = br.ReadInt16();
                            rate = br.ReadInt32();
                            br.ReadInt32();
                            br.ReadInt16();
                            bits = br.ReadInt16();
                        }
                        else if (chunk == "data" && bits == 16)
                        {
                            // Frames with several channels are averaged into one sample; e.g.
                            // 40000 data bytes of stereo give 10000 frames.
                            int frames = size / 2 / channels;
                            mono = new short[frames];
                            for (int i = 0; i < frames; i++)
                            {
                                int sum = 0;
                                for (int c = 0; c < channels; c++) sum += br.ReadInt16();
                                mono[i] = (short)(sum / channels);
                            }
                        }
                        // Seeking to the precomputed position keeps the walk aligned whether or
                        // not the chunk body was read.
                        s.Position = next;
                    }
                    // samples stays null when no data chunk was decoded, and Init then drops the
                    // clip.
                    return new Clip { samples = mono, rate = rate };
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Could not load " + resourceName + ": " + ex.Message);
                return default;
            }
        }

        // --- Native stereo playback via waveOut -------------------------------

        // Bumped by MuteAll so in-flight clips notice and fall silent.
        private static int generation;

        /// <summary>
        /// Device ID that lets Windows pick the default output device.
        /// </summary>
        private const uint WAVE_MAPPER = 0xFFFFFFFF;
        /// <summary>
        /// Bit the driver sets in dwFlags once the buffer has finished playing.
        /// </summary>
        private const uint WHDR_DONE = 0x00000001;

        /// <summary>
        /// Field order and types mirror the Win32 format descriptor, and sequential layout keeps
        /// that order when the struct is passed by reference to waveOutOpen.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// Marshalled into unmanaged memory because the driver writes dwFlags there after
        /// waveOutWrite returns, and the polling loop reads it back from that memory.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// Only the calls needed to play a single buffer without a callback are imported.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr hwo, uint uDeviceID, ref WAVEFORMATEX fmt,
            IntPtr callback, IntPtr instance, uint flags);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, uint size);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr hwo, IntPtr hdr, uint size);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, uint size);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr hwo);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr hwo);

        /// <summary>
        /// volatile so a write from any thread is seen by the next Bark call.
        /// </summary>
        private static volatile bool muted;

        /// <summary>Silences every in-flight clip and blocks new ones.</summary>
        public static void MuteAll()
        {
            // The flag blocks new barks, and the generation bump ends loops already running;
            // Unmute clears only the flag, so clips already cut off stay stopped.
            muted = true;
            System.Threading.Interlocked.Increment(ref generation);
        }

        /// <summary>Re-enables Cocoa's voice.</summary>
        public static void Unmute() => muted = false;

        private static void PlayStereo(Clip clip, float pitch, float gainL, float gainR, bool distort = false,
            int gen = 0)
        {
            short[] src = clip.samples;
            // Output length shrinks as pitch rises, with pitch floored at 0.25 here; a 1000-sample
            // clip gives 500 frames at pitch 2 and 4000 at pitch 0.1.
            int frames = Mathf.Max(1, (int)(src.Length / Mathf.Max(0.25f, pitch)));
            var buf = new short[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                float sp = i * pitch;
                int i0 = (int)sp;
                float frac = sp - i0;
                // Linear interpolation between neighbouring samples; position 10.25 takes 75% of
                // sample 10 and 25% of sample 11, and positions past the end give silence.
                float s = i0 + 1 < src.Length ? src[i0] * (1f - frac) + src[i0 + 1] * frac
                    : (i0 < src.Length ? src[i0] : 0f);
                if (distort)
                {
                    // Crunch: sample-and-hold, tanh drive and coarse quantization.
                    int h = (int)((i - (i % 6)) * pitch);
                    // Holds one source value for six output frames, drives it through tanh into
                    // saturation, then rounds to 24 steps per unit, scaled to at most about 26000.
                    float hs = h < src.Length ? src[h] : 0f;
                    float dv = (float)Math.Tanh((hs / 32768f) * 3.2f
                        * (1f + 0.35f * Mathf.Sin(i * 0.0009f)));
                    s = Mathf.Round(dv / 0.996f * 24f) / 24f * 26000f;
                }
                // Clamping before the cast keeps loud gains from wrapping around the 16-bit range.
                int l = (int)Mathf.Clamp(s * gainL, -32768f, 32767f);
                int r = (int)Mathf.Clamp(s * gainR, -32768f, 32767f);
                // Interleaved left then right, matching the two-channel format declared below.
                buf[2 * i] = (short)l;
                buf[2 * i + 1] = (short)r;
            }

            // 16-bit PCM stereo uses four bytes per frame, so the byte rate is the sample rate
            // times 4.
            var fmt = new WAVEFORMATEX
            {
                wFormatTag = 1,
                nChannels = 2,
                nSamplesPerSec = (uint)clip.rate,
                wBitsPerSample = 16,
                nBlockAlign = 4,
                nAvgBytesPerSec = (uint)(clip.rate * 4),
                cbSize = 0
            };
            // If the device rejects the format, playback just stops; nothing has been allocated
            // yet, so returning here frees nothing.
            if (waveOutOpen(out IntPtr hwo, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0)
                return;

            // Two bytes per short; buf already counts both channels.
            int size = buf.Length * 2;
            IntPtr pData = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            int hdrSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WAVEHDR));
            IntPtr pHdr = System.Runtime.InteropServices.Marshal.AllocHGlobal(hdrSize);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, pData, buf.Length);
                var hdr = new WAVEHDR { lpData = pData, dwBufferLength = (uint)size };
                System.Runtime.InteropServices.Marshal.StructureToPtr(hdr, pHdr, false);
                if (waveOutPrepareHeader(hwo, pHdr, (uint)hdrSize) != 0) return;
                if (waveOutWrite(hwo, pHdr, (uint)hdrSize) == 0)
                {
                    int flagsOfs = (int)System.Runtime.InteropServices.Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags");
                    // The timeout is the clip length plus 1.5 s; e.g. 22050 frames at 44100 Hz
                    // give 500 + 1500 = 2000 ms.
                    int maxMs = (int)(frames * 1000L / clip.rate) + 1500;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Polls the done flag every 15 ms and stops early on timeout or when MuteAll
                    // has changed the generation.
                    while ((System.Runtime.InteropServices.Marshal.ReadInt32(pHdr, flagsOfs) & WHDR_DONE) == 0
                           && sw.ElapsedMilliseconds < maxMs
                           && gen == System.Threading.Volatile.Read(ref generation))
                        System.Threading.Thread.Sleep(15);
                }
                // Reset stops any sound still playing and returns the buffer, which unpreparing
                // needs before the memory can be freed.
                waveOutReset(hwo);
                waveOutUnprepareHeader(hwo, pHdr, (uint)hdrSize);
            }
            finally
            {
                // Close and both frees run even when preparing the header failed.
                waveOutClose(hwo);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pHdr);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pData);
            }
        }
    }
}
