/*
 * Windows Runtime voices (Windows.Media.SpeechSynthesis), reached by reflection so the program
 * needs no Windows Runtime host or metadata at build time. Installed lists the Chinese voices by
 * display name with their gender; Render speaks text with one of them into WAV bytes. Where
 * Windows Runtime is absent, Installed lists none and Speaker uses SAPI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenNotice
{
    static class WindowsSpeech
    {
        static readonly Type Synthesizer =
            Type.GetType("Windows.Media.SpeechSynthesis.SpeechSynthesizer, Windows.Media, ContentType=WindowsRuntime");
        /// <summary>
        /// Holds AsTask and AsStreamForRead, the framework's bridges from Windows Runtime.
        /// </summary>
        static readonly Lazy<Assembly> Bridge = new Lazy<Assembly>(() =>
            Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));

        static object Get(object target, string name) => target.GetType().GetProperty(name).GetValue(target);

        static IEnumerable<object> Voices() =>
            Synthesizer == null ? Enumerable.Empty<object>()
                : ((IEnumerable)Synthesizer.GetProperty("AllVoices").GetValue(null)).Cast<object>()
                    .Where(v => ((string)Get(v, "Language")).StartsWith("zh", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Display name to gender ("Male" or "Female").
        /// </summary>
        internal static Dictionary<string, string> Installed() =>
            Voices().ToDictionary(v => (string)Get(v, "DisplayName"), v => Get(v, "Gender").ToString());

        /// <summary>
        /// Rate is the speaking rate (1 is normal), volume 0-100.
        /// </summary>
        internal static async Task<byte[]> Render(string name, string text, double rate, int volume, CancellationToken token)
        {
            object voice = Voices().FirstOrDefault(v => (string)Get(v, "DisplayName") == name) ?? throw new InvalidOperationException();
            object synthesizer = Activator.CreateInstance(Synthesizer);
            try
            {
                Synthesizer.GetProperty("Voice").SetValue(synthesizer, voice);
                object options = Get(synthesizer, "Options");
                options.GetType().GetProperty("SpeakingRate").SetValue(options, rate);
                options.GetType().GetProperty("AudioVolume").SetValue(options, volume / 100.0);
                MethodInfo synthesize = Synthesizer.GetMethod("SynthesizeTextToStreamAsync");
                object operation = synthesize.Invoke(synthesizer, new object[] { text });
                // The operation itself is a bare COM object that lists no interfaces; the declared
                // IAsyncOperation<T> return type names the result.
                Type resultType = synthesize.ReturnType.GetGenericArguments()[0];
                MethodInfo asTask = Bridge.Value.GetType("System.WindowsRuntimeSystemExtensions").GetMethods()
                    .First(m => m.Name == "AsTask" && m.IsGenericMethod && m.GetParameters().Length == 2 &&
                        m.GetParameters()[0].ParameterType.Name.StartsWith("IAsyncOperation`"))
                    .MakeGenericMethod(resultType);
                var task = (Task)asTask.Invoke(null, new[] { operation, token });
                await task.ConfigureAwait(false);
                object stream = task.GetType().GetProperty("Result").GetValue(task);
                MethodInfo asStream = Bridge.Value.GetType("System.IO.WindowsRuntimeStreamExtensions").GetMethods()
                    .First(m => m.Name == "AsStreamForRead" && m.GetParameters().Length == 1);
                using ((IDisposable)stream)
                using (var input = (Stream)asStream.Invoke(null, new[] { stream }))
                using (var output = new MemoryStream())
                {
                    await input.CopyToAsync(output, 81920, token).ConfigureAwait(false);
                    return output.ToArray();
                }
            }
            finally { (synthesizer as IDisposable)?.Dispose(); }
        }
    }
}
