/*
 * Connects the decoder to the SDR# host and runs it on its own thread. The plugin registers a
 * OneSegProcessor as a raw-IQ stream hook; the radio thread hands each buffer to Process, which
 * queues it in a ring of 192 blocks of 8192 samples. A background worker takes blocks, mixes the
 * tuned frequency to zero, resamples to Ofdm.Rate, gathers a full Ofdm window, demodulates and
 * decodes it and pushes good packets to the TransportOutput. An epoch counter, bumped on retune,
 * rate change or overflow, makes the worker drop queued samples and reset, and each decode leaves
 * a DecoderStatus snapshot for the panel.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using SDRSharp.Common;
using SDRSharp.Radio;

namespace SDRSharp.OneSeg
{
    public sealed class OneSegPlugin : ISharpPlugin, ICanLazyLoadGui, ISupportStatus, IExtendedNameProvider
    {
        internal const string PluginName = "AORワンセグデコーダ";
        internal const string ReceiverOnlyMessage =
            "Plugin only compatible with AOR IQ receivers.\r\n" +
            "このプラグインはAOR IQ受信機にのみ対応しています。";

        ISharpControl _control;
        OneSegProcessor _processor;
        ProcessorPanel _panel;
        bool _closed;

        const string CategoryName = "デコーダー";
        public string DisplayName => PluginName;
        public string Category => CategoryName;
        public string MenuItemName => PluginName;
        public bool IsActive => _processor != null && _processor.Enabled;
        /// <summary>
        /// The panel is built on first access; once closed, LoadGui builds nothing and the getter
        /// returns whatever panel already existed.
        /// </summary>
        public UserControl Gui { get { LoadGui(); return _panel; } }

        public void Initialize(ISharpControl control)
        {
            // A second call would register a second hook, so it throws instead.
            if (_processor != null) throw new InvalidOperationException("プラグインは初期化済みです。");
            _control = control;
            _processor = new OneSegProcessor();
            _control.RegisterStreamHook(_processor, ProcessorType.RawIQ);
            _control.PropertyChanged += control_PropertyChanged;
        }

        /// <summary>
        /// Matches both the full type name and the assembly name; with no source selected
        /// SourceType is null and the answer is false.
        /// </summary>
        internal static bool IsCompatibleSource(ISharpControl control)
        {
            var type = control.SourceType;
            return type != null &&
                   type.FullName == "SDRSharp.FrontEnds.AOR.AORIO" &&
                   type.Assembly.GetName().Name == "SDRSharp.AOR";
        }

        void control_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only an enabled, not yet closed decoder reacts.
            if (_closed || !_processor.Enabled) return;
            if (e.PropertyName == nameof(ISharpControl.SourceName) ||
                e.PropertyName == nameof(ISharpControl.StartRadio))
            {
                // An incompatible front end after a source change or start goes to the panel when
                // one exists; without a panel the processor is switched off directly.
                if (!IsCompatibleSource(_control))
                {
                    if (_panel != null) _panel.ShowIncompatibleSource();
                    else _processor.Enabled = false;
                }
            }
        }

        public void LoadGui()
        {
            if (_closed) return;
            if (_panel == null) _panel = new ProcessorPanel(_control, _processor);
        }

        /// <summary>
        /// The flag makes a second call do nothing. Disabling first joins the worker, and only then
        /// is the hook removed and the processor disposed.
        /// </summary>
        public void Close()
        {
            if (_closed) return;
            _closed = true;
            _panel?.Dispose();
            if (_processor != null)
            {
                _processor.Enabled = false;
                _control.UnregisterStreamHook(_processor);
                _processor.Dispose();
            }
        }
    }

    /// <summary>
    /// One published snapshot of decoder progress; the worker fills it and readers only read it.
    /// </summary>
    internal sealed class DecoderStatus
    {
        internal DecodeState State;
        internal long Created, Packets, Gaps, Scrambled;
        internal int Guard, Rate, Depth, BadPackets, Corrected;
        internal double Cp, Pilot, Mer, OffsetHz, Sync, Milliseconds;
    }

    internal sealed unsafe class OneSegProcessor : IIQProcessor
    {
        /// <summary>
        /// 192 slots of 8192 samples hold 1,572,864 input samples, exactly two decode windows'
        /// worth.
        /// </summary>
        const int BlockLength = 8192;
        const int SlotCount = 192;
        volatile bool _enabled;
        volatile bool _stop;
        volatile string _failure;
        double _sampleRate;
        double _offset;
        double _ppm;
        long _tunedFrequency;
        long _dropped;
        /// <summary>
        /// Bumped whenever queued samples stop being continuous or usable; the worker checks it
        /// before each block.
        /// </summary>
        int _epoch;
        ComplexCircularBuffer _ring;
        Thread _worker;
        Ofdm _ofdm;
        TransportDecoder _decoder;
        TransportOutput _output;
        Complex[] _window;
        UnsafeBuffer _resampled;
        /// <summary>
        /// Four snapshots used in rotation, so a reader's reference is rewritten only after three
        /// more publishes.
        /// </summary>
        readonly DecoderStatus[] _statuses = { new(), new(), new(), new() };
        int _statusIndex;
        volatile DecoderStatus _status;
        internal string RecordingPath { get; set; }
        internal int Port { get; set; } = 12341;
        internal string Failure => _failure;
        internal DecoderStatus Status => _status;
        internal long DroppedBlocks => Interlocked.Read(ref _dropped);

        public double SampleRate
        {
            // CompareExchange with 0 and 0 reads the double atomically; it writes 0 only where the
            // value already was 0.
            get => Interlocked.CompareExchange(ref _sampleRate, 0, 0);
            set { if (Interlocked.Exchange(ref _sampleRate, value) != value) Interlocked.Increment(ref _epoch); }
        }

        internal void UpdateTuning(long frequency, long center, double ppm)
        {
            // The single | runs all three exchanges; with || a changed frequency would leave the
            // stored offset and ppm stale.
            if (Interlocked.Exchange(ref _tunedFrequency, frequency) != frequency |
                Interlocked.Exchange(ref _offset, frequency - center) != frequency - center |
                Interlocked.Exchange(ref _ppm, ppm) != ppm)
                Interlocked.Increment(ref _epoch);
        }
        public bool Enabled
        {
            get => _enabled;
            // Enabling an enabled processor does nothing, while disabling always runs Stop.
            set { if (value && !_enabled) Start(); else if (!value) Stop(); }
        }

        void Start()
        {
            // Clears anything left from an earlier run before building new state.
            Stop();
            _failure = null;
            _stop = false;
            _status = null;
            Interlocked.Exchange(ref _dropped, 0);
            try
            {
                _ring = new ComplexCircularBuffer(BlockLength, SlotCount);
                _ofdm = new Ofdm();
                _decoder = new TransportDecoder();
                _window = new Complex[Ofdm.WindowSize];
                // Holds resampler output for one block: at the lowest accepted rate, 480 kHz,
                // 8192·507,936.5/480,000 is about 8,669 samples, under 10,000.
                _resampled = UnsafeBuffer.Create(10000, sizeof(Complex));
                _output = new TransportOutput(Port, RecordingPath);
                _worker = new Thread(WorkerProc) { IsBackground = true, Name = "ISDB-T 1-seg decoder", Priority = ThreadPriority.BelowNormal };
                _worker.Start();
                // Set only once the worker runs; any failure before that tears down the partly
                // built state and rethrows.
                _enabled = true;
            }
            catch { Stop(); throw; }
        }

        void Stop()
        {
            _enabled = false;
            _stop = true;
            // Closing the ring before Join lets a worker waiting in Acquire get null and leave its
            // loop; the ring is disposed only after the worker is gone.
            _ring?.Close();
            if (_worker != null) { _worker.Join(); _worker = null; }
            _ring?.Dispose();
            _ofdm?.Dispose(); _ofdm = null;
            _resampled?.Dispose(); _resampled = null;
            _output?.Dispose(); _output = null;
            _window = null;
            _decoder = null;
        }

        public void Process(Complex* buffer, int length)
        {
            if (!_ring.Write(buffer, length, false))
            {
                // A full ring counts the block as dropped and restarts collection.
                Interlocked.Increment(ref _dropped);
                // The worker then drops what is queued and refills its window, since samples
                // around the gap are no longer contiguous.
                Interlocked.Increment(ref _epoch);
            }
        }

        void WorkerProc()
        {
            IQResampler resampler = null;
            try
            {
                // -1 never equals a real epoch, so the first pass always resets.
                var seenEpoch = -1;
                int available = 0;
                double mixCos = 1, mixSin = 0, rotCos = 1, rotSin = 0;
                while (!_stop)
                {
                    var currentEpoch = Volatile.Read(ref _epoch);
                    if (seenEpoch != currentEpoch)
                    {
                        // A retune or sample-rate change can leave SlotCount full blocks
                        // behind. Retire the old front together instead of moving one old
                        // slot after each new block, so the decoder keeps the newest samples.
                        for (var i = 0; i < SlotCount && _ring.Acquire(false) != null; i++) _ring.Release();
                        seenEpoch = currentEpoch;
                        // The partial window and the NCO phase belong to the old samples, so both
                        // restart.
                        available = 0;
                        rotCos = 1;
                        rotSin = 0;
                        resampler?.Dispose(); resampler = null;
                        _decoder.Reset();
                        _output.Reset();
                        var rate = SampleRate;
                        var tuningOffset = Interlocked.CompareExchange(ref _offset, 0, 0);
                        // Source rates from 480 kHz to 2.5 MHz are handled by the radio
                        // resampler; the OFDM grid remains the exact 507936.5 Hz rate.
                        if (rate >= 480_000 && rate <= 2_500_000 && Math.Abs(tuningOffset) + 220_000 < rate / 2)
                        {
                            var ppm = Interlocked.CompareExchange(ref _ppm, 0, 0);
                            // The input rate is corrected by ppm, e.g. 2,000,000 at +1.5 ppm
                            // becomes 2,000,003.
                            resampler = new IQResampler(rate * (1 + ppm * 0.000001), Ofdm.Rate, 128, 0.45);
                            // Per-sample phase step that moves the tuned frequency, offset from
                            // the centre, to 0 Hz.
                            var phase = -2 * Math.PI * tuningOffset / rate;
                            mixCos = Math.Cos(phase); mixSin = Math.Sin(phase);
                        }
                        Publish(DecodeState.Collecting, 0);
                    }

                    var block = _ring.Acquire();
                    if (block == null) break;
                    int produced = 0;
                    try
                    {
                        // continue still runs the finally, so the block is released.
                        if (resampler == null) continue;
                        // The NCO phasor carries over between blocks, keeping the mix
                        // phase-continuous.
                        for (var i = 0; i < BlockLength; i++)
                        {
                            var re = block[i].Real; var im = block[i].Imag;
                            block[i].Real = (float)(re * rotCos - im * rotSin);
                            block[i].Imag = (float)(re * rotSin + im * rotCos);
                            var next = rotCos * mixCos - rotSin * mixSin;
                            rotSin = rotSin * mixCos + rotCos * mixSin;
                            rotCos = next;
                        }
                        // Renormalise the NCO phasor once per block so its
                        // magnitude does not drift.
                        var scale = 1 / Math.Sqrt(rotCos * rotCos + rotSin * rotSin);
                        rotCos *= scale; rotSin *= scale;
                        produced = resampler.Process(block, (Complex*)_resampled, BlockLength);
                    }
                    finally { _ring.Release(); }

                    for (var offset = 0; offset < produced && !_stop;)
                    {
                        // Copies only what fits; the rest stays for the next pass, so one block
                        // can fill and decode more than one window.
                        var n = Math.Min(produced - offset, Ofdm.WindowSize - available);
                        fixed (Complex* target = &_window[available])
                        {
                            Buffer.MemoryCopy((Complex*)_resampled + offset, target, n * sizeof(Complex), n * sizeof(Complex));
                        }
                        available += n; offset += n;
                        if (available != Ofdm.WindowSize) continue;
                        var started = System.Diagnostics.Stopwatch.GetTimestamp();
                        var state = DecodeState.NoOfdm;
                        if (_ofdm.Demodulate(_window) && !_stop)
                        {
                            var good = _decoder.Decode(_ofdm);
                            state = _decoder.State;
                            // Packets are dropped when the epoch moved during decoding, as the
                            // window then belongs to superseded tuning.
                            if (good > 0 && seenEpoch == Volatile.Read(ref _epoch) && !_stop)
                                _output.Push(_decoder.Output, good);
                        }
                        Publish(state, (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                        // Hop half a window: keep the newer half and collect the next one.
                        Array.Copy(_window, Ofdm.HopSize, _window, 0, Ofdm.WindowSize - Ofdm.HopSize);
                        // 393,216 samples remain, so every sample is decoded in two consecutive
                        // windows and a decode follows every HopSize new samples.
                        available = Ofdm.WindowSize - Ofdm.HopSize;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is kept for the panel, the processor marks itself disabled, the ring
                // is closed and a Failed status is published last.
                _failure = ex.GetType().Name + ": " + ex.Message;
                _enabled = false;
                _stop = true;
                _ring?.Close();
                Publish(DecodeState.Failed, 0);
            }
            finally { resampler?.Dispose(); }
        }

        private void Publish(DecodeState state, double milliseconds)
        {
            var s = _statuses[_statusIndex];
            s.State = state; s.Created = Environment.TickCount64;
            // Gaps is Discontinuities minus one, floored at zero: 0 or 1 gives 0, 3 gives 2.
            s.Packets = _output.Packets; s.Gaps = Math.Max(0, _output.Discontinuities - 1L);
            s.Scrambled = _output.ScrambledPackets;
            s.Guard = _ofdm.Guard; s.Cp = _ofdm.CpScore; s.Pilot = _ofdm.PilotScore; s.Mer = _ofdm.Mer;
            s.OffsetHz = _ofdm.CarrierOffsetHz; s.Rate = _decoder.RateIndex; s.Depth = _decoder.Depth;
            s.BadPackets = _decoder.BadPackets; s.Corrected = _decoder.CorrectedBytes; s.Sync = _decoder.ByteSync;
            s.Milliseconds = milliseconds;
            // Written last, through the volatile field, so a reader of Status gets the reference
            // only after its fields are filled.
            _status = s;
            if (++_statusIndex == _statuses.Length) _statusIndex = 0;
        }

        public void Dispose() => Stop();
    }
}
