// Stand-in for the .NET 8 members that the plug-in calls and .NET Framework 4.8 (Mono) lacks.
// Compiled into the net48 build only; the net8.0-windows build uses the framework's own.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SDRSharp.OneSeg
{
    internal static class NetFramework
    {
        extension(Environment)
        {
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
            public static void Fill<T>(T[] array, T value) { for (var i = 0; i < array.Length; i++) array[i] = value; }
        }

        extension(Math)
        {
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        }

        extension(Socket socket)
        {
            public int SendTo(ReadOnlySpan<byte> buffer, SocketFlags flags, EndPoint remote) => socket.SendTo(buffer.ToArray(), flags, remote);
        }

        extension(Stream stream)
        {
            public void Write(ReadOnlySpan<byte> buffer) => stream.Write(buffer.ToArray(), 0, buffer.Length);
        }
    }
}
