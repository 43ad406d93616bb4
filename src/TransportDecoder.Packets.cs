using System;

namespace SDRSharp.OneSeg
{
    sealed partial class TransportDecoder
    {
        internal static readonly int[] PacketsPerFrame = { 48, 64, 72, 80, 84 };

        void DecodePackets(int byteCount, int sync)
        {
            if (_random[0] == 0) MakeRandomizer(_random);
            int perFrame = PacketsPerFrame[RateIndex], packets = (byteCount - sync - 1 - 204 * 11) / 204, phase = -1;
            // Branch j was sent 17*j cells (204*j bytes) late; block k starts after the k-th sync.
            for (int i = 0; i < packets * 204; i++) _deinterleaved[i] = _bytes[sync + 1 + i + 204 * (i % 12)];
            Span<byte> block = stackalloc byte[204];
            // Only the right frame phase descrambles a packet into a clean codeword.
            for (int packet = 0; packet < Math.Min(packets, 12) && phase < 0; packet++)
                for (int trial = 0; trial < perFrame && phase < 0; trial++) { Descramble(packet, trial, perFrame, block); if (ReedSolomon.Correct(block) == 0) phase = trial; }
            if (phase < 0) { BadPackets = packets; return; }
            for (int packet = 0; packet < packets; packet++)
            {
                Descramble(packet, phase, perFrame, block);
                int corrected = ReedSolomon.Correct(block);
                if (corrected < 0) { BadPackets++; block[1] |= 0x80; } else CorrectedBytes += corrected;
                block.Slice(0, 188).CopyTo(Output.AsSpan(OutputCount)); OutputCount += 188;
            }
        }
    }
}
