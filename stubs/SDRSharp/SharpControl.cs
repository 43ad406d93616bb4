// Stand-in for SDR#'s main window behind ISharpControl, for the example and the tests.
// Its source is never the AOR receiver.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SDRSharp.Common;
using SDRSharp.Radio;

namespace SDRSharp
{
    public sealed unsafe class SharpControl : ISharpControl
    {
        readonly List<IIQProcessor> _rawIQHooks = new List<IIQProcessor>();
        string _sourceName = "IQ file";
        double _sampleRate = 1_015_873.015873016;

        public event PropertyChangedEventHandler PropertyChanged;

        public Type SourceType => typeof(SharpControl);
        public IReadOnlyList<IIQProcessor> RawIQHooks => _rawIQHooks;
        public long Frequency { get; set; }
        public long CenterFrequency { get; set; }

        public string SourceName
        {
            get => _sourceName;
            set { _sourceName = value; OnPropertyChanged(nameof(SourceName)); }
        }

        public double SampleRate
        {
            get => _sampleRate;
            set { _sampleRate = value; foreach (var hook in _rawIQHooks) hook.SampleRate = value; }
        }

        /// <summary>
        /// This stub only raises PropertyChanged named StartRadio and starts no stream; in SDR#
        /// StartRadio starts the radio.
        /// </summary>
        public void StartRadio() => OnPropertyChanged(nameof(StartRadio));

        public void RegisterStreamHook(object streamHook, ProcessorType processorType)
        {
            if (processorType != ProcessorType.RawIQ || !(streamHook is IIQProcessor hook)) return;
            hook.SampleRate = _sampleRate;
            _rawIQHooks.Add(hook);
        }

        public void UnregisterStreamHook(object streamHook) => _rawIQHooks.Remove(streamHook as IIQProcessor);

        // Hands the source's IQ to the enabled raw-IQ hooks, as the radio's stream does.
        public void Process(Complex* buffer, int length)
        {
            foreach (var hook in _rawIQHooks) if (hook.Enabled) hook.Process(buffer, length);
        }

        void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
