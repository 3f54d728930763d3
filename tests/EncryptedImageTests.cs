/*
 * Opens password-protected fixtures and a file carrying a compressed cache through TestHost.Load.
 * A right password must give the same pixel buffer as the plain file, and a wrong one gives a
 * placeholder page. The cached file first shows a 16×16 cache, and the "Load original" menu item
 * then replaces it with the full pixels.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    /// <summary>
    /// A host opens password-protected images, and images with a compressed cache
    /// that "Load original" replaces. Fixtures from tests/fixtures/make-crypt-fixtures.sh (password "secret").
    /// </summary>
    public class EncryptedImageTests
    {
        public EncryptedImageTests()
        {
            TestHost.Install();
        }

        // cached.dcm is the ct1.dcm the fixtures were made from: read it without its cache
        private static byte[] PlainPixels()
        {
            // With the second flag false, cached.dcm is read without its cache, giving the
            // reference buffer the other tests compare against.
            using (Viewport plain = TestHost.Load(null, false, "cached.dcm"))
                return plain.img.m_databuffer;
        }

        [Theory]
        [InlineData("ct1-fips.dcm.enc")]
        [InlineData("ct1-aes.dcm.enc")]
        public void AnEncryptedImageOpensWithItsPasswordToThePlainPixels(string fixture)
        {
            using (Viewport v = TestHost.Load("secret", true, fixture))
            {
                Assert.False(v.img.loaded_compressed);
                Assert.Equal(PlainPixels(), v.img.m_databuffer);
            }
        }

        [Theory]
        [InlineData("ct1-fips.dcm.enc")]
        [InlineData("ct1-aes.dcm.enc")]
        public void AWrongPasswordGivesTheUnableToProcessPage(string fixture)
        {
            using (Viewport v = TestHost.Load("wrong", true, fixture))
            {
                QCImage.Image im = (QCImage.Image)v.imgs[0];
                Assert.Null(im.m_databuffer);
                // A wrong password leaves no pixel buffer, but the image still counts as loaded,
                // with a page bitmap and the SOP_GSPS type.
                Assert.Equal(QCImage.Image.SOPType.SOP_GSPS, im.m_sop_type);
                Assert.NotNull(im.bm);
                Assert.True(im.IsLoaded());
            }
        }

        [Fact]
        public void TheCacheShowsFirstAndLoadOriginalBringsTheOriginal()
        {
            using (Viewport v = TestHost.Load(null, true, "cached.dcm"))
            {
                Assert.True(v.img.loaded_compressed);
                Assert.Equal(new Size(16, 16), new Size(v.img.m_width, v.img.m_height));
                // OnOpening is protected, so it is invoked by reflection to raise the menu's
                // Opening event, which is what sets which items are available.
                typeof(ContextMenuStrip).GetMethod("OnOpening", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(v.contextMenuStrip1, new object[] { new CancelEventArgs() });
                ToolStripMenuItem item = TestHost.MenuItem(v, "Load original");
                Assert.True(item.Available);
                bool raised = false;
                // The handler records that the full-fidelity event fired. The assertions after
                // Wait expect it raised and the 16×16 cache replaced by the original buffer.
                v.VPFullFidelityLoaded += vp => raised = true;
                v.loadOrigToolStripMenuItem_Click(item, EventArgs.Empty);
                TestHost.Wait(v);
                Assert.True(raised);
                Assert.False(v.img.loaded_compressed);
                Assert.Equal(PlainPixels(), v.img.m_databuffer);
            }
        }
    }
}
