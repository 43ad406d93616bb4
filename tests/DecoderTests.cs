/*
 * Unit tests of the decoding stages against the test Transmitter. The first decodes 200 packets at
 * every code rate through TransportDecoder, with injected byte errors. The second holds the shared
 * tables and field arithmetic to fixed reference values. The third runs the Viterbi decoder from
 * every puncture phase. Packets and Soft build the inputs: random transport packets and noisy soft
 * bits with a sign error every thousand values.
 */
using System;
using System.Linq;
using Xunit;

namespace SDRSharp.OneSeg.Tests
{
    public class DecoderTests
    {
        static byte[] Packets(int count, Random random)
        {
            var packets = new byte[count * 188]; random.NextBytes(packets);
            // Each packet gets sync byte 0x47 and has the top three bits of byte 1 cleared, so the
            // 0x80 flag checked later starts clear. Byte 3 becomes 0x10 | (k & 15), a 4-bit
            // counter.
            for (int k = 0; k < count; k++) { packets[k * 188] = 0x47; packets[k * 188 + 1] &= 0x1f; packets[k * 188 + 3] = (byte)(0x10 | k & 15); }
            return packets;
        }

        // bit 0 → +1 with noise of ±.25, every 1000th value inverted; the first drop values are cut.
        static float[] Soft(byte[] bits, int drop, Random random) =>
            bits.Skip(drop).Select((bit, i) => (float)((1 - 2 * bit) * (i % 1000 == 999 ? -1 : 1) + (random.NextDouble() - .5) / 2)).ToArray();

        [Theory]
        [InlineData(0, 2)]
        [InlineData(1, 1)]
        [InlineData(2, 3)]
        [InlineData(3, 5)]
        [InlineData(4, 7)]
        public void PacketsComeThroughEveryRateWithByteErrorsMarkedBeyondEight(int rate, int drop)
        {
            var random = new Random(rate);
            var packets = Packets(200, random);
            // Packet 20 gets 8 byte errors (the last parity byte among them), packet 30 gets 9. Syncs
            // stay: the decoder takes a codeword's sync from the next packet.
            var soft = Soft(Transmitter.Encode(packets, rate, words => { for (int i = 0; i < 8; i++) words[20 * 204 + 7 + i * 28] ^= (byte)(i + 1); for (int i = 0; i < 9; i++) words[30 * 204 + 1 + i * 22] ^= 0x5a; }), drop, random);
            var decoder = new TransportDecoder();
            int count = decoder.DecodeSoftForTest(soft, soft.Length, rate);
            // Up to ten packets may be lost while the decoder finds sync after the dropped soft
            // values.
            Assert.True(count >= 188 * 190, $"{count / 188} packets");
            var output = decoder.Output.AsSpan(0, count).ToArray();
            // The output starts wherever sync was found, so the test locates which sent packet
            // came out first.
            int first = Enumerable.Range(0, 200).First(k => packets.AsSpan(k * 188, 188).SequenceEqual(output.AsSpan(0, 188)));
            int bad = (30 - first) * 188;
            // The uncorrectable packet must carry the 0x80 flag in byte 1. It is then overwritten
            // with the sent packet so the whole stream can be compared.
            Assert.Equal(0x80, output[bad + 1] & 0x80);
            Array.Copy(packets, 30 * 188, output, bad, 188);
            Assert.Equal(packets.AsSpan(first * 188, count).ToArray(), output);
            // Exactly one packet stays bad, and only packet 20's eight bytes count as corrected.
            Assert.Equal(1, decoder.BadPackets);
            Assert.Equal(8, decoder.CorrectedBytes);
        }

        // The test transmitter shares these tables with the decoder, so they are held to the standard here.
        [Fact]
        public void TablesAreTheStandards()
        {
            // Weighting each cell by its position makes the sum change when two entries swap.
            // Together with 384 distinct values this pins the whole permutation.
            Assert.Equal(14_238_976L, Tables.FrequencyPermutation.Select((cell, i) => (long)cell * (i + 1)).Sum());
            Assert.Equal(384, Tables.FrequencyPermutation.Distinct().Count());
            Assert.Equal("110100001001001001011011", string.Concat(Tables.PilotSign.Take(24).Select(sign => sign < 0 ? '1' : '0')));
            // IsControl must be exactly the union of the TMCC and auxiliary carriers.
            Assert.Equal(new[] { 7, 89, 101, 131, 206, 209, 226, 244, 286, 349, 377, 407 }, Enumerable.Range(0, 432).Where(k => Tables.IsControl[k]));
            Assert.Equal(new[] { 101, 131, 286, 349 }, Tables.Tmcc);
            Assert.Equal(new[] { 82, 77, 76, 71, 67, 66, 56, 52, 48, 40, 36, 34, 24, 22, 18, 10, 4, 0 }, Tables.TmccPolynomial);
            // Puncturing as X/Y patterns per input bit: 1/2, 2/3, 3/4, 5/6, 7/8.
            string[][] patterns = { new[] { "1", "1" }, new[] { "10", "11" }, new[] { "101", "110" }, new[] { "10101", "11010" }, new[] { "1000101", "1111010" } };
            for (var rate = 0; rate < 5; rate++)
            {
                // Output o is read as pattern[o & 1][o / 2]. For 2/3, "10" and "11" give X0 = 1,
                // Y0 = 1, X1 = 0, Y1 = 1, so the expected list is {0, 1, 3}.
                var sent = Enumerable.Range(0, 2 * patterns[rate][0].Length).Where(output => patterns[rate][output & 1][output / 2] == '1');
                Assert.Equal(sent, Tables.Puncture[rate]);
                // 384 cells of 2 bits in 204 symbols carry this many 204-byte packets.
                Assert.Equal(384 * 204 * 2 * patterns[rate][0].Length / sent.Count() / 1632, TransportDecoder.PacketsPerFrame[rate]);
            }
            // 0x80·2 overflows to 0x100 and is reduced by 0x11d to 0x1d, which checks the field
            // polynomial.
            Assert.Equal(0x1d, ReedSolomon.Mul(0x80, 2));
            var random = new byte[6];
            TransportDecoder.MakeRandomizer(random);
            Assert.Equal(new byte[] { 0x03, 0xf6, 0x08, 0x34, 0x30, 0xb8 }, random);
        }

        [Fact]
        public void ViterbiDecodesFromEveryPuncturePhase()
        {
            var random = new Random(1); var bytes = new byte[4000]; random.NextBytes(bytes);
            // Bits are unpacked most significant first, matching what Viterbi.Bits is compared
            // with.
            var expected = bytes.SelectMany(value => Enumerable.Range(0, 8).Select(k => (byte)(value >> 7 - k & 1))).ToArray();
            var viterbi = new Viterbi(64000);
            for (int rate = 0; rate < 5; rate++)
            {
                var bits = Transmitter.Convolve(bytes, rate);
                for (int phase = 0; phase < Tables.Puncture[rate].Length; phase++)
                {
                    var soft = Soft(bits, phase, random);
                    // The decoder starts at the mother-code bit of the first output kept. At 3/4
                    // phase 2, output 3 belongs to bit 1, so 32000 - 1 bits are expected.
                    int count = viterbi.Decode(soft, soft.Length, rate, phase), start = Tables.Puncture[rate][phase] / 2;
                    Assert.Equal(32000 - start, count);
                    // The unterminated end may differ.
                    Assert.True(expected.AsSpan(start, count - 32).SequenceEqual(viterbi.Bits.AsSpan(0, count - 32)), $"rate {rate} phase {phase}");
                }
            }
        }
    }
}
