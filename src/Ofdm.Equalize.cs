using System;
using SDRSharp.Radio;

namespace SDRSharp.OneSeg
{
    sealed partial class Ofdm
    {
        // Channel at carriers 0, 3, ..., 429 of every symbol.
        readonly Complex[] _channel = new Complex[MaxSymbols * 144];

        bool Equalize()
        {
            // A pilot and the next symbol's pilot 3 carriers up see nearly the same channel, so
            // their products, signed by the pilot pattern, add up for the right offset and phase
            // only. Summing per symbol mod 4 first keeps the search cheap.
            double[] re = new double[4 * FftSize], im = new double[4 * FftSize], size = new double[4 * FftSize];
            for (var n = 0; n + 1 < Symbols; n++)
                for (var b = 0; b < FftSize; b++)
                {
                    Complex x = _spectra[n * FftSize + b], y = _spectra[(n + 1) * FftSize + ((b + 3) & (FftSize - 1))];
                    double r = x.Real * y.Real + x.Imag * y.Imag, i = x.Imag * y.Real - x.Real * y.Imag;
                    var at = (n & 3) * FftSize + b;
                    re[at] += r; im[at] += i; size[at] += Math.Sqrt(r * r + i * i);
                }
            for (var offset = -40; offset <= 40; offset++)
                for (var phase = 0; phase < 4; phase++)
                {
                    double sr = 0, si = 0, total = 1e-30;
                    for (var r = 0; r < 4; r++)
                        for (var k = 3 * ((phase + r) & 3); k + 3 < 432; k += 12)
                        {
                            var at = r * FftSize + Bin(k, offset); var sign = Tables.PilotSign[k] * Tables.PilotSign[k + 3];
                            sr += sign * re[at]; si += sign * im[at]; total += size[at];
                        }
                    var score = Math.Sqrt(sr * sr + si * si) / total;
                    if (score > PilotScore) { PilotScore = score; IntegerOffset = offset; FirstPilotPhase = phase; }
                }
            if (PilotScore < 0.2) return false;
            CarrierOffsetHz += IntegerOffset * Rate / FftSize;

            // The integer offset turns each symbol by offset*Guard/FftSize cycles more than the last.
            var turn = -2 * Math.PI * IntegerOffset * Guard / FftSize;
            for (var n = 0; n < Symbols; n++)
            {
                float c = (float)Math.Cos(turn * n), s = (float)Math.Sin(turn * n);
                for (var k = 3 * ((FirstPilotPhase + n) & 3); k < 432; k += 12)
                {
                    var x = _spectra[n * FftSize + Bin(k, IntegerOffset)]; var g = 0.75f * Tables.PilotSign[k];
                    _channel[n * 144 + k / 3] = new Complex { Real = g * (x.Real * c - x.Imag * s), Imag = g * (x.Real * s + x.Imag * c) };
                }
            }
            // In time: each pilot carrier between its pilots 4 symbols apart, held at the ends.
            for (var j = 0; j < 144; j++)
                for (var n = 0; n < Symbols; n++)
                {
                    var a = n - ((n - j + FirstPilotPhase) & 3); var b = a + 4;
                    if (a == n) continue;
                    if (a < 0) a = b; if (b >= Symbols) b = a;
                    var t = (n - a) / 4f; Complex p = _channel[a * 144 + j], q = _channel[b * 144 + j];
                    _channel[n * 144 + j] = new Complex { Real = p.Real + t * (q.Real - p.Real), Imag = p.Imag + t * (q.Imag - p.Imag) };
                }
            // In frequency, then equalise; MER from the data carriers' distance to QPSK points.
            double error = 1e-30; var count = 0;
            for (var n = 0; n < Symbols; n++)
            {
                float c = (float)Math.Cos(turn * n), s = (float)Math.Sin(turn * n);
                var pilot = 3 * ((FirstPilotPhase + n) & 3);
                for (var k = 0; k < 432; k++)
                {
                    var j = Math.Min(k / 3, 142); var t = (k - 3 * j) / 3f;
                    Complex p = _channel[n * 144 + j], q = _channel[n * 144 + j + 1], x = _spectra[n * FftSize + Bin(k, IntegerOffset)];
                    float hr = p.Real + t * (q.Real - p.Real), hi = p.Imag + t * (q.Imag - p.Imag), xr = x.Real * c - x.Imag * s, xi = x.Real * s + x.Imag * c;
                    var scale = 1 / (hr * hr + hi * hi + 1e-30f);
                    var v = new Complex { Real = (xr * hr + xi * hi) * scale, Imag = (xi * hr - xr * hi) * scale };
                    Carriers[n * 432 + k] = v;
                    if (k % 12 == pilot || Tables.IsControl[k]) continue;
                    double dr = Math.Abs(v.Real) - 0.70710678, di = Math.Abs(v.Imag) - 0.70710678;
                    error += dr * dr + di * di; count++;
                }
            }
            Mer = 10 * Math.Log10(count / error);
            return true;
        }
    }
}
