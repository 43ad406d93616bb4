/*
 * Holds the fixed carrier maps and sequences that both the decoder and the test transmitter read:
 * TMCC and auxiliary-channel positions, the frequency-interleaver permutation, the puncturing
 * patterns and the scattered-pilot signs. IsControl and PilotSign are empty when declared. The
 * static constructor fills them on the first use of the class, so every reader sees them complete.
 */
namespace SDRSharp.OneSeg
{
    // ISDB-T mode 3, segment 0, coherent modulation: carrier indices 0..431 of the segment.
    static class Tables
    {
        // Generator exponents of the shortened (184,102) difference-set code that protects TMCC.
        internal static readonly int[] TmccPolynomial = { 82, 77, 76, 71, 67, 66, 56, 52, 48, 40, 36, 34, 24, 22, 18, 10, 4, 0 };
        /// <summary>
        /// These TMCC carrier indices are also marked in IsControl by the static constructor.
        /// </summary>
        internal static readonly int[] Tmcc = { 101, 131, 286, 349 };
        static readonly int[] AuxiliaryChannel = { 7, 89, 206, 209, 226, 244, 377, 407 };
        /// <summary>
        /// Once filled, exactly twelve entries are true: the four TMCC and eight auxiliary-channel
        /// carriers. The tests check this in ascending order.
        /// </summary>
        internal static readonly bool[] IsControl = new bool[432];

        // Cell i of the frequency interleaver is held by data carrier FrequencyPermutation[i].
        internal static readonly int[] FrequencyPermutation =
        {
            62, 13, 371, 11, 285, 336, 365, 220, 226, 92, 56, 46, 120, 175, 298, 352, 172, 235, 53, 164, 368, 187, 125, 82, 5, 45, 173, 258, 135, 182, 141, 273,
            126, 264, 286, 88, 233, 61, 249, 367, 310, 179, 155, 57, 123, 208, 14, 227, 100, 311, 205, 79, 184, 185, 328, 77, 115, 277, 112, 20, 199, 178, 143, 152,
            215, 204, 139, 234, 358, 192, 309, 183, 81, 129, 256, 314, 101, 43, 97, 324, 142, 157, 90, 214, 102, 29, 303, 363, 261, 31, 22, 52, 305, 301, 293, 177,
            116, 296, 85, 196, 191, 114, 58, 198, 16, 167, 145, 119, 245, 113, 295, 193, 232, 17, 108, 283, 246, 64, 237, 189, 128, 373, 302, 320, 239, 335, 356, 39,
            347, 351, 73, 158, 276, 243, 99, 38, 287, 3, 330, 153, 315, 117, 289, 213, 210, 149, 383, 337, 339, 151, 241, 321, 217, 30, 334, 161, 322, 49, 176, 359,
            12, 346, 60, 28, 229, 265, 288, 225, 382, 59, 181, 170, 319, 341, 86, 251, 133, 344, 361, 109, 44, 369, 268, 257, 323, 55, 317, 381, 121, 360, 260, 275,
            190, 19, 63, 18, 248, 9, 240, 211, 150, 230, 332, 231, 71, 255, 350, 355, 83, 87, 154, 218, 138, 269, 348, 130, 160, 278, 377, 216, 236, 308, 223, 254,
            25, 98, 300, 201, 137, 219, 36, 325, 124, 66, 353, 169, 21, 35, 107, 50, 106, 333, 326, 262, 252, 271, 263, 372, 136, 0, 366, 206, 159, 122, 188, 6,
            284, 96, 26, 200, 197, 186, 345, 340, 349, 103, 84, 228, 212, 2, 67, 318, 1, 74, 342, 166, 194, 33, 68, 267, 111, 118, 140, 195, 105, 202, 291, 259,
            23, 171, 65, 281, 24, 165, 8, 94, 222, 331, 34, 238, 364, 376, 266, 89, 80, 253, 163, 280, 247, 4, 362, 379, 290, 279, 54, 78, 180, 72, 316, 282,
            131, 207, 343, 370, 306, 221, 132, 7, 148, 299, 168, 224, 48, 47, 357, 313, 75, 104, 70, 147, 40, 110, 374, 69, 146, 37, 375, 354, 174, 41, 32, 304,
            307, 312, 15, 272, 134, 242, 203, 209, 380, 162, 297, 327, 10, 93, 42, 250, 156, 338, 292, 144, 378, 294, 329, 127, 270, 76, 95, 91, 244, 274, 27, 51
        };

        // Mother-code outputs sent in one puncturing period (2k: X of bit k, 2k+1: Y of bit k)
        // for rates 1/2, 2/3, 3/4, 5/6 and 7/8.
        internal static readonly int[][] Puncture =
        {
            new[] { 0, 1 },
            new[] { 0, 1, 3 },
            new[] { 0, 1, 3, 4 },
            new[] { 0, 1, 3, 4, 7, 8 },
            new[] { 0, 1, 3, 5, 7, 8, 11, 12 },
        };

        // Scattered-pilot sign of each carrier: the x^11+x^9+1 sequence at segment 0's start, w=1 → -1.
        internal static readonly float[] PilotSign = new float[432];

        static Tables()
        {
            // The order between the two loops does not matter, because the index sets do not
            // overlap.
            foreach (var carrier in Tmcc) IsControl[carrier] = true;
            foreach (var carrier in AuxiliaryChannel) IsControl[carrier] = true;
            // An 11-bit register from the given start state. Each step takes bit 10 as output,
            // XORs bits 8 and 10 into bit 0, and masks back to 11 bits.
            for (int k = 0, state = 0b11010000100; k < 432; k++)
            {
                // This maps register bit 0 to +1 and bit 1 to -1. The start state has bit 10 set,
                // so PilotSign[0] is -1. After one shift (new bit 1^0 = 1) bit 10 is again 1, so
                // PilotSign[1] is -1 too.
                PilotSign[k] = 1 - 2 * ((state >> 10) & 1);
                state = ((state << 1) | (((state >> 8) ^ (state >> 10)) & 1)) & 2047;
            }
        }
    }
}
