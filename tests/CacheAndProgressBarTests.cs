/*
 * Tests two utilities. The file cache runs in a throwaway temporary folder and is checked through
 * storing, reading, clearing by suffix, removing and naming temp files. The text progress bar is
 * shown on a real form, and its pixels are copied from the screen to look for its text color. The
 * bar is then given an empty range and repainted while exceptions from painting are captured.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using auxmic.Сontrols;
using Xunit;

namespace auxmic.Tests
{
    public class CacheAndProgressBarTests
    {
        [Fact]
        public void FileCacheStoresRemovesAndClears()
        {
            FileCache.CacheRootPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName + Path.DirectorySeparatorChar;
            FileCache.Set("key.a", new[] { 1.5f, -2f });
            FileCache.Set("other.b", "kept");
            Assert.Equal(new[] { 1.5f, -2f }, FileCache.Get<float[]>("key.a"));
            // Clear(".A") is expected to remove key.a alone, matching the ending regardless of
            // case, and to return the count of entries dropped.
            Assert.Equal(1, FileCache.Clear(".A"));
            Assert.False(FileCache.Contains("key.a"));
            Assert.Equal("kept", FileCache.Get<string>("other.b"));
            FileCache.Remove("other.b");
            Assert.False(FileCache.Contains("other.b"));

            var name = Path.Combine(FileCache.CacheRootPath, "name.wav");
            Assert.EndsWith("name.0000.TMP", FileCache.GetTempFilename(name));
            Assert.EndsWith("name.0001.TMP", FileCache.GetTempFilename(name));
            Directory.Delete(FileCache.CacheRootPath, true);
        }

        [Fact]
        public void TextProgressBarDrawsItsPercentInTextColor()
        {
            using (var form = new Form { ClientSize = new Size(300, 60) })
            using (var bar = new TextProgressBar { Dock = DockStyle.Fill, Value = 40, TextColor = Color.Red })
            using (var screen = new Bitmap(300, 60))
            {
                form.Controls.Add(bar);
                form.Show();
                // CopyFromScreen reads what is on screen, so the form must be shown and its paint
                // messages pumped first; a window covering it would spoil the check.
                Application.DoEvents();
                bar.Refresh();
                using (var graphics = Graphics.FromImage(screen))
                {
                    graphics.CopyFromScreen(bar.PointToScreen(Point.Empty), Point.Empty, bar.Size);
                }
                var pixels = Enumerable.Range(0, bar.Width * bar.Height).Select(i => screen.GetPixel(i % bar.Width, i / bar.Width));
                Assert.Contains(pixels, p => p.R > 200 && p.G < 80 && p.B < 80);

                // An empty range paints without dividing by zero.
                Exception painting = null;
                // Painting runs inside WinForms message handling, so an exception there reaches
                // Application.ThreadException rather than leaving Refresh.
                ThreadExceptionEventHandler handler = (sender, e) => painting = e.Exception;
                Application.ThreadException += handler;
                bar.Maximum = bar.Minimum;
                bar.Refresh();
                Application.ThreadException -= handler;
                Assert.Null(painting);
            }
        }
    }
}
