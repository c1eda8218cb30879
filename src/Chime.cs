/*
 * Plays two sounds through SoundPlayer. The first is a synthesized two-note chime, cached and
 * rebuilt only when the requested volume changes. The second is an embedded timer-end WAV, scaled
 * on every call. If the timer sound fails, the chime plays at the same volume, and a volume of
 * zero or below plays nothing.
 */
using System;
using System.IO;
using System.Media;
using System.Text;
 
namespace ScreenNotice {
    /// <summary>
    /// In-box notification chime: a synthesized two-note signal.
    /// </summary>
    internal static class Chime {
        static SoundPlayer Player;
        // Volume (%) the current Player was last synthesized/loaded at.
        static int playerVolume;
        static SoundPlayer timerPlayer;
 
        static SoundPlayer CreatePlayer(int volume) {
            try {
                var player = new SoundPlayer(new MemoryStream(BuildDingDong(volume), false));
                player.Load();
                return player;
            } catch (Exception ex) {
                Log.Info("初始化提示音失败：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// `volume` (0–100) scales the chime's amplitude; the cached Player is
        /// rebuilt whenever the requested level changes.
        /// </summary>
        public static void Play(int volume = 100) {
            if (volume <= 0) return;
            try {
                if (Player == null || playerVolume != volume) {
                    if (Player != null) Player.Dispose();
                    // Levels above 100 are capped when the chime is synthesized.
                    playerVolume = Math.Min(100, volume);
                    Player = CreatePlayer(playerVolume);
                }
                if (Player != null) Player.Play();
            } catch (Exception ex) {
                Log.Info("提示音播放失败：" + ex.Message);
            }
        }
 
        /// <summary>
        /// Plays the embedded timer-end WAV, scaling its samples by `volume`.
        /// Falls back to the chime if it cannot be played.
        /// </summary>
        public static void PlayTimerEnd(int volume) {
            if (volume <= 0) return;
            try {
                // A missing resource gives a null stream, so the copy throws and the chime plays
                // instead.
                using (var input = typeof(Chime).Assembly.GetManifestResourceStream("TimerEnd.wav")) {
                    using (var output = new MemoryStream()) {
                        input.CopyTo(output); var data = output.ToArray();
                        // Treats everything after a 44-byte canonical header as 16-bit
                        // little-endian samples; at volume 50, a sample of -20000 becomes -10000,
                        // written back low byte first.
                        if (volume < 100)
                            for (int p = 44; p + 1 < data.Length; p += 2) {
                                int sample = BitConverter.ToInt16(data, p) * volume / 100;
                                data[p] = (byte)sample; data[p + 1] = (byte)(sample >> 8);
                            }
                        if (timerPlayer != null) timerPlayer.Dispose();
                        timerPlayer = new SoundPlayer(new MemoryStream(data, false));
                        timerPlayer.Load(); timerPlayer.Play();
                    }
                }
            } catch (Exception ex) { Log.Info("倒计时铃声播放失败：" + ex.GetType().Name); Play(volume); }
        }
        /// <summary>
        /// Builds a 0.65-second mono 16-bit PCM WAV at 22,050 Hz, which is 14,332 samples, in
        /// memory. A 659.25 Hz tone with a faint octave lasts 0.34 seconds. A 523.25 Hz tone with
        /// its octave starts at 0.18 seconds, so the notes overlap. Each tone ramps in over 8 ms
        /// and then decays exponentially.
        /// </summary>
        static byte[] BuildDingDong(int volume) {
            const int RATE = 22050;
            const double FADE = 0.008;
            const double TONE = 0.34;
            int count = (int)(RATE * 0.65);
            var samples = new short[count];
            for (int i = 0; i < count; i++) {
                double t = i / (double)RATE, value = 0;
                if (t < TONE) {
                    double decay = Math.Min(1, t / FADE) * Math.Exp(-t * 9);
                    value += decay * (Math.Sin(2 * Math.PI * 659.25 * t) + 0.18 * Math.Sin(2 * Math.PI * 1318.5 * t));
                }
                double t2 = t - 0.18;
                if (t2 >= 0) {
                    double decay = Math.Min(1, t2 / FADE) * Math.Exp(-t2 * 6.5);
                    value += decay * (Math.Sin(2 * Math.PI * 523.25 * t2) + 0.16 * Math.Sin(2 * Math.PI * 1046.5 * t2));
                }
                // Peak amplitude is 11,500 times volume/100, and the summed value is clamped to
                // ±32767 before conversion.
                samples[i] = (short)Math.Max(-32767, Math.Min(32767, value * 11500 * volume / 100.0));
            }
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.ASCII, false)) {
                int dataSize = count * 2;
                // The RIFF size is the 36 header bytes after it plus the data. Format 1 is PCM,
                // with one channel, a byte rate of 44,100 and a block align of 2.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataSize);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
                w.Write((short)1); w.Write((short)1); w.Write(RATE); w.Write(RATE*2); w.Write((short)2);
                w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataSize);
                foreach (var s in samples) w.Write(s);
                return ms.ToArray();
            }
        }
    }
}
