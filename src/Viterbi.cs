/*
 * Decodes the punctured convolutional code. The constructor tabulates each 7-bit state's output
 * sign for both generators; Decode walks the sent X/Y positions from Tables.Puncture, runs
 * add-compare-select over 64 states with integer metrics, stores one decision bit per state per
 * step and finally traces back into Bits. maxSteps must cover the steps any call produces.
 */
namespace SDRSharp.OneSeg
{
    // Convolutional inner code, generators G1=171 and G2=133 octal, decoded with Viterbi.
    sealed class Viterbi
    {
        readonly float[] _signX = new float[128];
        readonly float[] _signY = new float[128];
        readonly byte[] _decisions;
        internal readonly byte[] Bits;

        internal Viterbi(int maxSteps)
        {
            Bits = new byte[maxSteps];
            // 8 bytes per step hold the 64 decision bits.
            _decisions = new byte[maxSteps * 8];
            for (var state = 0; state < 128; state++)
            {
                // ±1: parity 0 gives +1, parity 1 gives -1.
                _signX[state] = 1 - 2 * Parity(state & 0b1001111);
                _signY[state] = 1 - 2 * Parity(state & 0b1101101);
            }
        }

        // Depunctures from the phase-th sent output of a period and traces back from the best
        // state; answers the number of bits in Bits. The state holds the newest bit in bit 0, as
        // the bit-reversed masks above expect.
        internal unsafe int Decode(float[] soft, int count, int rate, int phase)
        {
            int[] sent = Tables.Puncture[rate];
            // X sits on even positions and Y on the next odd one; position advances a pair per
            // step and wraps at period, and mask marks each position that is sent.
            int period = 2 * sent.Length - 2, first = sent[phase], mask = 0, steps = 0;
            foreach (int output in sent) mask |= 1 << output;
            // Integer metrics let add-compare-select run without jumps: -1 in negate flips the
            // sign of X or Y for state 2j.
            int* metrics = stackalloc int[64], next = stackalloc int[64], negate = stackalloc int[64];
            for (int j = 0; j < 32; j++) { negate[2 * j] = _signX[2 * j] < 0 ? -1 : 0; negate[2 * j + 1] = _signY[2 * j] < 0 ? -1 : 0; }
            fixed (byte* decisions = _decisions)
                for (int position = first & ~1, i = 0; i < count; position = (position + 2) % period, steps++)
                {
                    // Soft values are about ±1. Punctured outputs, the X before a stream that
                    // starts on Y and values past the end count as 0.
                    int x = (mask >> position & 1) != 0 && (steps > 0 || (first & 1) == 0) ? (int)(soft[i++] * 1024) : 0;
                    int y = (mask >> position + 1 & 1) != 0 && i < count ? (int)(soft[i++] * 1024) : 0;
                    // Subtracting state 0's metric every step keeps the integers from growing
                    // without bound.
                    int floor = metrics[0]; ulong bits = 0;
                    for (int j = 0; j < 32; j++)
                    {
                        // States 2j and 2j+1 come from j or j+32 (decision 1). Bits 0 and 6 are in
                        // both generators, so the four branches are ±branch.
                        int branch = (x ^ negate[2 * j]) - negate[2 * j] + (y ^ negate[2 * j + 1]) - negate[2 * j + 1];
                        int low = metrics[j] - floor, high = metrics[j + 32] - floor, even = high - low - 2 * branch, odd = high - low + 2 * branch;
                        // even & even>>31 is even when negative, else 0, so next[2j] = max(high -
                        // branch, low + branch) without a jump; high 5, low 3, branch 2 gives
                        // max(3, 5) = 5 with decision 0.
                        next[2 * j] = high - branch - (even & even >> 31); next[2 * j + 1] = high + branch - (odd & odd >> 31);
                        bits |= (ulong)((even >> 31) + 1 | ((odd >> 31) + 1) << 1) << 2 * j;
                    }
                    *(ulong*)(decisions + steps * 8) = bits;
                    var swap = metrics; metrics = next; next = swap;
                }
            int state = 0;
            // The highest metric wins, since agreeing soft values add to a path.
            for (int s = 1; s < 64; s++) if (metrics[s] > metrics[state]) state = s;
            // The decided bit is bit 0; the predecessor shifts it out and takes the decision bit
            // into bit 5, read from byte state>>3, bit state&7.
            for (int t = steps - 1; t >= 0; t--) { Bits[t] = (byte)(state & 1); state = (state >> 1) | (_decisions[t * 8 + (state >> 3)] >> (state & 7) & 1) << 5; }
            return steps;
        }

        internal static int Parity(int v)
        {
            // Folding by 4, 2 and 1 covers 8 bits, enough for 7-bit states.
            v ^= v >> 4;
            v ^= v >> 2;
            v ^= v >> 1;
            return v & 1;
        }
    }
}
