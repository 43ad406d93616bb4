// Stand-in for SDR#'s SDRSharp.Radio assembly: the types and helpers the plug-in calls,
// doing the real work (ring buffer, resampler, FFT).
using System;
using System.Runtime.InteropServices;
using System.Threading;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace SDRSharp.Radio
{
    public struct Complex
    {
        public float Real;
        public float Imag;
    }

    /// <summary>
    /// Only RawIQ is defined in this stub, unlike SDR#, whose ProcessorType also names later points
    /// in the signal chain, such as the demodulator output.
    /// </summary>
    public enum ProcessorType { RawIQ }

    public unsafe interface IIQProcessor
    {
        double SampleRate { set; }
        bool Enabled { get; set; }
        void Process(Complex* buffer, int length);
    }

    public sealed unsafe class UnsafeBuffer : IDisposable
    {
        IntPtr _memory;

        UnsafeBuffer(int size) => _memory = Marshal.AllocHGlobal(size);

        public static UnsafeBuffer Create(int length, int elementSize)
        {
            var buffer = new UnsafeBuffer(length * elementSize);
            for (var i = 0; i < length * elementSize; i++) ((byte*)buffer._memory)[i] = 0;
            return buffer;
        }

        public static implicit operator void*(UnsafeBuffer buffer) => (void*)buffer._memory;

        public void Dispose()
        {
            if (_memory != IntPtr.Zero) Marshal.FreeHGlobal(_memory);
            _memory = IntPtr.Zero;
        }
    }

    // A ring of fixed-length blocks between the radio's stream and a slower reader.
    public sealed unsafe class ComplexCircularBuffer : IDisposable
    {
        readonly int _blockLength, _slotCount;
        readonly UnsafeBuffer _memory;
        readonly object _lock = new object();
        int _head, _count, _filled;
        bool _closed;

        public ComplexCircularBuffer(int blockLength, int slotCount)
        {
            _blockLength = blockLength;
            _slotCount = slotCount;
            _memory = UnsafeBuffer.Create(blockLength * slotCount, sizeof(Complex));
        }

        // Appends the samples block by block; answers false when a block found no free slot.
        public bool Write(Complex* buffer, int length, bool wait)
        {
            lock (_lock)
            {
                while (length > 0)
                {
                    while (_count == _slotCount && wait && !_closed) Monitor.Wait(_lock);
                    if (_count == _slotCount || _closed) return false;
                    var n = Math.Min(length, _blockLength - _filled);
                    var slot = (Complex*)_memory + (_head + _count) % _slotCount * _blockLength;
                    Buffer.MemoryCopy(buffer, slot + _filled, n * sizeof(Complex), n * sizeof(Complex));
                    buffer += n; length -= n; _filled += n;
                    if (_filled < _blockLength) continue;
                    _filled = 0;
                    _count++;
                    Monitor.PulseAll(_lock);
                }
                return true;
            }
        }

        // The oldest full block, kept until Release; null once closed, or when none is ready and wait is false.
        public Complex* Acquire(bool wait = true)
        {
            lock (_lock)
            {
                while (_count == 0 && wait && !_closed) Monitor.Wait(_lock);
                if (_count == 0 || _closed) return null;
                return (Complex*)_memory + _head * _blockLength;
            }
        }

        public void Release()
        {
            lock (_lock)
            {
                _head = (_head + 1) % _slotCount;
                _count--;
                Monitor.PulseAll(_lock);
            }
        }

        public void Close()
        {
            lock (_lock) { _closed = true; Monitor.PulseAll(_lock); }
        }

        public void Dispose() => _memory.Dispose();
    }

    // Streaming windowed-sinc resampler between any two rates. The filter spans filterLength
    // output samples; cutoff is a part of the output rate.
    public sealed unsafe class IQResampler : IDisposable
    {
        const int Phases = 256;
        readonly double _step;
        readonly int _half;
        readonly float[] _table;
        Complex[] _samples;
        int _count;
        double _time;

        public IQResampler(double inputRate, double outputRate, int filterLength, double cutoff)
        {
            _step = inputRate / outputRate;
            _half = (int)Math.Ceiling(filterLength * _step / 2);
            var bandwidth = 2 * cutoff / _step;
            _table = new float[_half * Phases + 2];
            for (var i = 0; i < _table.Length - 1; i++)
            {
                var d = (double)i / Phases;
                var x = Math.PI * bandwidth * d;
                var sinc = d == 0 ? 1 : Math.Sin(x) / x;
                var window = 0.42 + 0.5 * Math.Cos(Math.PI * d / _half) + 0.08 * Math.Cos(2 * Math.PI * d / _half);
                _table[i] = (float)(bandwidth * sinc * window);
            }
            _samples = new Complex[4 * _half];
            _count = 2 * _half;
            _time = _half;
        }

        // Answers the number of output samples written.
        public int Process(Complex* input, Complex* output, int length)
        {
            if (_count + length > _samples.Length) Array.Resize(ref _samples, _count + length);
            for (var i = 0; i < length; i++) _samples[_count + i] = input[i];
            _count += length;
            var produced = 0;
            for (; (int)_time + _half < _count; _time += _step)
            {
                var whole = (int)_time;
                var fraction = (_time - whole) * Phases;
                float re = 0, im = 0;
                for (var i = whole - _half + 1; i <= whole + _half; i++)
                {
                    var position = Math.Abs((whole - i) * Phases + fraction);
                    var index = (int)position;
                    var weight = position - index;
                    var h = (float)(_table[index] + (_table[index + 1] - _table[index]) * weight);
                    re += _samples[i].Real * h; im += _samples[i].Imag * h;
                }
                output[produced].Real = re; output[produced].Imag = im;
                produced++;
            }
            var keep = (int)_time - _half + 1;
            Array.Copy(_samples, keep, _samples, 0, _count - keep);
            _count -= keep;
            _time -= keep;
            return produced;
        }

        public void Dispose() { }
    }

    public static unsafe class Fourier
    {
        // Forward transform in place, without scaling; bin 0 first unless rearrange puts it in the middle.
        public static void ForwardTransform(Complex* buffer, int length, bool rearrange)
        {
            var data = new Complex32[length];
            for (var i = 0; i < length; i++) data[i] = new Complex32(buffer[i].Real, buffer[i].Imag);
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(data, FourierOptions.Matlab);
            var shift = rearrange ? length / 2 : 0;
            for (var i = 0; i < length; i++)
            {
                var value = data[(i + shift) % length];
                buffer[i].Real = value.Real; buffer[i].Imag = value.Imaginary;
            }
        }
    }
}
