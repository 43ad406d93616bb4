using System;
using Xunit;

namespace SDRSharp.OneSeg.Tests
{
    public class PluginTests
    {
        [Fact]
        public void HostLoadsRegistersAndClosesThePlugin()
        {
            var control = new SharpControl();
            var plugin = new OneSegPlugin();
            plugin.Initialize(control);
            Assert.Equal(("AORワンセグデコーダ", "デコーダー", "AORワンセグデコーダ"), (plugin.DisplayName, plugin.Category, plugin.MenuItemName));
            var hook = Assert.IsType<OneSegProcessor>(Assert.Single(control.RawIQHooks));
            Assert.Throws<InvalidOperationException>(() => plugin.Initialize(control));
            var gui = plugin.Gui;
            Assert.Same(gui, plugin.Gui);
            hook.Enabled = true;
            Assert.True(plugin.IsActive);
            plugin.Close();
            Assert.False(plugin.IsActive);
            Assert.Empty(control.RawIQHooks);
            Assert.True(gui.IsDisposed);
        }
    }
}
