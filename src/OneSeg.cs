/*
 * Recovers transport-stream packets from demodulated OFDM carriers and forwards them.
 * TransportDecoder reads control bits from the phase change of control carriers between symbols.
 * It accepts only a partial-reception frame with one segment and supported parameters. It then
 * drops pilots, undoes the frequency and time interleaving into soft values, and Viterbi-decodes
 * them. It searches for the puncture phase and bit offset that put 0x47 bytes 204 bytes apart,
 * then passes the aligned bytes to DecodePackets. The winning phase and rate are kept for the next
 * call. TransportOutput takes each batch of 188-byte packets, skips those repeated from the
 * previous batch, and learns a program from its PMT. It sends the packets, led by a PAT it builds
 * itself, to a loopback UDP port and an optional file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SDRSharp.Radio;

namespace SDRSharp.OneSeg
{
    enum DecodeState { Waiting, Collecting, NoOfdm, NoTmcc, Unsupported, NoFec, Receiving, Stopped, Failed }

    sealed partial class TransportDecoder
    {
        /// <summary>
        /// One differential bit per OFDM symbol; index 0 is never written because symbol 0 has no
        /// predecessor.
        /// </summary>
        readonly byte[] _tmcc = new byte[Ofdm.MaxSymbols];
        /// <summary>
        /// Each symbol's 384 data carriers, in symbol-major order: first after removing pilots and
        /// control carriers and undoing the frequency permutation, then after the time
        /// deinterleave.
        /// </summary>
        readonly Complex[] _frequency = new Complex[384 * Ofdm.MaxSymbols], _time = new Complex[384 * Ofdm.MaxSymbols];
        /// <summary>
        /// Two soft values per data carrier, taken from the real and imaginary parts and clamped to
        /// ±2.
        /// </summary>
        readonly float[] _soft = new float[2 * 384 * Ofdm.MaxSymbols];
        readonly Viterbi _viterbi = new Viterbi(2 * 384 * Ofdm.MaxSymbols);
        readonly byte[] _packed = new byte[2 * 384 * Ofdm.MaxSymbols / 8], _bytes = new byte[2 * 384 * Ofdm.MaxSymbols / 8], _deinterleaved = new byte[2 * 384 * Ofdm.MaxSymbols / 8];
        /// <summary>
        /// Room for 84 packets of 204 bytes; Descramble reads it modulo perFrame packets.
        /// </summary>
        readonly byte[] _random = new byte[84 * 204];
        internal readonly byte[] Output = new byte[2 * 384 * Ofdm.MaxSymbols / 8];
        /// <summary>
        /// Puncture phase and rate of the last successful lock, tried first by DecodeSoft; -1 means
        /// nothing is cached.
        /// </summary>
        int _lastPhase = -1, _lastRate = -1;
        internal int RateIndex, Depth, Modulation, Segments, OutputCount, BadPackets, CorrectedBytes;
        internal bool Partial;
        internal double ByteSync;
        internal DecodeState State;

        internal void Reset() { _lastPhase = _lastRate = -1; OutputCount = 0; }

        /// <summary>
        /// Reads length bits MSB first, e.g. bits 1,0,1 give 5.
        /// </summary>
        static int Field(ReadOnlySpan<byte> bits, int start, int length) { int value = 0; for (int i = 0; i < length; i++) value = (value << 1) | bits[start + i]; return value; }

        /// <summary>
        /// Treats frame bits 20..203 as a polynomial over GF(2). The first 102 bits are divided by
        /// the taps in Tables.TmccPolynomial, and the frame is valid only when the trailing 82 bits
        /// end up all zero.
        /// </summary>
        internal static bool ValidTmcc(ReadOnlySpan<byte> frame)
        {
            Span<byte> data = stackalloc byte[184];
            frame.Slice(20, 184).CopyTo(data);
            for (int i = 0; i < 102; i++) if (data[i] != 0) foreach (int p in Tables.TmccPolynomial) data[i + 82 - p] ^= 1;
            for (int i = 102; i < 184; i++) if (data[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// The bit for each symbol is 1 when the summed dot product of each control carrier with
        /// the same carrier one symbol earlier is negative, i.e. the phase flipped. Carriers are
        /// strided 432 per symbol. The first 204-bit window that holds a sync word in bits 1..16
        /// and passes ValidTmcc sets the parameter fields.
        /// </summary>
        internal bool ReadTmcc(Complex[] carriers, int symbols)
        {
            for (int symbol = 1; symbol < symbols; symbol++)
            {
                var sum = 0d;
                foreach (int index in Tables.Tmcc) { var value = carriers[symbol * 432 + index]; var previous = carriers[(symbol - 1) * 432 + index]; sum += value.Real * previous.Real + value.Imag * previous.Imag; }
                _tmcc[symbol] = (byte)(sum < 0 ? 1 : 0);
            }
            for (int start = 1; start + 204 <= symbols; start++)
            {
                // The two accepted 16-bit words are bitwise complements.
                if (Field(_tmcc, start + 1, 16) is not 0x35EE and not 0xCA11) continue;
                Span<byte> frame = _tmcc.AsSpan(start, 204);
                if (!ValidTmcc(frame)) continue;
                Modulation = Field(frame, 28, 3);
                RateIndex = Field(frame, 31, 3);
                int depth = Field(frame, 34, 3);
                // Maps the 3-bit code 0,1,2,3 to depth 0,1,2,4 (e.g. 3 gives 1<<2 = 4). Codes 4
                // and above give -1, which Decode rejects.
                Depth = depth < 4 ? depth == 0 ? 0 : 1 << (depth - 1) : -1;
                Segments = Field(frame, 37, 4);
                Partial = frame[27] != 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the packet count from DecodeSoft. State advances NoTmcc, Unsupported, NoFec,
        /// Receiving as each stage passes.
        /// </summary>
        internal int Decode(Ofdm ofdm)
        {
            OutputCount = BadPackets = CorrectedBytes = 0; ByteSync = 0; State = DecodeState.NoTmcc;
            if (!ReadTmcc(ofdm.Carriers, ofdm.Symbols)) return 0;
            if (!Partial || Segments != 1 || Modulation != 1 || RateIndex > 4 || Depth < 0) { State = DecodeState.Unsupported; return 0; }
            int count = Deinterleave(ofdm.Carriers, ofdm.Symbols, ofdm.FirstPilotPhase, Depth);
            return DecodeSoft(count);
        }

        /// <summary>
        /// Pilots sit where i % 12 equals a position that moves by 3 carriers each symbol. For
        /// example, firstPhase 1 and symbol 2 give (3 &amp; 3) * 3 = 9, so carriers 9, 21, … are
        /// skipped. Exactly 384 data carriers must remain, or it throws.
        /// </summary>
        internal int Deinterleave(Complex[] carriers, int symbols, int firstPhase, int depth)
        {
            Span<int> data = stackalloc int[384];
            for (int symbol = 0; symbol < symbols; symbol++)
            {
                int pilot = 3 * ((firstPhase + symbol) & 3); int d = 0;
                for (int i = 0; i < 432; i++) if ((i % 12) != pilot && !Tables.IsControl[i]) data[d++] = i;
                if (d != 384) throw new InvalidOperationException("データキャリアの配置が不正です。");
                for (int i = 0; i < 384; i++) _frequency[symbol * 384 + i] = carriers[symbol * 432 + data[Tables.FrequencyPermutation[i]]];
            }
            int rows = depth * 95, output = Math.Max(0, symbols - rows) * 384;
            // Carrier i comes from depth * (95 - (5*i) % 96) symbols earlier; i=0 is delayed
            // 95*depth and i=1 90*depth. The first depth*95 symbols lack full history and are
            // dropped; depth 0 means no delay.
            for (int row = rows; row < symbols; row++) for (int i = 0; i < 384; i++) { int offset = depth * (95 - 5 * i % 96); _time[(row - rows) * 384 + i] = _frequency[(row - offset) * 384 + i]; }
            for (int index = 120; index < output; index++) { _soft[2 * (index - 120)] = Math.Clamp(_time[index - 120].Real, -2f, 2f); _soft[2 * (index - 120) + 1] = Math.Clamp(_time[index].Imag, -2f, 2f); }
            return Math.Max(0, output - 120) * 2;
        }

        /// <summary>
        /// Test entry that skips OFDM and TMCC: it loads the given soft values and rate, then runs
        /// the same path as Decode.
        /// </summary>
        internal int DecodeSoftForTest(float[] soft, int count, int rate)
        {
            OutputCount = BadPackets = CorrectedBytes = 0;
            soft.AsSpan(0, count).CopyTo(_soft); RateIndex = rate;
            return DecodeSoft(count);
        }

        /// <summary>
        /// Needs at least 50000 soft values. Phase search uses at most the first 160000. The cached
        /// phase is kept if its sync ratio exceeds .65; otherwise each puncture phase is tried,
        /// stopping early above .85. Below .2 the cache is cleared and nothing is decoded.
        /// Otherwise the full count is decoded again with FindSync retaining bytes.
        /// </summary>
        int DecodeSoft(int count)
        {
            State = DecodeState.NoFec; if (count < 50000) return 0;
            int bestPhase = -1; double best = 0;
            // Rate index 0 has a single phase; other rates have one phase per entry of their
            // puncture pattern.
            int phases = RateIndex == 0 ? 1 : Tables.Puncture[RateIndex].Length;
            int synchronizationBits = Math.Min(count, 160000);
            if (_lastRate == RateIndex && _lastPhase >= 0)
            {
                int quickBits = _viterbi.Decode(_soft, synchronizationBits, RateIndex, _lastPhase);
                FindSync(quickBits, false, out _, out _, out double quickValue);
                if (quickValue > .65) { bestPhase = _lastPhase; best = quickValue; }
            }
            if (bestPhase < 0) for (int phase = 0; phase < phases; phase++)
            {
                int bits = _viterbi.Decode(_soft, synchronizationBits, RateIndex, phase); FindSync(bits, false, out _, out _, out double value);
                if (value > best) { best = value; bestPhase = phase; }
                if (value > .85) break;
            }
            ByteSync = best;
            if (best < .2 || bestPhase < 0) { _lastPhase = -1; return 0; }
            int totalBits = _viterbi.Decode(_soft, count, RateIndex, bestPhase);
            FindSync(totalBits, true, out int byteCount, out int sync, out best); ByteSync = best;
            if (best < .2) { _lastPhase = -1; return 0; }
            _lastPhase = bestPhase; _lastRate = RateIndex;
            DecodePackets(byteCount, sync);
            if (OutputCount > 0) State = DecodeState.Receiving;
            return OutputCount;
        }

        /// <summary>
        /// For each of 8 bit offsets, packs Viterbi bits MSB first into bytes. It scores every
        /// start position 0..203 by the fraction of bytes 204 apart equal to 0x47, from packet 12
        /// up to byte 204*150, and needs at least 8 samples. Only a strictly higher score replaces
        /// the best. With retain, _bytes gets that offset's packing, and byteCount is its length.
        /// </summary>
        void FindSync(int bitCount, bool retain, out int byteCount, out int sync, out double best)
        {
            byteCount = sync = 0; best = 0;
            for (int offset = 0; offset < 8; offset++)
            {
                int bytes = (bitCount - offset) / 8;
                for (int i = 0; i < bytes; i++)
                {
                    int value = 0; for (int bit = 0; bit < 8; bit++) value = (value << 1) | _viterbi.Bits[offset + i * 8 + bit];
                    _packed[i] = (byte)value;
                }
                for (int candidate = 0; candidate < 204; candidate++)
                {
                    int examined = 0, matches = 0;
                    for (int i = candidate + 204 * 12; i < Math.Min(bytes, 204 * 150); i += 204) { examined++; if (_packed[i] == 0x47) matches++; }
                    double value = examined >= 8 ? (double)matches / examined : 0;
                    if (value > best) { best = value; sync = candidate; byteCount = bytes; if (retain) Array.Copy(_packed, _bytes, bytes); }
                }
            }
        }

        /// <summary>
        /// Moves the packet's last byte to the front, then XORs the other 203 with the randomizer
        /// row (packet + phase) % perFrame. For example, packet 5, phase 80 and perFrame 84 give
        /// row 1, at offset 204.
        /// </summary>
        void Descramble(int packet, int phase, int perFrame, Span<byte> output)
        {
            int source = packet * 204, randomOffset = (packet + phase) % perFrame * 204;
            output[0] = _deinterleaved[source + 203];
            for (int i = 0; i < 203; i++) output[i + 1] = (byte)(_deinterleaved[source + i] ^ _random[randomOffset + i]);
        }

        /// <summary>
        /// 15-bit shift register from a fixed start state: each step feeds back bits 13 xor 14 into
        /// bit 0 and outputs that bit, MSB first into each byte, so every call yields the same
        /// sequence.
        /// </summary>
        internal static void MakeRandomizer(Span<byte> output)
        {
            int state = 169;
            for (int i = 0; i < output.Length; i++)
            {
                int value = 0;
                for (int bit = 0; bit < 8; bit++) { int feedback = ((state >> 13) ^ (state >> 14)) & 1; state = ((state << 1) | feedback) & 32767; value = (value << 1) | feedback; }
                output[i] = (byte)value;
            }
        }
    }

    sealed class TransportOutput : IDisposable
    {
        readonly Socket _socket; readonly EndPoint _destination; readonly FileStream _file;
        /// <summary>
        /// Last batch, up to 1024 packets, kept to detect overlap with the next batch.
        /// </summary>
        readonly byte[] _tail = new byte[188 * 1024];
        /// <summary>
        /// Open-addressed table of 4096 slots keyed by packet hash. A slot holds the packet's byte
        /// offset, -1 when empty, or -2 when the hash occurs twice in one batch.
        /// </summary>
        readonly int[] _index = new int[4096];
        readonly uint[] _keys = new uint[4096];
        /// <summary>
        /// Reassembly buffers of 1024 bytes, with lengths and last continuity counters, one per PID
        /// in 0x1fc8..0x1fcf.
        /// </summary>
        readonly byte[] _sections = new byte[8 * 1024];
        readonly int[] _sectionLengths = new int[8], _cc = new int[8];
        /// <summary>
        /// 1316 bytes hold seven 188-byte packets.
        /// </summary>
        readonly byte[] _datagram = new byte[1316], _pat = new byte[188];
        /// <summary>
        /// _program stays 0 until a PMT with stream type 27 is seen; while nonzero, PAT insertion
        /// is on.
        /// </summary>
        int _tailCount, _datagramCount, _program, _pmtPid, _patCc;
        internal long Packets, Discontinuities, ScrambledPackets;

        internal TransportOutput(int port, string recordingPath)
        {
            _destination = new IPEndPoint(IPAddress.Loopback, port);
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { SendTimeout = 500 };
            // If the recording file cannot be created, the socket is released before the exception
            // propagates.
            try { if (!string.IsNullOrEmpty(recordingPath)) _file = new FileStream(recordingPath, FileMode.Create, FileAccess.Write, FileShare.Read, 65536); }
            catch { _socket.Dispose(); throw; }
        }

        /// <summary>
        /// Forgets the tail, the program and partial sections, and counts a discontinuity; _patCc
        /// and any buffered datagram bytes remain.
        /// </summary>
        internal void Reset() { _tailCount = _program = _pmtPid = 0; Array.Clear(_sectionLengths); Discontinuities++; }

        /// <summary>
        /// 32-bit FNV-1a hash over one 188-byte packet.
        /// </summary>
        static uint Hash(byte[] bytes, int at) { uint hash = 2166136261; for (int i = 0; i < 188; i++) hash = (hash ^ bytes[at + i]) * 16777619; return hash; }
        /// <summary>
        /// True for PIDs above 31, other than the null PID 8191, whose packet carries a payload.
        /// </summary>
        static bool Useful(byte[] bytes, int at) { int pid = ((bytes[at + 1] & 31) << 8) | bytes[at + 2]; return pid > 31 && pid != 8191 && (bytes[at + 3] & 16) != 0; }

        /// <summary>
        /// Treats count as a whole number of 188-byte packets. Returns how many of them were new,
        /// after skipping the part that repeats the previous batch.
        /// </summary>
        internal int Push(byte[] bytes, int count)
        {
            if (count == 0) return 0;
            int first = 0;
            if (_tailCount > 0)
            {
                Array.Fill(_index, -1);
                for (int at = 0; at < count; at += 188) if (Useful(bytes, at))
                    {
                        uint hash = Hash(bytes, at); int slot = (int)hash & 4095;
                        for (; _index[slot] != -1 && _keys[slot] != hash; slot = (slot + 1) & 4095) { }
                        _index[slot] = _index[slot] == -1 ? at : -2;
                        _keys[slot] = hash;
                    }
                int best = 0, bestPrevious = -1, bestAt = -1;
                for (int previous = 0; previous < _tailCount; previous += 188) if (Useful(_tail, previous))
                    {
                        uint hash = Hash(_tail, previous); int slot = (int)hash & 4095;
                        for (; _index[slot] != -1 && _keys[slot] != hash; slot = (slot + 1) & 4095) { }
                        int at = _index[slot]; if (at < 0 || !_tail.AsSpan(previous, 188).SequenceEqual(bytes.AsSpan(at, 188))) continue;
                        // Counts consecutive tail packets found at increasing offsets in the new
                        // batch; a match at or before the last offset restarts the run at 1.
                        if (at <= bestPrevious) best = 0; best++; bestPrevious = at; bestAt = previous;
                    }
                // Needs a run of at least 3, ending within the last 32 tail packets. Output then
                // starts after the last match and after any following packets equal to the next
                // tail packets. Otherwise the whole batch is sent and a discontinuity is counted.
                if (best >= 3 && bestAt >= _tailCount - 188 * 32)
                {
                    for (first = bestPrevious + 188, bestAt += 188; bestAt < _tailCount && first < count; first += 188, bestAt += 188)
                        if (!_tail.AsSpan(bestAt, 188).SequenceEqual(bytes.AsSpan(first, 188))) break;
                }
                else Discontinuities++;
            }
            // The tail keeps the end of the whole batch, repeated part included.
            _tailCount = Math.Min(count, _tail.Length); Array.Copy(bytes, count - _tailCount, _tail, 0, _tailCount);
            for (int at = first; at < count; at += 188) InspectPmt(bytes.AsSpan(at, 188));
            // One PAT leads each batch once a program is known, with its continuity counter
            // incremented per batch.
            if (_program != 0) { MakePat(_pat, _program, _pmtPid, _patCc++); Emit(_pat); }
            // Incoming PID 0 packets are dropped while our own PAT is in use. Packets with
            // scrambling bits set are counted but still sent.
            for (int at = first; at < count; at += 188) { if (((bytes[at + 1] & 31) << 8 | bytes[at + 2]) != 0 || _program == 0) { if ((bytes[at + 3] & 192) != 0) ScrambledPackets++; Emit(bytes.AsSpan(at, 188)); Packets++; } }
            // The partial datagram is sent at the end of every Push, so no datagram spans two
            // calls.
            if (_datagramCount > 0) { _socket.SendTo(_datagram.AsSpan(0, _datagramCount), SocketFlags.None, _destination); _datagramCount = 0; }
            _file?.Flush();
            return (count - first) / 188;
        }

        /// <summary>
        /// Writes to the file, then buffers; a datagram is sent as soon as seven packets fill it.
        /// </summary>
        void Emit(ReadOnlySpan<byte> packet)
        {
            _file?.Write(packet); packet.CopyTo(_datagram.AsSpan(_datagramCount)); _datagramCount += 188;
            if (_datagramCount != _datagram.Length) return;
            _socket.SendTo(_datagram, SocketFlags.None, _destination); _datagramCount = 0;
        }

        /// <summary>
        /// Rebuilds PMT sections on the eight PIDs, ignoring packets with the error flag or without
        /// payload. A payload-start packet skips the pointer field and restarts the section.
        /// Continuations are used only while a section is open and the counter is exactly one more
        /// than before; anything else drops the section.
        /// </summary>
        void InspectPmt(ReadOnlySpan<byte> packet)
        {
            int pid = ((packet[1] & 31) << 8) | packet[2];
            if (pid < 0x1fc8 || pid > 0x1fcf || (packet[1] & 128) != 0 || (packet[3] & 16) == 0) return;
            int offset = 4 + ((packet[3] & 32) != 0 ? 1 + packet[4] : 0); if (offset >= 188) return;
            int program = pid - 0x1fc8, continuity = packet[3] & 15;
            if ((packet[1] & 64) != 0) { offset += 1 + packet[offset]; _sectionLengths[program] = 0; _cc[program] = (continuity + 15) & 15; }
            else if (_sectionLengths[program] == 0) return;
            if (((_cc[program] + 1) & 15) != continuity || offset >= 188) { _sectionLengths[program] = 0; return; }
            _cc[program] = continuity;
            int copy = Math.Min(188 - offset, 1024 - _sectionLengths[program]);
            packet.Slice(offset, copy).CopyTo(_sections.AsSpan(program * 1024 + _sectionLengths[program]));
            _sectionLengths[program] += copy;
            if (_sectionLengths[program] < 3) return;
            var section = _sections.AsSpan(program * 1024, 1024);
            int length = 3 + ((section[1] & 15) << 8) + section[2];
            if (length > 1024 || section[0] != 2) { _sectionLengths[program] = 0; return; }
            if (_sectionLengths[program] < length) return;
            _sectionLengths[program] = 0;
            // A section counts only if it is at least 16 bytes, has the current flag set, and its
            // CRC over all bytes, stored CRC included, is zero.
            if (length < 16 || (section[5] & 1) == 0 || Crc(section[..length]) != 0) return;
            int info = 12 + ((section[10] & 15) << 8 | section[11]);
            // Walks the stream loop up to the CRC in entries of 5 bytes plus their info length.
            // The first PID with stream type 27 is latched, and only that PID may later change
            // _program.
            for (int at = info; at + 5 <= length - 4; at += 5 + ((section[at + 3] & 15) << 8 | section[at + 4]))
                if (section[at] == 27 && (_program == 0 || _pmtPid == pid)) { _pmtPid = pid; _program = (section[3] << 8) | section[4]; }
        }

        /// <summary>
        /// MSB-first CRC-32 with polynomial 0x04c11db7 and initial value all ones, without final
        /// inversion.
        /// </summary>
        internal static uint Crc(ReadOnlySpan<byte> bytes)
        { uint crc = 0xffffffff; foreach (byte value in bytes) { crc ^= (uint)value << 24; for (int i = 0; i < 8; i++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04c11db7 : crc << 1; } return crc; }

        /// <summary>
        /// Builds a PID 0 packet with payload start, pointer field 0 and 0xFF stuffing. Its section
        /// has length 13, stream id 1, the current flag set, one entry mapping program to pid, and
        /// a CRC over the first 12 bytes.
        /// </summary>
        internal static void MakePat(Span<byte> packet, int program, int pid, int continuity)
        {
            packet.Fill(255); packet[0] = 0x47; packet[1] = 0x40; packet[2] = 0; packet[3] = (byte)(0x10 | (continuity & 15)); packet[4] = 0;
            var section = packet.Slice(5, 16);
            section[0] = 0; section[1] = 0xb0; section[2] = 13; section[3] = 0; section[4] = 1; section[5] = 0xc1; section[6] = section[7] = 0; section[8] = (byte)(program >> 8); section[9] = (byte)program;
            section[10] = (byte)(0xe0 | (pid >> 8)); section[11] = (byte)pid; uint crc = Crc(section[..12]);
            for (int i = 0; i < 4; i++) section[12 + i] = (byte)(crc >> (24 - i * 8));
        }

        public void Dispose() { _socket.Dispose(); _file?.Dispose(); }
    }
}
