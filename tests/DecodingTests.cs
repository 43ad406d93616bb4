using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SDRSharp.Radio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SDRSharp.OneSeg.Tests
{
    public unsafe class DecodingTests
    {
        [Fact]
        public void SignalsItCannotDecodeEndInTheirStates()
        {
            var random = new Random(5);
            var bits = new byte[768 * 1450];
            for (var i = 0; i < bits.Length; i++) bits[i] = (byte)random.Next(2);
            DecodeState Decode(int modulation, bool breakTmcc)
            {
                var signal = Transmitter.Modulate(bits, 1, 1, 32, 0, modulation);
                var window = new Complex[Ofdm.WindowSize];
                for (var i = 0; i < window.Length; i++) window[i] = signal[2 * i];
                using var ofdm = new Ofdm();
                Assert.True(ofdm.Demodulate(window));
                // A phase flip on every TMCC carrier of one symbol in 8 breaks every TMCC frame's parity.
                if (breakTmcc) for (var n = 0; n < ofdm.Symbols; n += 8) foreach (var k in Tables.Tmcc) ofdm.Carriers[n * 432 + k].Real *= -1;
                var decoder = new TransportDecoder();
                Assert.Equal(0, decoder.Decode(ofdm));
                return decoder.State;
            }
            Assert.Equal(DecodeState.NoTmcc, Decode(1, true));
            Assert.Equal(DecodeState.Unsupported, Decode(2, false));
            // QPSK cells that no convolutional code made give no byte sync.
            Assert.Equal(DecodeState.NoFec, Decode(1, false));
        }
    }
}
