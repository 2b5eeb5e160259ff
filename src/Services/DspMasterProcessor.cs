/*
 * Runs one shared stereo mastering chain in place on interleaved float buffers, and allows it only
 * with a Pro license or while stored free-trial seconds remain. Settings come from
 * AppStationSettings in the constructor and are written back by the property setters, SetEnabled
 * and ApplyPresetByName. Presets and SetBandGain change the band gains, and then
 * UpdateCoefficients rebuilds the EQ filters. ProcessInterleavedStereo runs under _processLock,
 * which the methods that change filters, gains or the enable state also take, and it raises its
 * meter and gate events only after releasing the lock. A one-second System.Timers.Timer spends
 * trial seconds while the chain is enabled without Pro. When they reach zero the chain fades to
 * dry and raises OnTrialExpired.
 */
using System;

namespace alreTia.Services
{
    public class DspMasterProcessor : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; built from a factory uses its default thread-safe mode, so the processor
        /// is created once, on the first Instance read; that is when settings load and the trial
        /// timer may start.
        /// </summary>
        private static readonly Lazy<DspMasterProcessor> _instance = new Lazy<DspMasterProcessor>(() => new DspMasterProcessor());
        public static DspMasterProcessor Instance => _instance.Value;

        /// <summary>
        /// Shared by the audio thread, UI setters and the timer thread. Monitor locks are
        /// re-entrant, so SetEnabled can reach TriggerTrialBypassAndModal while it already holds
        /// this lock.
        /// </summary>
        private readonly object _processLock = new object();

        // Parámetros de estado
        private bool _isEnabled = false;
        /// <summary>
        /// The constructor replaces this with the persisted preset name.
        /// </summary>
        private string _currentPresetName = "FM Comercial / Top 40 (Curva en V con mucha pegada)";
        /// <summary>
        /// Every filter design and time-constant coefficient uses this value, and nothing in this
        /// class changes it.
        /// </summary>
        private float _sampleRate = 44100f;

        // --- ARQUITECTURA DSP DE 4 ETAPAS ---

        // 1. Filtro Supersónico (25 Hz) para STL
        private readonly DspBiquadFilter _subsonicHpL = new DspBiquadFilter();
        /// <summary>
        /// Each channel has its own biquad because each filter keeps its own sample history.
        /// </summary>
        private readonly DspBiquadFilter _subsonicHpR = new DspBiquadFilter();

        // 2. EQ Paramétrico de 7 Bandas Biquad
        private readonly DspBiquadFilter[] _filtersL = new DspBiquadFilter[7];
        /// <summary>
        /// UpdateCoefficients gives both channels identical settings, but their histories stay
        /// separate.
        /// </summary>
        private readonly DspBiquadFilter[] _filtersR = new DspBiquadFilter[7];
        
        // Frecuencias ajustables de las 7 bandas
        public static readonly float[] BandCenterFrequencies = { 45f, 110f, 280f, 800f, 2200f, 5500f, 12000f };
        /// <summary>
        /// Matched by index with BandCenterFrequencies and with every per-band array here; the
        /// loops use a literal 7, so all of them must keep seven entries.
        /// </summary>
        public static readonly string[] BandNames = { "Sub-Bass", "Punch Bass", "Warmth", "Midrange", "Presence", "Brilliance", "Air / Sparkle" };
        
        // Ganancias en dB de las 7 bandas (Curva de radio comercial por defecto)
        private readonly float[] _bandGains = { 4.0f, 5.0f, -1.0f, -1.5f, 2.0f, 3.5f, 5.0f };

        // 3. Multibanda Dinámico Independiente (7 bandas compresoras)
        private readonly float[] _bandEnvs = new float[7];
        /// <summary>
        /// Per-band reduction in positive dB, recomputed every frame; a copy is sent in
        /// OnGainReductionsUpdated.
        /// </summary>
        private readonly float[] _bandGainReductions = new float[7];
        /// <summary>
        /// Attack and release times are in ms and get shorter toward the treble bands;
        /// ProcessInterleavedStereo turns them into per-sample coefficients on each call.
        /// </summary>
        private readonly float[] _bandAttackMs = { 25f, 15f, 12f, 10f, 8f, 5f, 4f };
        private readonly float[] _bandReleaseMs = { 300f, 200f, 180f, 150f, 120f, 80f, 60f };
        /// <summary>
        /// Thresholds in dBFS, compared against each band's peak envelope.
        /// </summary>
        private readonly float[] _bandThresholdsDb = { -18f, -17f, -19f, -20f, -20f, -21f, -22f };
        /// <summary>
        /// With a ratio of 4, 1 dB of every 4 dB over the threshold is kept.
        /// </summary>
        private readonly float[] _bandRatios = { 3.5f, 4f, 3.2f, 3f, 3.5f, 4f, 3.2f };

        // 4. Full-Band AGC Maestro
        private float _agcDriveDb = 3.0f;
        /// <summary>
        /// Linear gain kept across buffers. It starts at unity and only moves toward targets
        /// clamped to 0.25–4, so it stays within ±12 dB.
        /// </summary>
        private float _agcGain = 1.0f;
        /// <summary>
        /// Falling targets use the 750 ms constant and rising ones use 2000 ms, so the gain drops
        /// faster than it recovers.
        /// </summary>
        private float _agcAttackMs = 750f;   
        private float _agcReleaseMs = 2000f;  
        /// <summary>
        /// 50 ms peak follower of the compressed signal. It serves both as the gate detector and as
        /// the AGC level estimate.
        /// </summary>
        private float _agcEnv = 0f;

        // Anti-Pumping Inteligente Cuantizado
        private bool _isAgcGateFrozen = false;
        /// <summary>
        /// 10^(-35/20) ≈ 0.01778. Below this envelope level the AGC keeps its current gain instead
        /// of pushing quiet material up.
        /// </summary>
        private const float AGC_GATE_THRESHOLD_LINEAR = 0.01778f; // -35 dBFS
        public bool IsAgcGateFrozen => _isAgcGateFrozen;

        /// <summary>
        /// Raised at most once per buffer, with the gate state as it stands at the end of that
        /// buffer.
        /// </summary>
        public event Action<bool> OnAgcGateStateChanged;

        // Estéreo y Maximizador Clipper
        private float _stereoWidth = 35f;      
        /// <summary>
        /// Returns the same value as MasterGainReductionDb.
        /// </summary>
        public float CurrentGainReductionDb => _masterGainReductionDb;

        // Maximizador y Exasperador de Bajos
        private float _bassExciterDrive = 0.25f;
        private float _ceilingDb = -0.5f;
        /// <summary>
        /// Holds 1 minus the limiter gain, so 0 means no reduction. It carries across buffers so
        /// release continues smoothly.
        /// </summary>
        private float _limiterEnv = 0f;
        /// <summary>
        /// Deepest limiter reduction within the last processed buffer.
        /// </summary>
        private float _masterGainReductionDb = 0f;

        // Transición suave de mezcla para apagado/encendido sin clicks
        private bool _isCustom = false;
        /// <summary>
        /// 0 is dry and 1 is fully processed. It moves one step per frame toward _targetWetBlend,
        /// so switching on or off fades over about 50 ms.
        /// </summary>
        private float _wetBlend = 0f;        
        private float _targetWetBlend = 0f;

        public float GetBandGain(int bandIndex)
        {
            // Returns 0 dB, the flat value, for an out-of-range index.
            if (bandIndex < 0 || bandIndex >= 7) return 0f;
            lock (_processLock)
            {
                return _bandGains[bandIndex];
            }
        }

        public void SetBandGain(int bandIndex, float gainDb)
        {
            if (bandIndex < 0 || bandIndex >= 7) return;
            lock (_processLock)
            {
                // Out-of-range gains are clamped, so 15 becomes 12. The coefficients are rebuilt
                // under the same lock, so the audio thread never pairs a new gain with old
                // filters.
                _bandGains[bandIndex] = Math.Clamp(gainDb, -12f, 12f);
                _isCustom = true;
                UpdateCoefficients();
            }
        }

        public float[] GetCurrentBandGainsCopy()
        {
            lock (_processLock)
            {
                float[] copy = new float[7];
                // Returns a fresh array, so callers cannot change the live gains without going
                // through SetBandGain.
                Array.Copy(_bandGains, copy, 7);
                return copy;
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            // Goes through SetEnabled's license and trial checks, so assigning true can leave the
            // value false.
            set => SetEnabled(value);
        }

        public string PresetName
        {
            get => _currentPresetName;
            set
            {
                // ApplyPresetByName stores the name again and replaces it with the default name
                // when no prefix matches.
                _currentPresetName = value;
                ApplyPresetByName(value);
            }
        }

        public float AgcDriveDb
        {
            get => _agcDriveDb;
            set
            {
                // ProcessInterleavedStereo reads the drive at the start of each call, so a change
                // applies from the next buffer.
                _agcDriveDb = Math.Clamp(value, -8.0f, 8.0f);
                AppStationSettings.SetDspMasterAgcDriveDb(_agcDriveDb);
            }
        }

        public float StereoWidth
        {
            get => _stereoWidth;
            set
            {
                _stereoWidth = Math.Clamp(value, 0f, 100f);
                AppStationSettings.SetDspMasterStereoWidth(_stereoWidth);
            }
        }

        public float CeilingDb
        {
            get => _ceilingDb;
            set
            {
                // Processing clamps again to -2.5..-0.05 dB, so even a persisted value outside
                // this range stays bounded.
                _ceilingDb = Math.Clamp(value, -2.0f, -0.1f);
                AppStationSettings.SetDspMasterCeilingDb(_ceilingDb);
            }
        }

        public bool IsCustom
        {
            get => _isCustom;
            // Changes only the flag; nothing is persisted and no preset is applied.
            set => _isCustom = value;
        }

        public float DriveDb
        {
            get => _agcDriveDb;
            // Alias of AgcDriveDb, with the same clamp and persistence.
            set => AgcDriveDb = value;
        }

        public float CompressionIntensity
        {
            get => _stereoWidth;
            // Reads and writes the stereo width through StereoWidth, so values are clamped to
            // 0–100 and persisted.
            set => StereoWidth = value;
        }

        public float MasterGainReductionDb => _masterGainReductionDb;

        /// <summary>
        /// Arguments are the master limiter reduction and a copy of the seven band reductions, all
        /// in dB.
        /// </summary>
        public event Action<float, float[]> OnGainReductionsUpdated;
        public event Action<float> OnGainReductionUpdated;
        public event Action<bool> OnDspStateChanged;

        // --- TRIAL TIMER PROPERTIES & SYSTEM TIMER ---
        private System.Timers.Timer _trialTimer;
        private bool _isTrialRunning = false;
        /// <summary>
        /// The constructor overwrites this with the persisted seconds.
        /// </summary>
        private TimeSpan _trialRemaining = TimeSpan.FromDays(3);

        public bool IsTrialRunning => _isTrialRunning;
        public TimeSpan TrialRemaining => _trialRemaining;
        public event Action<TimeSpan> OnTrialTick;
        public event Action OnTrialExpired;

        private DspMasterProcessor()
        {
            // The filters must exist before ApplyPresetByName below calls UpdateCoefficients.
            for (int i = 0; i < 7; i++)
            {
                _filtersL[i] = new DspBiquadFilter();
                _filtersR[i] = new DspBiquadFilter();
            }

            // Cargar configuraciones persistentes
            _isEnabled = AppStationSettings.GetDspMasterEnabled();
            _currentPresetName = AppStationSettings.GetDspMasterPreset();
            _agcDriveDb = AppStationSettings.GetDspMasterAgcDriveDb();
            _stereoWidth = AppStationSettings.GetDspMasterStereoWidth();
            _ceilingDb = AppStationSettings.GetDspMasterCeilingDb();

            _isCustom = AppStationSettings.GetDspMasterIsCustom();
            var savedGains = AppStationSettings.GetDspMasterBandGains();
            // A saved gain array of any other length is ignored, and the defaults stay.
            if (savedGains != null && savedGains.Length == 7)
            {
                Array.Copy(savedGains, _bandGains, 7);
            }

            // Cargar trial restante desde persistencia
            int savedTrialSeconds = AppStationSettings.GetDspTrialRemainingSeconds();
            _trialRemaining = TimeSpan.FromSeconds(savedTrialSeconds);

            // Without Pro and with no seconds left, the stored enabled flag is forced off, so the
            // chain starts in bypass.
            if (!Services.LicenseService.Instance.IsPro && _trialRemaining <= TimeSpan.Zero)
            {
                _isEnabled = false;
                AppStationSettings.SetDspMasterEnabled(false);
            }

            // Setting both values to the same number means startup does not fade.
            _targetWetBlend = _isEnabled ? 1.0f : 0f;
            _wetBlend = _isEnabled ? 1.0f : 0f;

            // For any name not starting with Personalizado, this overwrites the band gains, drive,
            // width and ceiling just loaded. Passing updatePersist false stops the preset from
            // being written back during construction.
            ApplyPresetByName(_currentPresetName, updatePersist: false);

            // Initialize system timer
            _trialTimer = new System.Timers.Timer(1000);
            // No SynchronizingObject is set, so Elapsed fires on a thread-pool thread. The timer
            // stays stopped until StartFreeTrialTimer runs.
            _trialTimer.Elapsed += OnTrialTimerElapsed;

            // Suscribirse a cambios de licencia para controlar el contador
            Services.LicenseService.Instance.OnLicenseChanged += OnLicenseChanged;

            // Pro users never start the countdown.
            if (_isEnabled && !Services.LicenseService.Instance.IsPro)
            {
                StartFreeTrialTimer();
            }
        }

        private void OnLicenseChanged(Models.LicenseInfo license)
        {
            if (license.IsPro)
            {
                // IsPro is now true, so StopFreeTrialTimer does not write the remaining seconds
                // back.
                StopFreeTrialTimer();
            }
            else
            {
                // Si el DSP estaba activado y lo quitamos o expira, reanudar si aplica
                if (_isEnabled && !_isTrialRunning)
                {
                    // Losing Pro while enabled resumes the count from the stored seconds; if none
                    // remain, StartFreeTrialTimer switches to bypass.
                    StartFreeTrialTimer();
                }
            }
        }

        public void SetEnabled(bool enabled)
        {
            lock (_processLock)
            {
                if (enabled && !Services.LicenseService.Instance.IsPro)
                {
                    // Chequeo de saldo gratuito existente en persistencia
                    int savedSeconds = AppStationSettings.GetDspTrialRemainingSeconds();
                    // Activation needs both the stored count and the in-memory count to be
                    // positive.
                    if (savedSeconds <= 0 || _trialRemaining <= TimeSpan.Zero)
                    {
                        // Impedir activación; disparar modal negativo
                        _isEnabled = false;
                        _targetWetBlend = 0f;
                        AppStationSettings.SetDspMasterEnabled(false);

                        // These events fire while _processLock is held, so audio processing waits
                        // until the handlers return.
                        OnDspStateChanged?.Invoke(false);
                        OnTrialExpired?.Invoke();
                        return;
                    }
                }

                _isEnabled = enabled;
                // Only the target changes here; the audio fades through _wetBlend.
                _targetWetBlend = enabled ? 1.0f : 0f;
                AppStationSettings.SetDspMasterEnabled(enabled);

                if (enabled)
                {
                    if (!Services.LicenseService.Instance.IsPro)
                    {
                        StartFreeTrialTimer();
                    }
                    else
                    {
                        StopFreeTrialTimer(); // Pro no consume trial
                    }
                }
                else
                {
                    // Disabling pauses the countdown and saves the remaining seconds.
                    StopFreeTrialTimer(); // Pausa la cuenta
                }

                OnDspStateChanged?.Invoke(enabled);
            }
        }

        private void StartFreeTrialTimer()
        {
            // The count always resumes from the persisted value rather than from _trialRemaining.
            int savedSeconds = AppStationSettings.GetDspTrialRemainingSeconds();
            if (savedSeconds <= 0)
            {
                _trialRemaining = TimeSpan.Zero;
                _isTrialRunning = false;
                _trialTimer.Stop();
                TriggerTrialBypassAndModal();
                return;
            }

            _trialRemaining = TimeSpan.FromSeconds(savedSeconds);
            _isTrialRunning = true;
            _trialTimer.Start();
            // Fires an immediate tick so listeners see the remaining time before the first second
            // passes.
            OnTrialTick?.Invoke(_trialRemaining);
        }

        private void StopFreeTrialTimer()
        {
            _isTrialRunning = false;
            _trialTimer.Stop();
            if (!Services.LicenseService.Instance.IsPro)
            {
                // Math.Max keeps a negative remainder from being stored; the cast drops any
                // fraction.
                AppStationSettings.SetDspTrialRemainingSeconds((int)Math.Max(0, _trialRemaining.TotalSeconds));
            }
        }

        private void OnTrialTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Drops ticks that arrive after the count was paused or the license became Pro.
            if (!_isTrialRunning || Services.LicenseService.Instance.IsPro)
            {
                _trialTimer.Stop();
                return;
            }

            // Restar 1 segundo efectivo transcurrido
            _trialRemaining = _trialRemaining.Subtract(TimeSpan.FromSeconds(1));
            AppStationSettings.SetDspTrialRemainingSeconds((int)Math.Max(0, _trialRemaining.TotalSeconds));

            OnTrialTick?.Invoke(_trialRemaining);

            // Stopping and clearing _isTrialRunning makes this branch run once per expiry.
            if (_trialRemaining <= TimeSpan.Zero)
            {
                _trialTimer.Stop();
                _isTrialRunning = false;
                AppStationSettings.SetDspTrialRemainingSeconds(0);
                TriggerTrialBypassAndModal();
            }
        }

        private void TriggerTrialBypassAndModal()
        {
            lock (_processLock)
            {
                // A target of 0 lets the audio fade to dry over about 50 ms instead of cutting
                // off.
                _targetWetBlend = 0f; // Regresa a bypass dry silencioso
                _isEnabled = false;
                AppStationSettings.SetDspMasterEnabled(false);
                AppStationSettings.SetDspTrialRemainingSeconds(0);
            }

            // Raised after the lock is released, so handlers do not run while audio state is
            // locked.
            OnDspStateChanged?.Invoke(false);
            OnTrialExpired?.Invoke();
        }

        public void ApplyPresetByName(string presetName, bool updatePersist = true)
        {
            lock (_processLock)
            {
                _currentPresetName = presetName;
                // Prefixes are matched case-insensitively and in this order, and the first match
                // wins. StartsWith on a null name throws, so presetName must be set.
                if (presetName.StartsWith("Urbano", StringComparison.OrdinalIgnoreCase))
                {
                    _isCustom = false;
                    _agcDriveDb = 4.0f;
                    _stereoWidth = 50f;
                    _ceilingDb = -0.3f;
                    _bandGains[0] = 6.5f; _bandGains[1] = 5.5f; _bandGains[2] = 0.5f;
                    _bandGains[3] = -1.0f; _bandGains[4] = 1.5f; _bandGains[5] = 3.0f; _bandGains[6] = 6.0f;
                }
                else if (presetName.StartsWith("Voz", StringComparison.OrdinalIgnoreCase) || presetName.StartsWith("Noticias", StringComparison.OrdinalIgnoreCase))
                {
                    _isCustom = false;
                    _agcDriveDb = 2.0f;
                    _stereoWidth = 10f;
                    _ceilingDb = -1.0f;
                    _bandGains[0] = -6.0f; _bandGains[1] = -2.0f; _bandGains[2] = 3.0f;
                    _bandGains[3] = 1.0f; _bandGains[4] = 4.5f; _bandGains[5] = 1.0f; _bandGains[6] = -1.0f;
                }
                else if (presetName.StartsWith("Clásicos", StringComparison.OrdinalIgnoreCase) || presetName.StartsWith("Baladas", StringComparison.OrdinalIgnoreCase))
                {
                    _isCustom = false;
                    _agcDriveDb = 1.5f;
                    _stereoWidth = 25f;
                    _ceilingDb = -0.5f;
                    _bandGains[0] = 1.5f; _bandGains[1] = 2.0f; _bandGains[2] = 2.5f;
                    _bandGains[3] = 0.5f; _bandGains[4] = 1.5f; _bandGains[5] = 2.0f; _bandGains[6] = 2.5f;
                }
                else if (presetName.StartsWith("Personalizado", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the flag changes. The current gains are kept, but the coefficients are
                    // still rebuilt below.
                    _isCustom = true;
                    // Los valores de ganancia se mantienen tal cual en la memoria y persistencia.
                }
                else
                {
                    // Any other name, including an empty one, loads the default curve and is
                    // replaced by the default name, so that name is what gets persisted.
                    _isCustom = false;
                    _currentPresetName = "FM Comercial / Top 40 (Curva en V con mucha pegada)";
                    _agcDriveDb = 3.0f;
                    _stereoWidth = 40f;
                    _ceilingDb = -0.5f;
                    _bandGains[0] = 4.0f; _bandGains[1] = 5.0f; _bandGains[2] = -1.0f;
                    _bandGains[3] = -1.5f; _bandGains[4] = 2.0f; _bandGains[5] = 3.5f; _bandGains[6] = 5.0f;
                }

                // Runs for every branch, so the filters always match _bandGains.
                UpdateCoefficients();

                if (updatePersist)
                {
                    AppStationSettings.SetDspMasterPreset(_currentPresetName);
                    AppStationSettings.SetDspMasterAgcDriveDb(_agcDriveDb);
                    AppStationSettings.SetDspMasterStereoWidth(_stereoWidth);
                    AppStationSettings.SetDspMasterCeilingDb(_ceilingDb);
                    AppStationSettings.SetDspMasterIsCustom(_isCustom);
                    // Writes the whole seven-value gain array.
                    AppStationSettings.SetDspMasterBandGains(_bandGains);
                }
            }
        }

        public void UpdateCoefficients()
        {
            lock (_processLock)
            {
                // A Q of 0.7071 (1/√2) gives the maximally flat second-order high-pass response.
                _subsonicHpL.SetHighPass(25f, _sampleRate, 0.7071f);
                _subsonicHpR.SetHighPass(25f, _sampleRate, 0.7071f);
                
                // Pesos Biquad dinámicos ajustados por el usuario
                _filtersL[0].SetLowShelf(45f, _sampleRate, _bandGains[0], 0.8f);         
                // Band 0 is a 45 Hz low shelf, bands 1–5 are peaking filters with Q from 1.0 to
                // 1.2, and band 6 is a 12 kHz high shelf. These frequencies are literals: editing
                // BandCenterFrequencies moves the compressor band splits but not this EQ.
                _filtersR[0].SetLowShelf(45f, _sampleRate, _bandGains[0], 0.8f);
                
                _filtersL[1].SetPeaking(110f, _sampleRate, _bandGains[1], 1.0f);     
                _filtersR[1].SetPeaking(110f, _sampleRate, _bandGains[1], 1.0f);

                _filtersL[2].SetPeaking(280f, _sampleRate, _bandGains[2], 1.0f);     
                _filtersR[2].SetPeaking(280f, _sampleRate, _bandGains[2], 1.0f);

                _filtersL[3].SetPeaking(800f, _sampleRate, _bandGains[3], 1.1f);     
                _filtersR[3].SetPeaking(800f, _sampleRate, _bandGains[3], 1.1f);

                _filtersL[4].SetPeaking(2200f, _sampleRate, _bandGains[4], 1.2f);    
                _filtersR[4].SetPeaking(2200f, _sampleRate, _bandGains[4], 1.2f);

                _filtersL[5].SetPeaking(5500f, _sampleRate, _bandGains[5], 1.2f);    
                _filtersR[5].SetPeaking(5500f, _sampleRate, _bandGains[5], 1.2f);

                _filtersL[6].SetHighShelf(12000f, _sampleRate, _bandGains[6], 0.75f);   
                _filtersR[6].SetHighShelf(12000f, _sampleRate, _bandGains[6], 0.75f);
            }
        }

        /// <summary>
        /// Limitador de protección contra saturación STL y clips.
        /// </summary>
        public void ApplyMasterStreamingLimiter(float[] mixFloats, int offset, int count)
        {
            // A null buffer or non-positive count does nothing.
            if (mixFloats == null || count <= 0) return;

            lock (_processLock)
            {
                // Bypass happens only once the chain is disabled and fully faded, so the limiter
                // still works at full strength during a fade-out.
                if (!_isEnabled && _wetBlend <= 0.001f)
                    return;

                float safeCeilingDb = Math.Clamp(_ceilingDb, -2.5f, -0.05f);
                // For example, -0.5 dB gives 10^(-0.025) ≈ 0.944 linear.
                float threshold = MathF.Pow(10f, safeCeilingDb / 20f);

                for (int i = offset; i < offset + count; i += 2)
                {
                    // With an odd count, the last float is left as it was.
                    if (i + 1 >= offset + count) return;

                    float inL = mixFloats[i];
                    float inR = mixFloats[i + 1];

                    float absMax = MathF.Max(MathF.Abs(inL), MathF.Abs(inR));
                    // Both channels are scaled by one factor, which keeps the stereo balance.
                    // Peaks of 1.2 and 0.6 against 0.944 become 0.944 and 0.472.
                    if (absMax > threshold)
                    {
                        float scale = threshold / absMax;
                        inL *= scale;
                        inR *= scale;
                    }

                    // The clamp keeps each output within ±threshold.
                    mixFloats[i] = Math.Clamp(inL, -threshold, threshold);
                    mixFloats[i + 1] = Math.Clamp(inR, -threshold, threshold);
                }
            }
        }

        // Paso banda que aíslan cada banda del compresor multibanda (se crean en el primer proceso)
        private DspBiquadFilter[]? _bandSplitL, _bandSplitR;
        private int _framesSinceReductionEvent;

        /// <summary>
        /// Cadena maestra sobre estéreo entrelazado, en el mismo buffer: supersónico 25 Hz, EQ de 7
        /// bandas, compresión de 7 bandas, AGC con compuerta, ancho estéreo, excitador de bajos y
        /// limitador al techo, mezclada con la señal seca según el fundido de encendido/apagado.
        /// Offset y count cuentan floats (L y R alternos).
        /// </summary>
        public void ProcessInterleavedStereo(float[] samples, int offset, int count)
        {
            if (samples == null || count <= 0) return;

            bool gateChanged = false, gateFrozen = false;
            float[]? bandReductions = null;
            float masterReduction = 0f;

            lock (_processLock)
            {
                // Same bypass rule as the streaming limiter: disabled and faded out leaves the audio untouched.
                if (!_isEnabled && _wetBlend <= 0.001f)
                    return;

                // Band-pass splitters are built once, on the first processed buffer, with Q 1
                // around each band centre. They are separate from the EQ filters, so EQ changes do
                // not alter them.
                if (_bandSplitL == null || _bandSplitR == null)
                {
                    _bandSplitL = new DspBiquadFilter[7];
                    _bandSplitR = new DspBiquadFilter[7];
                    for (int b = 0; b < 7; b++)
                    {
                        _bandSplitL[b] = new DspBiquadFilter();
                        _bandSplitR[b] = new DspBiquadFilter();
                        _bandSplitL[b].SetBandPass(BandCenterFrequencies[b], _sampleRate, 1.0f);
                        _bandSplitR[b].SetBandPass(BandCenterFrequencies[b], _sampleRate, 1.0f);
                    }
                }

                // One-pole coefficient for a time constant in ms.
                float sr = _sampleRate;
                // Per-sample smoothing factor. For 25 ms at 44.1 kHz, 1000/(25×44100) ≈ 0.000907,
                // so the coefficient is about 0.000907 and the envelope covers about 63% of a step
                // in 25 ms.
                float Coef(float ms) => 1f - MathF.Exp(-1000f / (ms * sr));
                var bandAttack = new float[7];
                var bandRelease = new float[7];
                for (int b = 0; b < 7; b++)
                {
                    bandAttack[b] = Coef(_bandAttackMs[b]);
                    bandRelease[b] = Coef(_bandReleaseMs[b]);
                }
                float agcAttack = Coef(_agcAttackMs), agcRelease = Coef(_agcReleaseMs);
                float agcDetector = Coef(50f), limiterRelease = Coef(60f);
                // At 44.1 kHz the step is 1/2205, so a full change between 0 and 1 takes 2205
                // frames, or 50 ms.
                float blendStep = 1f / (0.05f * sr);
                // The AGC rides the 50 ms level of the compressed signal to -15 dBFS plus the drive, within ±12 dB.
                float agcTarget = MathF.Pow(10f, (_agcDriveDb - 15f) / 20f);
                // Same clamp as the streaming limiter; -0.5 dB gives a ceiling of about 0.944.
                float ceiling = MathF.Pow(10f, Math.Clamp(_ceilingDb, -2.5f, -0.05f) / 20f);
                // A width of 35 multiplies the side signal by 1.35; 0 leaves the image unchanged
                // and 100 doubles the side signal.
                float sideGain = 1f + _stereoWidth / 100f;
                // Lowest limiter gain reached in this buffer, which becomes the master reduction
                // reading.
                float minLimiterGain = 1f;

                // Processes whole L/R pairs only; an odd trailing float is left untouched.
                for (int i = offset; i + 1 < offset + count; i += 2)
                {
                    float dryL = samples[i], dryR = samples[i + 1];

                    // 1-2. Supersónico y EQ
                    float l = _subsonicHpL.Process(dryL), r = _subsonicHpR.Process(dryR);
                    // The seven EQ filters run in series, band 0 first.
                    for (int b = 0; b < 7; b++)
                    {
                        l = _filtersL[b].Process(l);
                        r = _filtersR[b].Process(r);
                    }

                    // 3. Multibanda: each band's gain reduction is applied to its band-passed part.
                    float outL = l, outR = r, punchBass = 0f;
                    // Each band part is taken from the EQ'd signal, and adding (g−1)·part swaps
                    // that part for its reduced copy. The bands overlap, so their corrections add
                    // up.
                    for (int b = 0; b < 7; b++)
                    {
                        float bl = _bandSplitL[b].Process(l), br = _bandSplitR[b].Process(r);
                        float level = MathF.Max(MathF.Abs(bl), MathF.Abs(br));
                        // Uses the attack coefficient while the level rises and the release
                        // coefficient while it falls.
                        _bandEnvs[b] += (level - _bandEnvs[b]) * (level > _bandEnvs[b] ? bandAttack[b] : bandRelease[b]);
                        // The 1e-9 keeps Log10 away from zero. For example, an envelope of 0.398
                        // (-8 dBFS) against -18 dB is 10 dB over.
                        float overDb = 20f * MathF.Log10(_bandEnvs[b] + 1e-9f) - _bandThresholdsDb[b];
                        // With ratio 3.5, 10 dB over gives 10×(1−1/3.5) ≈ 7.14 dB of reduction, so
                        // g ≈ 0.44.
                        _bandGainReductions[b] = overDb > 0f ? overDb * (1f - 1f / _bandRatios[b]) : 0f;
                        float g = MathF.Pow(10f, -_bandGainReductions[b] / 20f);
                        outL += (g - 1f) * bl;
                        outR += (g - 1f) * br;
                        // Keeps the compressed band 1 (110 Hz) as a mono signal to feed the bass
                        // exciter.
                        if (b == 1) punchBass = 0.5f * (bl + br) * g;
                    }
                    l = outL;
                    r = outR;

                    // 4. AGC: the gain holds while the level is under the gate (-35 dBFS).
                    _agcEnv += (MathF.Max(MathF.Abs(l), MathF.Abs(r)) - _agcEnv) * agcDetector;
                    // The gate keeps _agcEnv at or above 0.01778 whenever the division below runs,
                    // so that division never divides by zero.
                    bool frozen = _agcEnv < AGC_GATE_THRESHOLD_LINEAR;
                    // Only the final state reaches the event, so several flips within one buffer
                    // report once.
                    if (frozen != _isAgcGateFrozen)
                    {
                        _isAgcGateFrozen = frozen;
                        gateChanged = true;
                    }
                    if (!frozen)
                    {
                        // With a 3 dB drive the target is 10^(-12/20) ≈ 0.251; an envelope of 0.1
                        // wants 2.51 (+8 dB), and the clamp allows 0.25–4, or ±12 dB.
                        float desired = Math.Clamp(agcTarget / _agcEnv, 0.25f, 4f);
                        _agcGain += (desired - _agcGain) * (desired < _agcGain ? agcAttack : agcRelease);
                    }
                    l *= _agcGain;
                    r *= _agcGain;

                    // 5-6. Ancho estéreo (M/S) y armónicos de bajos
                    float mid = 0.5f * (l + r), side = 0.5f * (l - r) * sideGain;
                    // The punch band is scaled by the AGC gain so the exciter follows the same
                    // level changes as the main signal.
                    float bass = punchBass * _agcGain;
                    // tanh(3b)/3 − b is near zero for small b and grows with level. For b = 0.5 it
                    // is 0.302 − 0.5 = −0.198, and with drive 0.25 about −0.05 is added to mid.
                    mid += _bassExciterDrive * (MathF.Tanh(3f * bass) / 3f - bass);
                    // Converts mid/side back to L/R; a sideGain of 1 returns the input pair
                    // unchanged.
                    l = mid + side;
                    r = mid - side;

                    // 7. Limitador: instant attack, 60 ms release, never above the ceiling.
                    float limiterGain = 1f - _limiterEnv;
                    // Between peaks, the gain moves back toward 1 by the 60 ms coefficient each
                    // frame.
                    limiterGain += (1f - limiterGain) * limiterRelease;
                    float peak = MathF.Max(MathF.Abs(l), MathF.Abs(r));
                    // Attack is instant. A peak of 1.5 against a ceiling of 0.944 sets the gain to
                    // 0.629, about 4 dB of reduction.
                    if (peak * limiterGain > ceiling) limiterGain = ceiling / peak;
                    _limiterEnv = 1f - limiterGain;
                    minLimiterGain = MathF.Min(minLimiterGain, limiterGain);
                    // The clamp keeps every output sample within the ceiling.
                    l = Math.Clamp(l * limiterGain, -ceiling, ceiling);
                    r = Math.Clamp(r * limiterGain, -ceiling, ceiling);

                    // 8. Mezcla seco/procesado
                    if (_wetBlend < _targetWetBlend) _wetBlend = MathF.Min(_targetWetBlend, _wetBlend + blendStep);
                    else if (_wetBlend > _targetWetBlend) _wetBlend = MathF.Max(_targetWetBlend, _wetBlend - blendStep);
                    // Linear crossfade; a blend of 0 writes the dry sample back unchanged.
                    samples[i] = dryL + (l - dryL) * _wetBlend;
                    samples[i + 1] = dryR + (r - dryR) * _wetBlend;
                }

                // A buffer with no limiting, or with fewer than two floats, keeps the gain at 1
                // and reads 0 dB; 0.629 reads about 4.03 dB.
                _masterGainReductionDb = 20f * MathF.Log10(1f / minLimiterGain);
                gateFrozen = _isAgcGateFrozen;

                // The meters are fed about every 50 ms of audio.
                _framesSinceReductionEvent += count / 2;
                // 2205 frames at 44.1 kHz. With 512-frame buffers this fires on every fifth call
                // (2560 frames), and the overshoot is dropped by the reset.
                if (_framesSinceReductionEvent >= (int)(sr / 20f))
                {
                    _framesSinceReductionEvent = 0;
                    // Cloned so handlers get their own copy of the band values.
                    bandReductions = (float[])_bandGainReductions.Clone();
                    masterReduction = _masterGainReductionDb;
                }
            }

            // Raised after the lock is released, so handlers do not hold up other threads waiting
            // on _processLock.
            if (gateChanged) OnAgcGateStateChanged?.Invoke(gateFrozen);
            if (bandReductions != null)
            {
                OnGainReductionsUpdated?.Invoke(masterReduction, bandReductions);
                OnGainReductionUpdated?.Invoke(masterReduction);
            }
        }

        public void Dispose()
        {
            _trialTimer.Stop();
            // Stops the trial countdown before releasing the timer.
            _trialTimer.Dispose();
        }
    }
}
