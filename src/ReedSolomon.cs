using System;
using System.Numerics;

namespace SDRSharp.OneSeg
{
    // RS(204,188,d=17) over byte primitive 285 and roots 2^0..2^15.
    static class ReedSolomon
    {
        static readonly byte[] Exp = new byte[510];
        static readonly byte[] Log = new byte[256];

        static ReedSolomon()
        {
            var x = 1;
            for (var i = 0; i < 255; i++)
            {
                Exp[i] = (byte)x;
                Log[x] = (byte)i;
                x <<= 1;
                if ((x & 256) != 0) x ^= 285;
            }
            for (var i = 255; i < 510; i++) Exp[i] = Exp[i - 255];
        }

        internal static byte Mul(int a, int b) => (a == 0 || b == 0) ? (byte)0 : Exp[Log[a] + Log[b]];

        static byte Div(int a, int b) => a == 0 ? (byte)0 : Exp[(Log[a] - Log[b] + 255) % 255];

        static bool Syndrome(ReadOnlySpan<byte> data, Span<byte> output)
        {
            var clean = true;
            for (var s = 0; s < 16; s++)
            {
                byte value = 0;
                for (var i = 0; i < 204; i++) value = (byte)(Mul(value, Exp[s]) ^ data[i]);
                output[s] = value;
                clean &= value == 0;
            }
            return clean;
        }
    }
}
