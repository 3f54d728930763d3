/*
 * Checks how the viewport's context menu is built and used: modality presets with their keys, tags
 * and lookup tables, the printed page, and the labels and host notice given when the menu opens.
 * Private handlers are reached by reflection and given hand-made event arguments, so no printer or
 * shown menu is needed.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;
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
            // The preset table is static and shared by all viewports, so it is cleared to be
            // rebuilt for CT here.
            Viewport.PresetTable.Deinitialize();
            using (Viewport v = new Viewport(new Size(256, 256), true))
            {
                v.InitializePresets("CT");
                ToolStripItem[] items = Item(v, "Window/Level Presets").DropDownItems.Cast<ToolStripItem>().ToArray();
                Assert.Equal(new[] { "Auto", "Lung", "Abdomen", "Bone", "Full Range", "\"Hot Iron\" LUT", "\"default\" LUT" },
                    items.Select(i => i.Text).ToArray());
                // Mono's ToolStripMenuItem constructor drops its shortcut: check the key the item is built with
                Assert.Equal(Keys.F2, Viewport.PresetTable.presets_entries.Single(p => p.m_name == "Lung").m_key);
                // The tag holds window/level as text, e.g. Lung is window 1500, level -600.
                Assert.Equal("1500/-600", items[1].Tag);
                // Presets for other modalities are left out of the CT list.
                Assert.DoesNotContain(items, i => i.Text == "Brain");
            }
            // PT images open in the Hot Iron colours, MR ones in grey at their header's window/level
            using (Viewport pt = new Viewport(new Size(256, 256), true))
            using (Viewport mr = new Viewport(new Size(256, 256), true))
            {
                pt.InitializePresets("PT");
                mr.InitializePresets("MR");
                // Entry 100 of the PT palette is a Hot Iron colour; MR gets no palette.
                Assert.Equal(Color.FromArgb(255, 45, 0), pt.Palette.Entries[100]);
                Assert.Null(mr.Palette);
            }
        }

        [Fact]
        public void PrintImageDrawsThePictureAndItsTextOnThePage()
        {
            using (Viewport v = User.Load("ct1.dcm"))
            using (Bitmap page = new Bitmap(400, 400))
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                // Page 400 x 400 with its margin area at 50..350 on both axes.
                typeof(Viewport).GetMethod("printDocument_PrintPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v,
                    new object[] { null, new PrintPageEventArgs(g, new Rectangle(50, 50, 300, 300), new Rectangle(0, 0, 400, 400), null) });
                // (25,25) lies outside the margin area and stays white.
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(25, 25).ToArgb());
                // the CT's middle is grey (about 109); its top left is dark but for the patient's name in white
                Color middle = page.GetPixel(200, 200);
                Assert.InRange(middle.R, 80, 140);
                // Some pixel in the top 12 rows of the margin area, across x 50..199, is bright:
                // the patient's name.
                Assert.Contains(Enumerable.Range(50, 150), x => Enumerable.Range(50, 12).Any(y => page.GetPixel(x, y).R > 200));
            }
        }

        [Fact]
        public void OpeningTheMenuLabelsItemsFromTheirNamesAndTellsTheHost()
        {
            using (Viewport v = new Viewport(new Size(256, 256), true))
            {
                bool told = false;
                v.VPmenuOpening += (vp, e) => told = true;
                // Raises the opening event directly instead of showing the menu.
                typeof(ContextMenuStrip).GetMethod("OnOpening", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(v.contextMenuStrip1, new object[] { new CancelEventArgs() });
                Assert.True(told);
                Assert.Equal("Reset", Item(v, "Reset").Text);
                Assert.Equal("Rotate Right 90", Item(v, "Rotate Right 90").Text);
                // On a viewport with no image loaded, "Load original" stays hidden.
                Assert.False(Item(v, "Load original").Visible);
            }
        }
    }
}
