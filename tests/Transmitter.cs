/*
 * Builds a synthetic baseband signal from punctured bits for decoder tests. It first fills a
 * 204-bit TMCC word with parameter fields and check bits divided out by Tables.TmccPolynomial. For
 * each OFDM symbol it then lays out pilots, TMCC carriers with a running sign, and 384
 * time-interleaved QPSK data carriers. It transforms them with Fourier, prepends the guard, and
 * mixes the result to offsetHz.
 */
using System;
using SDRSharp.Radio;

namespace SDRSharp.OneSeg.Tests
{
    static partial class Transmitter
    {
        // Mode 3 segment 0 at 2 × 507936.5 Hz from punctured bits (one byte 0/1 each): a 1024-point
        // transform, carrier k in bin k-216, guard in 507936.5 Hz samples, starting at a frame.
        internal static unsafe Complex[] Modulate(byte[] bits, int rate, int depth, int guard, double offsetHz, int modulation = 1)
        {
            // Bit 0 stays 0 and bits 1 to 16 get the per-frame sync word, so the parameter fields
            // start at 17.
            var tmcc = new byte[204]; var at = 17;
            // Put writes most significant bit first and advances at; a value of -1 writes all ones
            // at any width.
            void Put(int value, int width) { for (var i = width - 1; i >= 0; i--) tmcc[at++] = (byte)(value >> i & 1); }
            // Packs modulation, rate and depth into 13 bits, with depth 4 coded as 3, e.g.
            // modulation 1, rate 0, depth 4 gives 1024 | 48 | 1 = 1073.
            var layer = modulation << 10 | rate << 7 | (depth == 4 ? 3 : depth) << 4 | 1;
            // These widths total 105 bits, so the fields fill positions 17 to 121 and the check
            // bits start at 122.
            Put(0, 3); Put(0, 2); Put(15, 4); Put(0, 1); Put(1, 1); Put(layer, 13); Put(-1, 26); Put(1, 1); Put(layer, 13); Put(-1, 26); Put(-1, 15);
            var code = new byte[184]; Array.Copy(tmcc, 20, code, 0, 102);
            // Polynomial long division: each set bit i XORs the polynomial shifted to end at i +
            // 82, leaving the 82-bit remainder in code[102..183].
            for (var i = 0; i < 102; i++) if (code[i] != 0) foreach (var p in Tables.TmccPolynomial) code[i + 82 - p] ^= 1;
            Array.Copy(code, 102, tmcc, 122, 82);

            // Bits outside the stream read as 0, so interleaver reaches before the start or past
            // the end still give a defined point.
            int Bit(long i) => i >= 0 && i < bits.Length ? bits[i] : 0;
            // Each symbol carries 768 bits (384 carriers × 2), rounded up. Output runs at twice
            // the guard's rate, e.g. guard 32 gives 1088 samples.
            int symbols = (bits.Length + 767) / 768, length = 1024 + 2 * guard; var flip = 1f;
            var output = new Complex[symbols * length]; var spectrum = new Complex[1024]; var data = new int[384];
            fixed (Complex* fft = spectrum)
                for (var n = 0; n < symbols; n++)
                {
                    // Every 204 symbols starts a frame, alternating between two sync words and
                    // resetting the sign; after that a set TMCC bit inverts it.
                    if (n % 204 == 0) { at = 1; Put(n / 204 % 2 == 0 ? 0x35EE : 0xCA11, 16); flip = 1; }
                    else if (tmcc[n % 204] != 0) flip = -flip;
                    // Bin -c carries carrier c, so the forward transform acts as the inverse.
                    Array.Clear(spectrum, 0, 1024);
                    // Carrier k is a scattered pilot when k % 12 equals 3 × (n mod 4), e.g. 3, 15,
                    // 27… for n = 1. The remaining non-control carriers are data.
                    for (int k = 0, d = 0; k < 432; k++)
                    {
                        // (1240 - k) & 1023 is -(k - 216) modulo 1024, e.g. carrier 0 goes to bin
                        // 216. Pilots are boosted to 4/3.
                        spectrum[(1240 - k) & 1023].Real = 4f / 3 * Tables.PilotSign[k] * (Array.IndexOf(Tables.Tmcc, k) >= 0 ? flip : 1);
                        if (k % 12 != 3 * (n & 3) && !Tables.IsControl[k]) data[d++] = k;
                    }
                    for (var i = 0; i < 384; i++)
                    {
                        // Data carrier i is delayed by depth × (5i mod 96) symbols, e.g. 20
                        // symbols for i = 1, depth 4. Early symbols reach negative q.
                        var q = (long)(n - depth * (5 * i % 96)) * 384 + i;
                        spectrum[(1240 - data[Tables.FrequencyPermutation[i]]) & 1023] = new Complex { Real = (1 - 2 * Bit(2 * q)) * 0.70710678f, Imag = (1 - 2 * Bit(2 * q - 239)) * 0.70710678f };
                    }
                    Fourier.ForwardTransform(fft, 1024, false);
                    for (var i = 0; i < length; i++)
                    {
                        // Masking makes the first 2 × guard samples repeat the transform's tail as
                        // the cyclic prefix.
                        var t = n * length + i; var v = spectrum[(i - 2 * guard) & 1023];
                        // t counts across all symbols, so the mixing phase stays continuous.
                        // Dividing by 64 scales the transform output.
                        var phase = Math.PI * offsetHz * t / Ofdm.Rate; float c = (float)Math.Cos(phase) / 64, s = (float)Math.Sin(phase) / 64;
                        output[t] = new Complex { Real = v.Real * c - v.Imag * s, Imag = v.Real * s + v.Imag * c };
                    }
                }
            return output;
        }
    }
}
