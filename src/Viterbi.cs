using System.Numerics;
using System.Runtime.CompilerServices;

namespace SDRSharp.OneSeg
{
    // Convolutional inner code, generators G1=171 and G2=133 octal, decoded with Viterbi.
    sealed class Viterbi
    {
        readonly float[] _a = new float[128];
        readonly float[] _b = new float[128];
        readonly byte[] _decisions;
        internal readonly byte[] Bits;

        internal Viterbi(int maxSteps)
        {
            Bits = new byte[maxSteps];
            _decisions = new byte[maxSteps * 8];
            for (var state = 0; state < 128; state++)
            {
                _a[state] = 1 - 2 * Parity(state & 0b1001111);
                _b[state] = 1 - 2 * Parity(state & 0b1101101);
            }
        }

        internal int Decode(float[] soft, int count, int rate, int phase) => throw new System.NotImplementedException();

        internal static int Parity(int v)
        {
            v ^= v >> 4;
            v ^= v >> 2;
            v ^= v >> 1;
            return v & 1;
        }
    }
}
