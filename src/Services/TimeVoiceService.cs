using System;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;

namespace alreTia.Services
{
    /// <summary>
    /// Announces the time: the sentence is spoken to a WAV file with the system voice (a Spanish
    /// one when installed) and played on the engine's time-voice lane.
    /// </summary>
    public class TimeVoiceService
    {
        private static readonly Lazy<TimeVoiceService> _instance = new Lazy<TimeVoiceService>(() => new TimeVoiceService());
        public static TimeVoiceService Instance => _instance.Value;

        private readonly string _wavPath = Path.Combine(Path.GetTempPath(), "alreTia_hora.wav");

        private TimeVoiceService() { }

        /// <summary>
        /// False when the time could not be spoken or played (no speech synthesis on this system).
        /// </summary>
        public bool PlayTimeAnnouncement(DateTime time)
        {
            try
            {
                using (var synth = new SpeechSynthesizer())
                {
                    var spanish = synth.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "es");
                    if (spanish != null) synth.SelectVoice(spanish.VoiceInfo.Name);
                    synth.SetOutputToWaveFile(_wavPath);
                    synth.Speak(BuildTimeText(time));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TimeVoiceService] No se pudo locutar la hora: {ex.Message}");
                return false;
            }
            return BassAudioEngine.Instance.PlayTimeVoiceAudio(_wavPath, ducking: false);
        }

        private static string BuildTimeText(DateTime time)
        {
            string hour = time.Hour == 1 ? "Es la una" : $"Son las {time.Hour} horas";
            return time.Minute == 0 ? hour + " en punto" : time.Minute == 1 ? hour + " y un minuto" : $"{hour} y {time.Minute} minutos";
        }
    }
}
