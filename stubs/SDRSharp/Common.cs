// Stand-in for SDR#'s SDRSharp.Common assembly: the plug-in interfaces as the plug-in uses them.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using SDRSharp.Radio;

namespace SDRSharp.Common
{
    public interface ISharpPlugin
    {
        string DisplayName { get; }
        UserControl Gui { get; }
        void Initialize(ISharpControl control);
        void Close();
    }

    public interface ICanLazyLoadGui
    {
        void LoadGui();
    }

    public interface ISupportStatus
    {
        bool IsActive { get; }
    }

    public interface IExtendedNameProvider
    {
        string Category { get; }
        string MenuItemName { get; }
    }

    public interface ISharpControl : INotifyPropertyChanged
    {
        Type SourceType { get; }
        string SourceName { get; }
        long Frequency { get; }
        long CenterFrequency { get; }
        void StartRadio();
        void RegisterStreamHook(object streamHook, ProcessorType processorType);
        void UnregisterStreamHook(object streamHook);
    }
}
