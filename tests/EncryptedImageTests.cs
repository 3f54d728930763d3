using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using QCImage;
using Xunit;

namespace QCImage.Tests
{
    /// <summary>
    /// The job of issue 9: a host opens password-protected images, and images with a compressed cache
    /// that "Load original" replaces. Fixtures from tests/fixtures/make-crypt-fixtures.sh (password "secret").
    /// </summary>
    public class EncryptedImageTests
    {
        public EncryptedImageTests()
        {
            TestHost.Install();
        }

        private static Viewport Load(string password, string fixture, bool use_compressed = true)
        {
            Viewport v = new Viewport(new Size(256, 256), true);
            v.use_compressed = use_compressed;
            v.Init(new[] { TestHost.Fixture(fixture) }, password);
            v.ContinueLoading();
            Wait(v);
            return v;
        }

        private static void Wait(Viewport v)
        {
            for (int i = 0; i < 100 && (v.isLoadingPending() || v.imgs.Cast<QCImage.Image>().Any(im => !im.IsLoaded())); i++)
                Thread.Sleep(100);
        }

        // cached.dcm is the ct1.dcm the fixtures were made from: read it without its cache
        private static byte[] PlainPixels()
        {
            using (Viewport plain = Load(null, "cached.dcm", false))
                return plain.img.m_databuffer;
        }

        [Theory]
        [InlineData("ct1-fips.dcm.enc")]
        [InlineData("ct1-aes.dcm.enc")]
        public void AnEncryptedImageOpensWithItsPasswordToThePlainPixels(string fixture)
        {
            using (Viewport v = Load("secret", fixture))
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
            using (Viewport v = Load("wrong", fixture))
            {
                QCImage.Image im = (QCImage.Image)v.imgs[0];
                Assert.Null(im.m_databuffer);
                Assert.Equal(QCImage.Image.SOPType.SOP_GSPS, im.m_sop_type);
                Assert.NotNull(im.bm);
                Assert.True(im.IsLoaded());
            }
        }

        [Fact]
        public void TheCacheShowsFirstAndLoadOriginalBringsTheOriginal()
        {
            using (Viewport v = Load(null, "cached.dcm"))
            {
                Assert.True(v.img.loaded_compressed);
                Assert.Equal(new Size(16, 16), new Size(v.img.m_width, v.img.m_height));
                typeof(ContextMenuStrip).GetMethod("OnOpening", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(v.contextMenuStrip1, new object[] { new CancelEventArgs() });
                ToolStripMenuItem item = TestHost.MenuItem(v, "Load original");
                Assert.True(item.Available);
                bool raised = false;
                v.VPFullFidelityLoaded += vp => raised = true;
                v.loadOrigToolStripMenuItem_Click(item, EventArgs.Empty);
                Wait(v);
                Assert.True(raised);
                Assert.False(v.img.loaded_compressed);
                Assert.Equal(PlainPixels(), v.img.m_databuffer);
            }
        }
    }
}
