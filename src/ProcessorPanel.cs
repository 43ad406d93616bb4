/*
 * A WinForms panel that drives OneSegProcessor: it has an enable box, the UDP port, a PPM
 * correction, a recording file and a status text. The constructor builds a two-column table and
 * wires the events. A 500 ms timer then calls UpdateStatus, which pushes the current tuning and
 * PPM to the processor and reads its state back. Enabling always goes through SetEnabled, which
 * checks the source and shows any exception text. The port and recording controls stay locked
 * while the processor runs.
 */
using System;
using System.Windows.Forms;
using SDRSharp.Common;

namespace SDRSharp.OneSeg
{
    internal sealed class ProcessorPanel : UserControl
    {
        /// <summary>
        /// UpdateStatus indexes this array by (int)DecodeState, so its entries must follow the
        /// order of that enum's values.
        /// </summary>
        static readonly string[] StateNames = { "待機中", "収集中", "OFDMなし", "TMCCなし", "非対応", "同期なし", "受信中", "停止", "失敗" };
        /// <summary>
        /// Indexed by the status's Rate; an index past the end is shown as "-".
        /// </summary>
        static readonly string[] RateNames = { "1/2", "2/3", "3/4", "5/6", "7/8" };
        readonly ISharpControl _control;
        readonly OneSegProcessor _processor;
        readonly CheckBox _enable = new CheckBox { Text = "有効", AutoSize = true };
        readonly NumericUpDown _port = new NumericUpDown { Minimum = 1, Maximum = 65535 };
        /// <summary>
        /// No change handler reads this box; its value reaches the processor at the next
        /// UpdateStatus, so within one 500 ms tick.
        /// </summary>
        readonly NumericUpDown _ppm = new NumericUpDown { Minimum = -200, Maximum = 200, DecimalPlaces = 1, Increment = 0.1m };
        readonly Button _record = new Button { Text = "録画ファイル...", AutoSize = true };
        readonly Label _path = new Label { Text = "録画なし", AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        readonly Label _message = new Label { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right, ForeColor = System.Drawing.Color.Red };
        readonly Label _status = new Label { AutoSize = true };
        readonly Timer _timer = new Timer { Interval = 500 };

        internal ProcessorPanel(ISharpControl control, OneSegProcessor processor)
        {
            _control = control;
            _processor = processor;
            // This is set before the ValueChanged handler is attached, so seeding the box does not
            // write the port back.
            _port.Value = processor.Port;
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            table.ColumnStyles.Add(new ColumnStyle());
            // The first column sizes to its labels and the second takes the remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.Controls.Add(_enable);
            table.SetColumnSpan(_enable, 2);
            table.Controls.Add(new Label { Text = "UDPポート", AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(_port);
            table.Controls.Add(new Label { Text = "PPM補正", AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(_ppm);
            table.Controls.Add(_record);
            table.Controls.Add(_path);
            foreach (var label in new[] { _message, _status }) { table.Controls.Add(label); table.SetColumnSpan(label, 2); }
            Controls.Add(table);
            _enable.CheckedChanged += (sender, e) => SetEnabled();
            _port.ValueChanged += (sender, e) => _processor.Port = (int)_port.Value;
            _record.Click += (sender, e) => ChooseRecording();
            _timer.Tick += (sender, e) => UpdateStatus();
            _timer.Start();
            // Called once here so the status shows before the first tick.
            UpdateStatus();
        }

        void SetEnabled()
        {
            // Clears an earlier error, so a message never outlives the attempt that raised it.
            _message.Text = "";
            if (!_enable.Checked) _processor.Enabled = false;
            else if (!OneSegPlugin.IsCompatibleSource(_control)) ShowIncompatibleSource();
            else
            {
                // Unticking in the catch fires CheckedChanged, which re-enters SetEnabled and
                // clears _message, so the message must be set after the untick.
                try { _processor.Enabled = true; }
                catch (Exception ex) { _enable.Checked = false; _message.Text = ex.Message; }
            }
            UpdateStatus();
        }

        void ChooseRecording()
        {
            // With a file chosen the button clears it, so no recording is one click away.
            if (_processor.RecordingPath == null)
            {
                // The using statement disposes the dialog; on Cancel, RecordingPath stays null and
                // the texts below are unchanged.
                using var dialog = new SaveFileDialog { Filter = "MPEG-2 TS (*.ts)|*.ts|すべてのファイル (*.*)|*.*", DefaultExt = "ts" };
                if (dialog.ShowDialog(this) == DialogResult.OK) _processor.RecordingPath = dialog.FileName;
            }
            else _processor.RecordingPath = null;
            _path.Text = _processor.RecordingPath ?? "録画なし";
            _record.Text = _processor.RecordingPath == null ? "録画ファイル..." : "録画解除";
        }

        internal void ShowIncompatibleSource()
        {
            // If the box was ticked, this re-enters SetEnabled and clears _message, which is why
            // the message is written afterwards. The next line covers a call made while the box is
            // already clear.
            _enable.Checked = false;
            _processor.Enabled = false;
            _message.Text = OneSegPlugin.ReceiverOnlyMessage;
            UpdateStatus();
        }

        internal void UpdateStatus()
        {
            // Runs on every tick, so a retune or a new PPM value reaches the processor within 500
            // ms.
            _processor.UpdateTuning(_control.Frequency, _control.CenterFrequency, (double)_ppm.Value);
            // The worker stops itself on a failure; untick so the box matches, the failure stays shown.
            if (_enable.Checked && !_processor.Enabled) _enable.Checked = false;
            // The port and recording file can only change while decoding is stopped.
            _port.Enabled = _record.Enabled = !_processor.Enabled;
            var s = _processor.Status;
            var failure = _processor.Failure;
            // The first matching case wins: a failure gives Failed, a stopped processor gives
            // Stopped, and a missing status or one whose Created is more than 5000 ms behind
            // TickCount64 gives Waiting. Only otherwise is the worker's own state shown. For
            // example, a status created 6000 ms ago shows as waiting.
            var state = failure != null ? DecodeState.Failed : !_processor.Enabled ? DecodeState.Stopped :
                s == null || Environment.TickCount64 - s.Created > 5000 ? DecodeState.Waiting : s.State;
            var text = "状態: " + StateNames[(int)state] + (failure != null ? " (" + failure + ")" : "");
            // The guard is shown as 1/(FftSize/Guard), so a Guard of FftSize/8 reads "1/8"; a
            // Guard of 0 shows "-".
            if (s != null)
                text += $"\r\nガード {(s.Guard > 0 ? "1/" + Ofdm.FftSize / s.Guard : "-")}  符号化率 {(s.Rate < RateNames.Length ? RateNames[s.Rate] : "-")}  インターリーブ {s.Depth}" +
                        $"\r\nMER {s.Mer:F1} dB  周波数ずれ {s.OffsetHz:F0} Hz\r\nCP {s.Cp:F2}  パイロット {s.Pilot:F2}  同期 {s.Sync:F2}" +
                        $"\r\nパケット {s.Packets}  欠落 {s.Gaps}  スクランブル {s.Scrambled}\r\n誤りパケット {s.BadPackets}  訂正バイト {s.Corrected}  処理 {s.Milliseconds:F0} ms";
            // The dropped-block count is appended even when there is no status yet.
            _status.Text = text + "\r\nドロップ " + _processor.DroppedBlocks;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer with the panel stops further ticks from calling into the
            // processor.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
