/*
 * Checks Ofdm.Demodulate on a Transmitter signal shifted in frequency and taken from inside a
 * symbol. It expects the offset within 5 Hz and MER above 20 dB. TransportDecoder must then read
 * the TMCC parameters and deinterleave error-free soft bits. Added noise must bring MER into 10–16
 * dB, and pure noise must fail to demodulate.
 */
using System;
using System.Linq;
using System.Reflection;
using SDRSharp.Radio;
using Xunit;

namespace SDRSharp.OneSeg.Tests
{
    public class OfdmTests
    {
        [Fact]
        public void RecoversCarriersTmccAndCellsOfShiftedSignal()
        {
            var random = new Random(3);
            var bits = new byte[768 * 1400];
            for (var i = 0; i < bits.Length; i++) bits[i] = (byte)random.Next(2);
            const double shift = 3 * Ofdm.Rate / 512 + 300;
            var signal = Transmitter.Modulate(bits, 2, 2, 64, shift);
            // Half the rate by dropping every other sample, starting inside a symbol.
            var window = new Complex[Ofdm.WindowSize];
            for (var i = 0; i < window.Length; i++) window[i] = signal[2 * (i + 1000)];
            using var ofdm = new Ofdm();
            Assert.True(ofdm.Demodulate(window));
            Assert.InRange(ofdm.CarrierOffsetHz, shift - 5, shift + 5);
            Assert.True(ofdm.Mer > 20, $"MER {ofdm.Mer}");

            var decoder = new TransportDecoder();
            Assert.True(decoder.ReadTmcc(ofdm.Carriers, ofdm.Symbols));
            // RateIndex 2 matches the rate passed to Modulate; Partial must be true with one
            // segment.
            Assert.Equal((2, 2, true, 1, 1), (decoder.RateIndex, decoder.Depth, decoder.Partial, decoder.Segments, decoder.Modulation));
            var count = decoder.Deinterleave(ofdm.Carriers, ofdm.Symbols, ofdm.FirstPilotPhase, decoder.Depth);
            // The soft values are private, so they are read by reflection.
            var soft = (float[])typeof(TransportDecoder).GetField("_soft", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(decoder);
            // The soft stream starts at the first whole symbol in the window.
            int Errors(int skip) { var errors = 0; for (var i = 0; i < count; i++) if (soft[i] < 0 != (bits[skip + i] == 1)) errors++; return errors; }
            // It tries skipping 0 to 3 whole symbols of 768 bits; one alignment must have no
            // errors.
            Assert.Equal(0, Enumerable.Range(0, 4).Min(symbol => Errors(768 * symbol)));

            // A Box–Muller Gaussian; 1 - NextDouble keeps the log argument in (0, 1] so it never
            // sees 0.
            double Noise(double level) => level * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
            // Signal power 0.115 against noise 0.005: about 14 dB on the data carriers.
            for (var i = 0; i < window.Length; i++) window[i] = new Complex { Real = (float)(window[i].Real + Noise(0.05)), Imag = (float)(window[i].Imag + Noise(0.05)) };
            Assert.True(ofdm.Demodulate(window));
            Assert.InRange(ofdm.Mer, 10, 16);
            for (var i = 0; i < window.Length; i++) window[i] = new Complex { Real = (float)Noise(0.1), Imag = (float)Noise(0.1) };
            // With noise alone there is no OFDM signal, so Demodulate must answer false.
            Assert.False(ofdm.Demodulate(window));
        }
    }
}
