using System.Windows.Forms;
using SDRSharp.Common;

namespace SDRSharp.OneSeg
{
    sealed class ProcessorPanel : UserControl
    {
        internal ProcessorPanel(ISharpControl control, OneSegProcessor processor) { }
        internal void ShowIncompatibleSource() { }
    }
}
