/*
 * Decodes the outer Reed–Solomon code. A static constructor fills log and antilog tables over
 * GF(256) once, and Mul and Div use them. Correct computes 16 syndromes, returns 0 when all are
 * zero, builds the error locator by Berlekamp–Massey, tests all 204 positions for its roots and
 * takes each error value by Forney, fixing at most 8 bytes.
 */
using System;

namespace SDRSharp.OneSeg
{
    // RS(204,188,d=17) over byte primitive 285 and roots 2^0..2^15.
    static class ReedSolomon
    {
        /// <summary>
        /// Twice the 255-entry cycle, so Log[a]+Log[b], at most 508, indexes directly without a
        /// modulo.
        /// </summary>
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

        /// <summary>
        /// The divisor must be nonzero; Log[0] holds no logarithm.
        /// </summary>
        static byte Div(int a, int b) => a == 0 ? (byte)0 : Exp[(Log[a] - Log[b] + 255) % 255];

        static bool Syndrome(ReadOnlySpan<byte> data, Span<byte> output)
        {
            var clean = true;
            for (var s = 0; s < 16; s++)
            {
                byte value = 0;
                // Horner's rule evaluates the codeword at α^s with data[0] as the highest power,
                // hence position 203-degree below.
                for (var i = 0; i < 204; i++) value = (byte)(Mul(value, Exp[s]) ^ data[i]);
                output[s] = value;
                clean &= value == 0;
            }
            return clean;
        }

        // Corrects a 204-byte codeword in place (Berlekamp-Massey, Chien search, Forney) and
        // answers the bytes corrected, or -1 when it cannot; then the data is left as it was.
        internal static int Correct(Span<byte> data)
        {
            Span<byte> syndrome = stackalloc byte[16], locator = stackalloc byte[17], previous = stackalloc byte[17], saved = stackalloc byte[17], values = stackalloc byte[8];
            Span<int> positions = stackalloc int[8];
            if (Syndrome(data, syndrome)) return 0;
            locator[0] = previous[0] = 1;
            int length = 0, found = 0, lastDiscrepancy = 1;
            for (int n = 0, shift = 1; n < 16; n++, shift++)
            {
                int discrepancy = syndrome[n];
                for (int i = 1; i <= length; i++) discrepancy ^= Mul(locator[i], syndrome[n - i]);
                if (discrepancy == 0) continue;
                locator.CopyTo(saved);
                for (int i = shift, factor = Div(discrepancy, lastDiscrepancy); i < 17; i++) locator[i] ^= Mul(factor, previous[i - shift]);
                // The degree grows only when 2L ≤ n, to n+1-L; the locator before this step
                // becomes the reference and shift restarts, reaching 1 on the next loop increment.
                if (2 * length > n) continue;
                length = n + 1 - length; saved.CopyTo(previous); lastDiscrepancy = discrepancy; shift = 0;
            }
            // 16 parity bytes allow at most 8 errors.
            if (length > 8) return -1;
            // Forney with first root α^0: the value is Ω(x)/(x·Λ'(x)) where Ω = SΛ mod x^16.
            Span<byte> omega = stackalloc byte[8];
            for (int i = 0; i < length; i++) for (int k = 0; k <= i; k++) omega[i] ^= Mul(syndrome[i - k], locator[k]);
            for (int degree = 0; degree < 204; degree++)
            {
                // Byte 203-degree is wrong when α^-degree is a root of the locator.
                int inverse = (255 - degree) % 255, sum = 0, odd = 0, value = 0;
                // odd gathers the odd-power terms, which in characteristic 2 equal x·Λ'(x), the
                // Forney denominator.
                for (int i = 0; i <= length; i++) { int term = Mul(locator[i], Exp[inverse * i % 255]); sum ^= term; odd ^= term * (i & 1); }
                if (sum != 0) continue;
                for (int i = 0; i < length; i++) value ^= Mul(omega[i], Exp[inverse * i % 255]);
                positions[found] = 203 - degree; values[found++] = Div(value, odd);
            }
            // Fewer roots than the locator's degree means an uncorrectable word; returning before
            // any write leaves data unchanged.
            if (found != length) return -1;
            for (int i = 0; i < found; i++) data[positions[i]] ^= values[i];
            return found;
        }
    }
}
