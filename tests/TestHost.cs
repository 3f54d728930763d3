using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

// libgdiplus (pango) crashes when two tests draw text at once, and Viewports share static tables: one test at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QCImage.Tests
{
    /// <summary>
    /// The test runner is the host program here: like an installer, lay the config folder
    /// that the library ships beside its exe (Application.StartupPath), and find the fixtures.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// This runs once per AppDomain, on first use of the class. Install is empty: each test
        /// class calls it to make the copy happen before any Viewport reads config. Existing files
        /// are overwritten so stale ones are replaced.
        /// </summary>
        static TestHost()
        {
            foreach (string folder in new[] { "config", "markers" })
            {
                string from = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
                string to = Path.Combine(Application.StartupPath, folder);
                Directory.CreateDirectory(to);
                foreach (string file in Directory.GetFiles(from))
                    File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
        }

        public static void Install() { }

        public static string Fixture(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures", name);
        }

        public static Viewport Load(params string[] fixtures)
        {
            return Load(null, true, fixtures);
        }

        /// <summary>
        /// The fixtures loaded as a host loads them (Init, then ContinueLoading), once the loading thread
        /// has finished with every image: an image counts as loaded only when the queue is done with it too.
        /// </summary>
        public static Viewport Load(string password, bool use_compressed, params string[] fixtures)
        {
            Viewport v = new Viewport(new Size(256, 256), true);
            v.use_compressed = use_compressed;
            v.Init(fixtures.Select(Fixture).ToArray(), password);
            v.ContinueLoading();
            Wait(v);
            return v;
        }

        public static void Wait(Viewport v)
        {
            // The 20-second cap makes a load that never finishes fail the asserts instead of
            // hanging. DoEvents runs work the loader posts to the UI thread.
            for (DateTime until = DateTime.Now.AddSeconds(20); Pending(v) && DateTime.Now < until; )
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static bool Pending(Viewport v)
        {
            try
            {
                // The loader may add to imgs during the enumeration, which throws. That case
                // counts as still pending and is retried.
                return v.isLoadingPending() || v.imgs.Cast<QCImage.Image>().Any(im => !im.IsLoaded());
            }
            catch (InvalidOperationException) // the loader changed imgs meanwhile
            {
                return true;
            }
        }

        public static ToolStripMenuItem MenuItem(Viewport v, string name)
        {
            return Find(v.contextMenuStrip1.Items, name);
        }

        /// <summary>
        /// The search is depth first through the submenus and matches Name, not Text. It returns
        /// null when nothing matches, so a mistyped name fails at PerformClick.
        /// </summary>
        private static ToolStripMenuItem Find(ToolStripItemCollection items, string name)
        {
            foreach (ToolStripItem item in items)
            {
                if (item.Name == name)
                    return (ToolStripMenuItem)item;
                ToolStripMenuItem sub = item is ToolStripMenuItem ? Find(((ToolStripMenuItem)item).DropDownItems, name) : null;
                if (sub != null)
                    return sub;
            }
            return null;
        }
    }
}
