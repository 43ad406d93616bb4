/*
 * Locates OFDM symbols in one fixed window of complex samples and turns each into a spectrum.
 * Demodulate builds running sums of each sample times the sample 512 later and of both energies,
 * folds their normalised guard correlation to choose Guard and the symbol phase p, and takes the
 * fractional carrier offset from the same sums. Each symbol is then derotated and transformed in
 * the shared FFT buffer into _spectra before Equalize gives the result. Every call resets Symbols
 * and the scores first, and the fields keep the last call's values for status readers.
 */
using System;
using SDRSharp.Radio;

namespace SDRSharp.OneSeg
{
    // ISDB-T mode 3 one-segment demodulator: one 786,432-sample window, FFT=512,
    // guard=16..128, active bins -216..215.
    sealed unsafe partial class Ofdm : IDisposable
    {
        internal const int FftSize = 512;
        internal const double Rate = 507936.50793650793;
        const int CarrierOffset = 216;
        internal const int WindowSize = FftSize * 4 * 12 * 32;
        internal const int HopSize = FftSize * 4 * 12 * 16;
        /// <summary>
        /// 1489 symbols covers the shortest symbol of 512+16 = 528 samples, since 786,432/528 is
        /// about 1489.5.
        /// </summary>
        internal const int MaxSymbols = 1488 / 4 * 4 + 1;

        internal int Symbols;
        internal int Guard;
        internal int FirstPilotPhase;
        internal int IntegerOffset;
        internal double CpScore;
        internal double PilotScore;
        internal double CarrierOffsetHz;
        internal double Mer;

        internal readonly Complex[] Carriers = new Complex[MaxSymbols * 432];
        readonly Complex[] _spectra = new Complex[MaxSymbols * FftSize];
        /// <summary>
        /// Prefix sums with a zero at index 0, so the sum over samples i..i+cp-1 is entry i+cp
        /// minus entry i.
        /// </summary>
        readonly double[] _correlationReal = new double[WindowSize + 1], _correlationImag = new double[WindowSize + 1],
            _energy = new double[WindowSize + 1], _delayedEnergy = new double[WindowSize + 1];
        readonly double[] _folded = new double[640];
        readonly UnsafeBuffer _fftBuffer = UnsafeBuffer.Create(FftSize, sizeof(Complex));

        internal bool Demodulate(Complex[] input)
        {
            Symbols = 0;
            CpScore = 0;
            PilotScore = 0;
            Mer = 0;
            var pairs = WindowSize - FftSize;
            _correlationReal[0] = _correlationImag[0] = _energy[0] = _delayedEnergy[0] = 0;
            double ar = 0, ai = 0, e1 = 0, e2 = 0;
            for (var i = 0; i < pairs; i++)
            {
                var a = input[i]; var b = input[i + FftSize];
                // Accumulates conj(a)·b; a guard repeats the end of its symbol, so over a guard
                // this product keeps a steady phase.
                ar += a.Real * b.Real + a.Imag * b.Imag; ai += a.Real * b.Imag - a.Imag * b.Real;
                e1 += a.Real * a.Real + a.Imag * a.Imag; e2 += b.Real * b.Real + b.Imag * b.Imag;
                _correlationReal[i + 1] = ar; _correlationImag[i + 1] = ai; _energy[i + 1] = e1; _delayedEnergy[i + 1] = e2;
            }
            // Fold the normalised guard correlation over each candidate symbol length,
            // guard 128 down to 16 samples, and keep the strongest phase.
            var p = 0;
            for (var cp = 128; cp >= 16; cp /= 2)
            {
                var length = FftSize + cp;
                // Only whole symbol periods are folded, so every phase r gets the same count; for
                // cp 128 that is (785,920-127)/640 = 1227.
                var blocks = (pairs - cp + 1) / length;
                Array.Clear(_folded, 0, length);
                for (int i = 0, offset = 0; i < blocks * length; i++)
                {
                    var re = _correlationReal[i + cp] - _correlationReal[i];
                    var im = _correlationImag[i + cp] - _correlationImag[i];
                    // Correlation magnitude over the root of both energies lies in 0..1 by
                    // Cauchy–Schwarz, and dividing by blocks makes _folded an average; the 1e-30
                    // floor keeps silent input from dividing by zero.
                    var score = Math.Sqrt((re * re + im * im) / Math.Max(1e-30, (_energy[i + cp] - _energy[i]) * (_delayedEnergy[i + cp] - _delayedEnergy[i]))) / blocks;
                    _folded[offset] += score;
                    if (++offset == length) offset = 0;
                }
                for (var r = 0; r < length; r++)
                {
                    // Strict comparison keeps the earlier candidate on a tie, so the longer guard
                    // or lower phase wins.
                    if (_folded[r] <= CpScore) continue;
                    CpScore = _folded[r]; p = r; Guard = cp;
                }
            }
            if (CpScore < 0.30) return false;

            // Carrier offset from the phase of the guard correlation at the found timing.
            ar = ai = 0;
            for (var i = p; i + Guard <= pairs; i += FftSize + Guard) { ar += _correlationReal[i + Guard] - _correlationReal[i]; ai += _correlationImag[i + Guard] - _correlationImag[i]; }
            // A frequency error turns the product by 512·phi, so the angle over 512 is radians per
            // sample; Atan2 bounds it to about ±496 Hz at Rate, half the 992 Hz bin spacing.
            var phi = Math.Atan2(ai, ar) / FftSize;
            CarrierOffsetHz = phi * Rate / (2 * Math.PI);

            var fft = (Complex*)_fftBuffer;
            // Exact coarse phase, applied as an ordinary carrier shift.
            var cos = Math.Cos(-phi); var sin = Math.Sin(-phi);
            // p starts the guard and p+Guard the body; starting 4 samples early keeps the FFT
            // inside this symbol and adds only a linear phase across bins.
            var start = p + Guard - 4;
            while (start + FftSize <= WindowSize && Symbols < MaxSymbols)
            {
                // Recomputed from the absolute start, so all symbols share one phase reference and
                // recurrence error cannot build up across symbols.
                var rotCos = Math.Cos(-phi * start); var rotSin = Math.Sin(-phi * start);
                for (var n = 0; n < FftSize; n++)
                {
                    var v = input[start + n];
                    fft[n].Real = (float)(v.Real * rotCos - v.Imag * rotSin);
                    fft[n].Imag = (float)(v.Real * rotSin + v.Imag * rotCos);
                    var next = rotCos * cos - rotSin * sin;
                    rotSin = rotSin * cos + rotCos * sin;
                    rotCos = next;
                }
                Fourier.ForwardTransform(fft, FftSize, false);
                fixed (Complex* spectrum = &_spectra[Symbols * FftSize])
                {
                    Buffer.MemoryCopy(fft, spectrum, FftSize * sizeof(Complex), FftSize * sizeof(Complex));
                }
                Symbols++;
                start += FftSize + Guard;
            }
            return Equalize();
        }

        /// <summary>
        /// Maps carrier 0..431 plus an integer offset to a bin, with &amp;511 wrapping negatives to
        /// the top half: carrier 0 gives -216+512 = 296, carrier 216 gives bin 0.
        /// </summary>
        static int Bin(int carrier, int offset) => (carrier - CarrierOffset + offset + FftSize) & (FftSize - 1);

        public void Dispose() => _fftBuffer.Dispose();
    }
}
