/*
 * Plays a custom sound file a requested number of times through one WPF MediaPlayer, calling the
 * caller's fallback once if the file cannot be opened or played.
 */
using System;
using System.Windows.Media;
 
namespace ScreenNotice {
    /// <summary>Plays custom sound files. Falls back to local speech on failure.</summary>
    public sealed class AudioPlayer {
        readonly MediaPlayer _player = new MediaPlayer();
        int _remaining;
        Action _onFallback;
        public AudioPlayer() {
            _player.Volume = 1.0;
            _player.MediaEnded += delegate {
                // Each end rewinds and replays until the repeat count runs out.
                if (--_remaining > 0) { _player.Position = TimeSpan.Zero; _player.Play(); }
                else _player.Close();
            };
            _player.MediaFailed += delegate(object s, ExceptionEventArgs e) {
                Log.Info("音频播放失败，回退本地语音：" + (e.ErrorException == null ? null : e.ErrorException.Message));
                _player.Close();
                // The callback is cleared before it runs, so a second failure cannot call it
                // again.
                Action fallback = _onFallback; _onFallback = null;
                if (fallback != null) fallback();
            };
        }
        public int Volume { set { _player.Volume = value / 100.0; } }
        public void Play(string filePath, int repeat, Action onFallback) {
            Stop();
            try {
                _remaining = Math.Max(1, repeat);
                _onFallback = onFallback;
                _player.Open(new Uri(filePath, UriKind.Absolute));
                _player.Play();
            } catch (Exception ex) { Log.Info("打开音频文件失败，回退本地语音：" + ex.Message); _onFallback = null; if (onFallback != null) onFallback(); }   // 本地文件一打开就吞掉异常，必须让调用方知情，否则静默没声音
        }
        /// <summary>
        /// Zeroing the count and callback stops a previous file from repeating or falling back.
        /// </summary>
        public void Stop() { _remaining = 0; _onFallback = null; try { _player.Stop(); _player.Close(); } catch { } }
    }
}
