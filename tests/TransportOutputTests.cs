/*
 * Tests TransportOutput by pushing batches of synthetic transport-stream packets to a loopback UDP
 * socket and a temporary file. Stream builds repeating PAT and PMT packets around random video
 * packets. AssertDelivered checks two things: every received PID 0 packet is the PAT for Program
 * and PmtPid, and the other packets form one gap-free, in-order run of those sent. The test then
 * checks that overlaps are dropped, gaps are counted, and the file matches the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SDRSharp.OneSeg.Tests
{
    public class TransportOutputTests
    {
        /// <summary>
        /// Shared by Stream, MakePmt and AssertDelivered, so the PMT sent and the PAT expected back
        /// name the same program and PIDs.
        /// </summary>
        internal const int Program = 0x5c1, PmtPid = 0x1fc8, VideoPid = 0x81;

        // A 1-seg style stream: a broadcaster's PAT and the PMT every 16 packets, else H.264 packets.
        internal static byte[] Stream(int count, int seed)
        {
            var random = new Random(seed);
            var bytes = new byte[count * 188];
            // cc counts only video packets, so their continuity runs 0 to 15 and wraps without
            // gaps.
            for (int n = 0, cc = 0; n < count; n++)
            {
                var packet = bytes.AsSpan(n * 188, 188);
                // This PAT names program 1 at PID 0x1f00 rather than the PMT actually sent, so a
                // received PAT for Program and PmtPid shows the output built its own.
                if (n % 16 == 0) TransportOutput.MakePat(packet, 1, 0x1f00, n / 16);
                else if (n % 16 == 1) MakePmt(packet, n / 16);
                else
                {
                    var payload = new byte[184];
                    random.NextBytes(payload);
                    payload.CopyTo(packet.Slice(4));
                    // 0x10 in byte 3 marks payload only, with no adaptation field.
                    packet[0] = 0x47; packet[1] = VideoPid >> 8; packet[2] = VideoPid & 255; packet[3] = (byte)(0x10 | cc++ & 15);
                }
            }
            return bytes;
        }

        static void MakePmt(Span<byte> packet, int continuity)
        {
            // Bytes past the section stay 0xFF as stuffing.
            packet.Fill(255);
            // Section length 18 counts the bytes after the length field, 21 bytes in all with the
            // CRC. The PCR PID is the video PID, and one stream of type 27 (H.264) is listed.
            byte[] section = { 2, 0xb0, 18, Program >> 8, Program & 255, 0xc1, 0, 0, 0xe0 | VideoPid >> 8, VideoPid & 255, 0xf0, 0, 27, 0xe0 | VideoPid >> 8, VideoPid & 255, 0xf0, 0, 0, 0, 0, 0 };
            // The CRC covers the first 17 bytes and is stored big-endian in bytes 17 to 20.
            var crc = TransportOutput.Crc(section.AsSpan(0, 17));
            for (var i = 0; i < 4; i++) section[17 + i] = (byte)(crc >> (24 - 8 * i));
            // 0x40 sets payload unit start, and byte 4 is a zero pointer field, so the section
            // begins at byte 5.
            packet[0] = 0x47; packet[1] = 0x40 | PmtPid >> 8; packet[2] = PmtPid & 255; packet[3] = (byte)(0x10 | continuity & 15); packet[4] = 0;
            section.CopyTo(packet.Slice(5));
        }

        /// <summary>
        /// The PID is the low 5 bits of byte 1 followed by byte 2.
        /// </summary>
        static int Pid(byte[] bytes, int at) => (bytes[at + 1] & 31) << 8 | bytes[at + 2];

        // What a listener should get: the stream without PID 0, each packet once, in order.
        internal static int AssertDelivered(byte[] sent, byte[] received)
        {
            var packets = Enumerable.Range(0, received.Length / 188).Where(n => Pid(received, n * 188) == 0).ToList();
            Assert.NotEmpty(packets);
            foreach (var n in packets)
            {
                var pat = new byte[188];
                // Passing the received byte 3 as the counter means only the PAT's content is
                // compared, not its counter sequence.
                TransportOutput.MakePat(pat, Program, PmtPid, received[n * 188 + 3]);
                Assert.Equal(pat, received.Skip(n * 188).Take(188));
            }
            var kept = Without0(received);
            var expected = Without0(sent);
            // Locates the first kept packet in the sent stream; First throws if it was never sent.
            var start = Enumerable.Range(0, expected.Length / 188).First(n => expected.AsSpan(n * 188, 188).SequenceEqual(kept.AsSpan(0, 188)));
            // Prefix matching from that point fails on any lost, repeated or reordered packet.
            Assert.True(expected.AsSpan(start * 188).StartsWith(kept), "packets lost, repeated or out of order");
            return kept.Length / 188;
        }

        static byte[] Without0(byte[] bytes) => Enumerable.Range(0, bytes.Length / 188).Where(n => Pid(bytes, n * 188) != 0).SelectMany(n => bytes.Skip(n * 188).Take(188)).ToArray();

        /// <summary>
        /// Drains only datagrams already queued, hence the sleeps before each call; 65536 bytes
        /// fits any UDP datagram.
        /// </summary>
        internal static byte[] Receive(Socket socket)
        {
            var received = new List<byte>();
            var datagram = new byte[65536];
            while (socket.Available > 0) received.AddRange(datagram.Take(socket.Receive(datagram)));
            return received.ToArray();
        }

        [Fact]
        public void OverlappingBatchesAreSentOnceWithThePatForTheH264Program()
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var path = Path.GetTempFileName();
            var sent = Stream(300, 1);
            using (var output = new TransportOutput(((IPEndPoint)socket.LocalEndPoint).Port, path))
            {
                Assert.Equal(200, output.Push(sent.Take(200 * 188).ToArray(), 200 * 188));
                // This batch starts at packet 100, so its first 100 packets overlap the last push
                // and only 100 new ones count.
                Assert.Equal(100, output.Push(sent.Skip(100 * 188).ToArray(), 200 * 188));
                Assert.Equal(0, output.Discontinuities);
                System.Threading.Thread.Sleep(100);
                var received = Receive(socket);
                // Packets 0, 16, …, 288 are 19 PATs among 300, leaving 281 others.
                Assert.Equal(300 - 19, AssertDelivered(sent, received));
                // A batch that does not continue the last one is a gap and is sent whole.
                Assert.Equal(50, output.Push(sent.Skip(20 * 188).Take(50 * 188).ToArray(), 50 * 188));
                Assert.Equal(1, output.Discontinuities);
                System.Threading.Thread.Sleep(100);
                // The file holds exactly the bytes sent to the socket across both pushes, PATs
                // included.
                Assert.Equal(File.ReadAllBytes(path), received.Concat(Receive(socket)));
            }
            File.Delete(path);
        }
    }
}
