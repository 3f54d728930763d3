using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    public class ViewportMenuTests
    {
        public ViewportMenuTests()
        {
            TestHost.Install();
        }

        private static ToolStripMenuItem Item(Viewport v, string name)
        {
            return TestHost.MenuItem(v, name);
        }

        [Fact]
        public void PresetsForCtListAutoTheCtPresetsWithTheirKeysAndTheLut()
        {
            Viewport.PresetTable.Deinitialize();
            using (Viewport v = new Viewport(new Size(256, 256), true))
            {
                v.InitializePresets("CT");
                ToolStripItem[] items = Item(v, "Window/Level Presets").DropDownItems.Cast<ToolStripItem>().ToArray();
                Assert.Equal(new[] { "Auto", "Lung", "Abdomen", "Bone", "Full Range", "\"Hot Iron\" LUT", "\"default\" LUT" },
                    items.Select(i => i.Text).ToArray());
                // Mono's ToolStripMenuItem constructor drops its shortcut: check the key the item is built with
                Assert.Equal(Keys.F2, Viewport.PresetTable.presets_entries.Single(p => p.m_name == "Lung").m_key);
                Assert.Equal("1500/-600", items[1].Tag);
                Assert.DoesNotContain(items, i => i.Text == "Brain");
            }
        }

        [Fact]
        public void OpeningTheMenuLabelsItemsFromTheirNamesAndTellsTheHost()
        {
            using (Viewport v = new Viewport(new Size(256, 256), true))
            {
                bool told = false;
                v.VPmenuOpening += (vp, e) => told = true;
                typeof(ContextMenuStrip).GetMethod("OnOpening", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(v.contextMenuStrip1, new object[] { new CancelEventArgs() });
                Assert.True(told);
                Assert.Equal("Reset", Item(v, "Reset").Text);
                Assert.Equal("Rotate Right 90", Item(v, "Rotate Right 90").Text);
                Assert.False(Item(v, "Load original").Visible);
            }
        }
    }
}
