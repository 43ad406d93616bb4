/*
 * Each test loads the plugin into a fresh SharpControl the way a host would, then takes the single
 * raw IQ hook it registers, which must be a OneSegProcessor. The tests then switch decoding
 * through that hook or through the panel check box, and change or start the control's source. They
 * check that decoding is refused or switched off for other sources, when the panel shows
 * ReceiverOnlyMessage, and that Close removes the hook and disposes the GUI.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SDRSharp.OneSeg.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Assert.Single fails the test unless Initialize added exactly one hook.
        /// </summary>
        internal static (SharpControl, OneSegPlugin, OneSegProcessor) Load()
        {
            var control = new SharpControl();
            var plugin = new OneSegPlugin();
            plugin.Initialize(control);
            return (control, plugin, Assert.IsType<OneSegProcessor>(Assert.Single(control.RawIQHooks)));
        }

        /// <summary>
        /// Searches only the direct children of the GUI's first control, so controls nested any
        /// deeper are not found.
        /// </summary>
        internal static T[] Panel<T>(OneSegPlugin plugin) => plugin.Gui.Controls[0].Controls.OfType<T>().ToArray();

        static bool ShowsReceiverOnly(OneSegPlugin plugin) => Panel<Label>(plugin).Any(label => label.Text == OneSegPlugin.ReceiverOnlyMessage);

        [Fact]
        public void HostLoadsRegistersAndClosesThePlugin()
        {
            var (control, plugin, hook) = Load();
            Assert.Equal(("AORワンセグデコーダ", "デコーダー", "AORワンセグデコーダ"), (plugin.DisplayName, plugin.Category, plugin.MenuItemName));
            // A plugin binds to one host: a second Initialize throws instead of registering
            // another hook.
            Assert.Throws<InvalidOperationException>(() => plugin.Initialize(control));
            var gui = plugin.Gui;
            // Gui returns the same instance each time, so the later check that it is disposed
            // concerns the one panel the host would show.
            Assert.Same(gui, plugin.Gui);
            hook.Enabled = true;
            Assert.True(plugin.IsActive);
            plugin.Close();
            Assert.False(plugin.IsActive);
            Assert.Empty(control.RawIQHooks);
            Assert.True(gui.IsDisposed);
        }

        [Fact]
        public void EnablingWithAnotherSourceIsRefusedInThePanel()
        {
            var (_, plugin, processor) = Load();
            var enable = Panel<CheckBox>(plugin).Single();
            enable.Checked = true;
            // The panel clears the box again at once, because a new control's default source is
            // not one the plugin accepts.
            Assert.False(enable.Checked);
            Assert.False(processor.Enabled);
            Assert.True(ShowsReceiverOnly(plugin));
            plugin.Close();
        }

        [Fact]
        public void ChangingToAnotherSourceSwitchesDecodingOff()
        {
            var (control, plugin, processor) = Load();
            processor.Enabled = true;
            control.SourceName = "RTL-SDR";
            Assert.False(processor.Enabled);
            // A source change alone switches decoding off silently; the message only appears once
            // StartRadio runs with decoding enabled.
            Assert.False(ShowsReceiverOnly(plugin));
            processor.Enabled = true;
            control.StartRadio();
            Assert.False(processor.Enabled);
            Assert.True(ShowsReceiverOnly(plugin));
            plugin.Close();
        }
    }
}
