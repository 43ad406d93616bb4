/*
 * End-to-end tests. The first loads the plug-in into the stub SharpControl and feeds Transmitter
 * IQ through control.Process in chunks. It checks the decoder state after every hop and that UDP
 * and the recording file carry the same packets. The second demodulates signals the decoder cannot
 * use and checks each ends in its own state with no packets. The assembly attribute makes all
 * tests run one after another.
 */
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
        public void DecodesOffCentreIqToUdpAndRecordingWithStatusInThePanel()
        {
            // Rate index 1 is 2/3 in the panel's RateNames.
            const int rate = 1, ppm = 100;
            var (control, plugin, processor) = PluginTests.Load();
            // The source runs 100 ppm fast; the panel's correction brings it back to 2 × 507936.5 Hz.
            control.SampleRate = 2 * Ofdm.Rate / (1 + ppm * 1e-6);
            // The channel sits 150 kHz above the centre, matching the 150_000 offset given to
            // Modulate.
            control.CenterFrequency = 473_000_000; control.Frequency = 473_150_000;
            var panel = (ProcessorPanel)plugin.Gui;
            // The second NumericUpDown is the PPM box, since the port box was added first.
            // UpdateStatus is then needed to hand the value to the processor.
            PluginTests.Panel<NumericUpDown>(plugin)[1].Value = ppm;
            panel.UpdateStatus();
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveBufferSize = 1 << 20 };
            // Port 0 lets the system choose a free port, which is read back for the processor.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            processor.Port = ((IPEndPoint)socket.LocalEndPoint).Port;
            processor.RecordingPath = Path.GetTempFileName();
            processor.Enabled = true;

            var sent = TransportOutputTests.Stream(650, 2);
            var iq = Transmitter.Modulate(Transmitter.Encode(sent, rate), rate, 2, 64, 150_000);
            var fed = 0;
            // Feeds up to the given sample and waits until the worker has decoded a window, so the ring never overflows.
            DecoderStatus Feed(int end, DecodeState awaited)
            {
                var last = processor.Status;
                // fixed pins the array for the pointer; samples go in 8192 at a time, with a
                // shorter last chunk.
                fixed (Complex* samples = iq) for (; fed < end; fed += 8192) control.Process(samples + fed, Math.Min(8192, end - fed));
                // It polls for up to 600 × 50 ms = 30 s, until a new status object with the
                // awaited state appears.
                for (var wait = 0; wait < 600 && (processor.Status == last || processor.Status.State != awaited); wait++) Thread.Sleep(50);
                return processor.Status;
            }
            // The hop is doubled because the source rate is about twice Ofdm.Rate.
            var hop = 2 * Ofdm.HopSize;
            for (var end = 2 * hop; end <= iq.Length; end += hop) Assert.Equal(DecodeState.Receiving, Feed(end, DecodeState.Receiving).State);
            Assert.Equal(0, processor.DroppedBlocks);
            // Uncorrected, the sample clock drifts through the window and MER falls to about 11 dB.
            Assert.True(processor.Status.Mer > 30, "MER " + processor.Status.Mer);
            panel.UpdateStatus();
            // The status label is the last Label the panel added.
            Assert.Contains("受信中", PluginTests.Panel<Label>(plugin).Last().Text);
            Assert.Contains("パケット " + processor.Status.Packets, PluginTests.Panel<Label>(plugin).Last().Text);
            // A retune restarts collection.
            control.Frequency += 1000;
            panel.UpdateStatus();
            Assert.Equal(DecodeState.Collecting, Feed(fed + 8192, DecodeState.Collecting).State);
            var packets = processor.Status.Packets;
            plugin.Close();

            // The pause lets the last datagrams reach the socket before it is read.
            Thread.Sleep(100);
            var received = TransportOutputTests.Receive(socket);
            // Everything sent over UDP must equal the recording file byte for byte.
            Assert.Equal(File.ReadAllBytes(processor.RecordingPath), received);
            Assert.Equal(packets, TransportOutputTests.AssertDelivered(sent, received));
            Assert.True(packets > 500, packets + " packets");
            File.Delete(processor.RecordingPath);
        }

        [Fact]
        public void SignalsItCannotDecodeEndInTheirStates()
        {
            var random = new Random(5);
            // 768 bits fill one symbol's 384 two-bit cells; 1450 symbols are generated.
            var bits = new byte[768 * 1450];
            for (var i = 0; i < bits.Length; i++) bits[i] = (byte)random.Next(2);
            DecodeState Decode(int modulation, bool breakTmcc)
            {
                var signal = Transmitter.Modulate(bits, 1, 1, 32, 0, modulation);
                var window = new Complex[Ofdm.WindowSize];
                // Every other sample is kept, halving the rate into one demodulation window.
                for (var i = 0; i < window.Length; i++) window[i] = signal[2 * i];
                using var ofdm = new Ofdm();
                Assert.True(ofdm.Demodulate(window));
                // A phase flip on every TMCC carrier of one symbol in 8 breaks every TMCC frame's parity.
                if (breakTmcc) for (var n = 0; n < ofdm.Symbols; n += 8) foreach (var k in Tables.Tmcc) ofdm.Carriers[n * 432 + k].Real *= -1;
                var decoder = new TransportDecoder();
                // Every one of these signals must give zero packets while setting State.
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
