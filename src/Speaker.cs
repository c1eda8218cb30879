/*
 * Speaks notices with one of two engines: Windows Runtime voices rendered to WAV by WindowsSpeech
 * and played by SoundPlayer, or installed Chinese SAPI voices on the System.Speech synthesizer.
 * Voices are exposed by stable ids from VoiceKey. Speak uses the Windows engine when the preferred
 * id names a Windows voice, and SAPI otherwise. Speak, Stop and Dispose each cancel the pending
 * render and current playback under one lock, so only the latest request is heard. A failed
 * Windows render falls back to SAPI with the default voice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Media;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
 
namespace ScreenNotice {
    /// <summary>Local text-to-speech. Uses the built-in Microsoft Chinese voice.</summary>
    public sealed class Speaker : IDisposable {
        /// <summary>
        /// Known voice families by id, each matched by its English or Chinese name fragment.
        /// </summary>
        static readonly Dictionary<string, string[]> VoiceTokens = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
            ["xiaoxiao"] = new[] { "Xiaoxiao", "晓晓" }, ["yunxi"] = new[] { "Yunxi", "云希" },
            ["yunyang"] = new[] { "Yunyang", "云扬" }, ["huihui"] = new[] { "Huihui", "慧慧" },
            ["kangkang"] = new[] { "Kangkang", "康康" }, ["yaoyao"] = new[] { "Yaoyao", "瑶瑶" },
        };
        readonly object _sync = new object();
        readonly SpeechSynthesizer _synth = new SpeechSynthesizer();
        readonly List<VoiceInfo> _zhVoices = new List<VoiceInfo>();
        string _defaultVoice;
        string _currentVoice;
        readonly Dictionary<string, string> _windowsVoices = new Dictionary<string, string>();
        /// <summary>
        /// Cancels the Windows render started by the latest Speak; a finishing task clears it only
        /// while it is still current.
        /// </summary>
        CancellationTokenSource _render;
        SoundPlayer _playing;
        /// <summary>
        /// Ranks Chinese voices for the default pick: Xiaoxiao 6, any "Natural" voice 5, Yunxi 4,
        /// Yunyang 3, Yaoyao 2, other zh-CN 1, the rest 0.
        /// </summary>
        static int VoiceScore(VoiceInfo v) {
            string n = v.Name ?? "";
            if (n.IndexOf("Xiaoxiao", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("晓晓", StringComparison.Ordinal) >= 0) return 6;
            if (n.IndexOf("Natural", StringComparison.OrdinalIgnoreCase) >= 0) return 5;
            if (n.IndexOf("Yunxi", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("云希", StringComparison.Ordinal) >= 0) return 4;
            if (n.IndexOf("Yunyang", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("云扬", StringComparison.Ordinal) >= 0) return 3;
            if (n.IndexOf("Yaoyao", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("瑶瑶", StringComparison.Ordinal) >= 0) return 2;
            if (v.Culture.Name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)) return 1;
            return 0;
        }
        /// <summary>
        /// Returns the first family whose token the name contains, ignoring case, else "native:"
        /// plus the full name; "Microsoft Huihui Desktop" becomes "huihui".
        /// </summary>
        static string VoiceKey(string name) {
            foreach (var v in VoiceTokens)
                if (v.Value.Any(t => name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)) return v.Key;
            return "native:" + name;
        }

        /// <summary>
        /// Windows voices come first, marked previewable, then SAPI voices. Ids longer than 87
        /// characters are dropped, a duplicate id keeps its first entry, and at most 24 entries are
        /// sent.
        /// </summary>
        public string VoiceHeader() {
            // Header values must stay ASCII, so the JSON is Base64-encoded.
            var list = new[] { _windowsVoices.Select(v => new { id = VoiceKey(v.Key), gender = v.Value, preview = true }),
                               _zhVoices.Select(v => new { id = VoiceKey(v.Name), gender = v.Gender.ToString(), preview = false }) }
                .SelectMany(x => x).Where(v => v.id.Length <= 87).GroupBy(v => v.id).Select(g => g.First()).Take(24).ToArray();
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(list);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }
        string WindowsVoice(string id) {
            return _windowsVoices.Keys.FirstOrDefault(n => VoiceKey(n) == id);
        }
        internal Task<byte[]> Preview(string id, double rate, CancellationToken token) {
            return WindowsSpeech.Render(WindowsVoice(id) ?? throw new InvalidOperationException(), "你好，这是屏幕通知。请听一下当前的音色和语速。", rate, 100, token);
        }
        /// <summary>
        /// Returns null when no Chinese SAPI voice exists. Otherwise it returns the voice whose id
        /// equals the trimmed preference, or the top-ranked voice, as with "auto".
        /// </summary>
        string ResolveVoice(string preferredVoice) {
            if (_zhVoices.Count == 0) return null;
            string key = (preferredVoice ?? "auto").Trim();
            return _zhVoices.FirstOrDefault(v => VoiceKey(v.Name) == key)?.Name ?? _defaultVoice;
        }
        void CancelRender() {
            _render?.Cancel(); _render = null;
            _playing?.Stop(); _playing = null;
        }
        /// <summary>
        /// Runs on a worker task. Length is estimated as file size divided by the byte rate at WAV
        /// header offset 28, e.g. 88,200 bytes at 44,100 bytes per second gives two seconds, and
        /// each repeat waits that long. Cancellation is checked under the lock right before each
        /// Play.
        /// </summary>
        async Task PlayWindowsVoice(string name, string text, double rate, int volume, int repeat, CancellationTokenSource source) {
            try {
                var token = source.Token;
                byte[] wav = await WindowsSpeech.Render(name, text, rate, volume, token).ConfigureAwait(false);
                using (var stream = new MemoryStream(wav))
                using (var player = new SoundPlayer(stream)) {
                    player.Load();
                    var duration = TimeSpan.FromSeconds((double)wav.Length / BitConverter.ToUInt32(wav, 28));
                    for (int i = 0; i < Math.Max(1, repeat); i++) {
                        lock (_sync) { token.ThrowIfCancellationRequested(); _playing = player; player.Play(); }
                        await Task.Delay(duration, token).ConfigureAwait(false);
                    }
                    lock (_sync) if (_playing == player) _playing = null;
                }
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                Log.Error(ex);
                // If this render is still current, speaking again with "auto" reaches SAPI,
                // because no VoiceKey result equals "auto".
                lock (_sync) if (_render == source) { _playing = null; _render = null; Speak(text, repeat, rate, "auto"); }
            } finally {
                lock (_sync) if (_render == source) { _render = null; _playing = null; }
                source.Dispose();
            }
        }
        /// <summary>
        /// If Windows voices can't be listed, only SAPI is used; if no Chinese voice is found, the
        /// system default voice stays.
        /// </summary>
        public Speaker() {
            try {
                foreach (var v in WindowsSpeech.Installed()) _windowsVoices[v.Key] = v.Value;
            } catch (Exception) { Log.Info("Windows 语音接口不可用，使用 SAPI"); }
            try {
                _synth.SetOutputToDefaultAudioDevice();
                _zhVoices.AddRange(_synth.GetInstalledVoices().Where(v => v.Enabled && v.VoiceInfo.Culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                    .Select(v => v.VoiceInfo).OrderByDescending(VoiceScore));
                var pick = _zhVoices.FirstOrDefault();
                if (pick != null) { _defaultVoice = pick.Name; _currentVoice = pick.Name; _synth.SelectVoice(pick.Name); }
                else Log.Info("未找到中文语音包，将使用系统默认语音");
                _synth.Rate = -1;   // slightly slower than normal
                _synth.Volume = 100;
            } catch (Exception e) { Log.Error(e); }
        }

        public void Speak(string text, int repeat, double rate = 0.95, string preferredVoice = "auto") {
            try {
                lock (_sync) {
                    // Both engines are silenced first, so notices never overlap.
                    _synth.SpeakAsyncCancelAll();
                    CancelRender();
                    string windowsName = WindowsVoice(preferredVoice);
                    if (windowsName != null) {
                        var source = _render = new CancellationTokenSource();
                        // Volume is read under the lock, so the render uses the level current at
                        // this call.
                        int volume = _synth.Volume;
                        Task.Run(() => PlayWindowsVoice(windowsName, text, rate, volume, repeat, source));
                        return;
                    }
                    string voice = ResolveVoice(preferredVoice);
                    // SpeechSynthesizer.SelectVoice is relatively expensive; repeated notification
                    // batches often reuse the same voice, so avoid issuing the same selection again.
                    if (!string.IsNullOrEmpty(voice) && !string.Equals(voice, _currentVoice, StringComparison.Ordinal)) {
                        try { _synth.SelectVoice(voice); _currentVoice = voice; } catch { }
                    }
                    _synth.Rate = ToSapiRate(rate);
                    // Each SpeakAsync queues one more reading; a repeat below 1 still speaks once.
                    for (int i = 0; i < Math.Max(1, repeat); i++) _synth.SpeakAsync(text);
                }
            } catch (Exception e) { Log.Error(e); }
        }
        // Ratio multiplier (1.5 = 50% faster) into SAPI's own scale, limited to -5..6.
        static int ToSapiRate(double rate) {
            double ratio = double.IsNaN(rate) || double.IsInfinity(rate) || rate <= 0 ? 0.95 : Math.Max(0.5, Math.Min(2.0, rate));
            int sapi = (int)Math.Round((ratio - 1) * 10, MidpointRounding.AwayFromZero);
            return Math.Max(-5, Math.Min(6, sapi));
        }
        /// <summary>
        /// Sets the SAPI volume, which later Windows renders also read when Speak is called.
        /// </summary>
        public int Volume { set { lock (_sync) _synth.Volume = value; } }

        public void Stop() { 
            try { lock (_sync) { CancelRender(); _synth.SpeakAsyncCancelAll(); } } catch { 
            }
        }
        public void Dispose() { lock (_sync) { CancelRender(); _synth.Dispose(); } }
    }
}
