using System;
using System.Collections.Generic;

namespace SDRSharp.OneSeg.Tests
{
    // Channel coding of the test transmitter: TS packets to the punctured bit stream.
    static partial class Transmitter
    {
        // RS(204,188): each codeword is the packet followed by the remainder of x^16·packet by
        // g = ∏(x-α^i), i = 0..15.
        internal static byte[] Protect(byte[] packets)
        {
            var g = new byte[17]; g[0] = 1;
            for (int i = 0, root = 1; i < 16; i++, root = ReedSolomon.Mul(root, 2)) for (int j = i + 1; j > 0; j--) g[j] ^= ReedSolomon.Mul(root, g[j - 1]);
            var words = new byte[packets.Length / 188 * 204];
            for (int k = 0; k < packets.Length / 188; k++)
            {
                var word = words.AsSpan(k * 204, 204);
                packets.AsSpan(k * 188, 188).CopyTo(word);
                for (int i = 0; i < 188; i++) for (int j = 1; j <= 16; j++) word[i + j] ^= ReedSolomon.Mul(word[i], g[j]);
                packets.AsSpan(k * 188, 188).CopyTo(word);
            }
            return words;
        }

        // Packet 0 starts an OFDM frame. damage sees the codewords before energy dispersal.
        internal static byte[] Encode(byte[] packets, int rate, Action<byte[]> damage = null)
        {
            var words = Protect(packets); damage?.Invoke(words);
            int perFrame = TransportDecoder.PacketsPerFrame[rate];
            var random = new byte[perFrame * 204]; TransportDecoder.MakeRandomizer(random);
            // Energy dispersal skips the syncs but clocks over them; byte p goes to branch
            // (p-1) mod 12, 204 bytes late per branch. The extra 11 packets flush the branches.
            var stream = new byte[words.Length + 204 * 11];
            for (int p = 0; p < words.Length; p++)
                stream[p + 204 * ((p + 11) % 12)] = (byte)(p % 204 == 0 ? words[p] : words[p] ^ random[p / 204 % perFrame * 204 + p % 204 - 1]);
            return Convolve(stream, rate);
        }

        // Bits MSB first through K=7 (171 → X, 133 → Y octal, bit-reversed as the register holds
        // the newest bit in bit 0), then only the outputs the puncture pattern sends.
        internal static byte[] Convolve(byte[] bytes, int rate)
        {
            var sent = Tables.Puncture[rate]; var bits = new List<byte>();
            for (int output = 0, register = 0; output < bytes.Length * 16; output += 2)
            {
                register = (register << 1 | (bytes[output >> 4] >> 7 - (output >> 1 & 7)) & 1) & 127;
                if (Array.IndexOf(sent, output % (2 * sent.Length - 2)) >= 0) bits.Add((byte)Viterbi.Parity(register & 0x4F));
                if (Array.IndexOf(sent, (output + 1) % (2 * sent.Length - 2)) >= 0) bits.Add((byte)Viterbi.Parity(register & 0x6D));
            }
            return bits.ToArray();
        }
    }
}
