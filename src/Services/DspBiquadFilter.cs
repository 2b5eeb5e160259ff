using System;

namespace alreTia.Services
{
    /// <summary>
    /// Filtro biquad de segundo orden con los coeficientes del "Audio EQ Cookbook" (R. Bristow-Johnson),
    /// procesado muestra a muestra en forma directa transpuesta II. Cada instancia guarda el estado de
    /// un solo canal.
    /// </summary>
    public class DspBiquadFilter
    {
        private double _b0 = 1, _b1, _b2, _a1, _a2;
        private double _z1, _z2;

        public void SetHighPass(float freq, float sampleRate, float q)
        {
            var (cos, alpha) = Prepare(freq, sampleRate, q);
            Set((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        /// <summary>Paso banda con 0 dB en la frecuencia central.</summary>
        public void SetBandPass(float freq, float sampleRate, float q)
        {
            var (cos, alpha) = Prepare(freq, sampleRate, q);
            Set(alpha, 0, -alpha, 1 + alpha, -2 * cos, 1 - alpha);
        }

        public void SetLowShelf(float freq, float sampleRate, float gainDb, float q)
        {
            var (cos, alpha) = Prepare(freq, sampleRate, q);
            double a = Math.Pow(10, gainDb / 40.0), s = 2 * Math.Sqrt(a) * alpha;
            Set(a * ((a + 1) - (a - 1) * cos + s), 2 * a * ((a - 1) - (a + 1) * cos), a * ((a + 1) - (a - 1) * cos - s),
                (a + 1) + (a - 1) * cos + s, -2 * ((a - 1) + (a + 1) * cos), (a + 1) + (a - 1) * cos - s);
        }

        public void SetPeaking(float freq, float sampleRate, float gainDb, float q)
        {
            var (cos, alpha) = Prepare(freq, sampleRate, q);
            double a = Math.Pow(10, gainDb / 40.0);
            Set(1 + alpha * a, -2 * cos, 1 - alpha * a, 1 + alpha / a, -2 * cos, 1 - alpha / a);
        }

        public void SetHighShelf(float freq, float sampleRate, float gainDb, float q)
        {
            var (cos, alpha) = Prepare(freq, sampleRate, q);
            double a = Math.Pow(10, gainDb / 40.0), s = 2 * Math.Sqrt(a) * alpha;
            Set(a * ((a + 1) + (a - 1) * cos + s), -2 * a * ((a - 1) + (a + 1) * cos), a * ((a + 1) + (a - 1) * cos - s),
                (a + 1) - (a - 1) * cos + s, 2 * ((a - 1) - (a + 1) * cos), (a + 1) - (a - 1) * cos - s);
        }

        public float Process(float x)
        {
            double y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return (float)y;
        }

        private static (double Cos, double Alpha) Prepare(float freq, float sampleRate, float q)
        {
            double w0 = 2 * Math.PI * freq / sampleRate;
            return (Math.Cos(w0), Math.Sin(w0) / (2 * q));
        }

        private void Set(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            // The filter state is kept, so a coefficient change while audio runs does not click.
            _b0 = b0 / a0;
            _b1 = b1 / a0;
            _b2 = b2 / a0;
            _a1 = a1 / a0;
            _a2 = a2 / a0;
        }
    }
}
