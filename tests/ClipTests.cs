/*
 * Drives ClipSynchronizer and Clip on WAV files of seeded noise, in a temporary folder that each
 * test instance creates and points FileCache at. Helpers write files, read raw frames back for
 * byte comparison and poll background work with a time limit. The tests place a clip at a known
 * offset in a split master, clear and cancel through the synchronizer, and use Clip directly for
 * an early start and for drift.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Xunit;

// FileCache is one folder for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace auxmic.Tests
{
    public class ClipTests : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public ClipTests()
        {
            FileCache.CacheRootPath = dir + Path.DirectorySeparatorChar;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static float[] Noise(int seed, int count)
        {
            var random = new Random(seed);
            return Enumerable.Range(0, count).Select(i => (float)random.NextDouble() - 0.5f).ToArray();
        }

        private string Wav(string name, int rate, int channels, float[] samples)
        {
            var path = Path.Combine(dir, name);
            using (var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels)))
            {
                writer.WriteSamples(samples, 0, samples.Length);
            }
            return path;
        }

        /// <summary>
        /// start and count are in frames of BlockAlign bytes, and count is cut to what remains: at
        /// 48 kHz 16-bit stereo a frame is 4 bytes, so start 592560 begins at byte 2370240.
        /// </summary>
        private static byte[] Frames(string path, long start = 0, int count = int.MaxValue)
        {
            using (var reader = new WaveFileReader(path))
            {
                reader.Position = start * reader.BlockAlign;
                var bytes = new byte[Math.Min(reader.Length - reader.Position, (long)count * reader.BlockAlign)];
                reader.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        private static void WaitFor(Func<bool> done)
        {
            // 1200 polls of 50 ms give up after about a minute, and the final assert turns a hang
            // into a failure.
            for (var i = 0; i < 1200 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        [Fact]
        public void FindsAClipInASplitMasterAndSavesTheMastersSound()
        {
            var master = Noise(1, 48000 * 30 * 2);
            var rec = Wav("rec.wav", 48000, 2, master);
            Wav("rec_2.wav", 48000, 2, Noise(2, 48000));
            Wav("rec.lq.wav", 16000, 1, Noise(3, 16000));
            var noise = Noise(4, 16000 * 10);
            // The clip is the master's mono mix from frame 592560, taking every third frame to go
            // from 48 kHz to 16 kHz, with noise at a tenth added; 592560 / 48000 gives the 12.345
            // s asserted below.
            var cut = Wav("cut.wav", 16000, 1, noise.Select((n, i) => (master[2 * (592560 + 3 * i)] + master[2 * (592560 + 3 * i) + 1]) / 2 + n / 10).ToArray());
            var synchronizer = new ClipSynchronizer(new SyncParams());

            synchronizer.SetMaster(rec);
            synchronizer.AddLQ(cut);
            var clip = synchronizer.LQClips.Single();
            WaitFor(() => clip.MatchMakingDone);
            // A lone clip is checked once its matchmaking is done.
            WaitFor(() => clip.IsPerfectMatch);

            Assert.Equal(rec, synchronizer.Master.ToString());
            Assert.Equal(new[] { "rec.wav", "rec_2.wav" }, synchronizer.MasterClips.Select(c => Path.GetFileName(c.ToString())));
            Assert.Equal(12.345, clip.WindowStartTime.Value, 3);
            var saved = synchronizer.GetTempPath();
            Assert.EndsWith(".checker.wav", saved);
            synchronizer.Save(clip, saved);
            // The saved file should hold the master's own bytes from frame 592560 for the clip's
            // 10 s, which is 480000 frames at 48 kHz.
            Assert.Equal(Frames(rec, 592560, 480000), Frames(saved));
            File.Delete(saved);
        }

        [Fact]
        public void ClearCacheRemovesTheMastersSamples()
        {
            var synchronizer = new ClipSynchronizer(null);
            synchronizer.SetMaster(Wav("take.wav", 8000, 1, Noise(5, 8000 * 5)));
            synchronizer.AddLQ(Wav("cut.wav", 8000, 1, Noise(5, 8000 * 3)));
            WaitFor(() => synchronizer.LQClips.Single().MatchMakingDone);
            // The cache key is the file name, a dot and the write time, so this looks for the
            // master's entry.
            Func<bool> cached = () => Directory.GetFiles(dir).Any(f => Path.GetFileName(f).StartsWith("take.wav."));

            Assert.True(cached());
            synchronizer.ClearCache();
            Assert.False(cached());
        }

        [Fact]
        public void CancelRemovesAClipAndTheMasterSet()
        {
            var synchronizer = new ClipSynchronizer(null);
            synchronizer.SetMaster(Path.Combine(dir, "none.wav"));
            Assert.Null(synchronizer.Master);

            synchronizer.SetMaster(Wav("take.wav", 8000, 1, Noise(6, 8000)));
            synchronizer.AddLQ(Wav("cut.wav", 8000, 1, Noise(6, 4000)));
            var clip = synchronizer.LQClips.Single();
            // The clip should leave LQClips at once, while its background matching still runs on
            // to MatchMakingDone.
            synchronizer.Cancel(clip);
            Assert.True(clip.Cancelled);
            Assert.Empty(synchronizer.LQClips);
            WaitFor(() => clip.MatchMakingDone);

            synchronizer.Cancel(synchronizer.Master);
            Assert.Null(synchronizer.Master);
            Assert.Null(synchronizer.MasterClips);
        }

        [Fact]
        public async Task MatchesEarlyStartsAndTellsPerfectFromDrifting()
        {
            var signal = Noise(7, 8000 * 40);
            var master = new Clip(Wav("take.wav", 8000, 1, signal.Skip(16000).ToArray()), null);
            var early = new Clip(Wav("early.wav", 8000, 1, signal.Take(8000 * 22).ToArray()), master);
            // fast starts at signal sample 40000, 3 s into the master, and reads 1.0005 samples
            // per sample. By its second 10 s piece it is 5 ms off, five analysis samples, past the
            // one-sample tolerance.
            var fast = new Clip(Wav("fast.wav", 8000, 1, Enumerable.Range(0, 8000 * 22).Select(i => signal[40000 + (int)(i * 1.0005)]).ToArray()), master);

            await early.SetMasterAsync(Clip.ChunkSize);
            await fast.SetMasterAsync(Clip.ChunkSize);
            await early.SynchronizeAsync(null);
            await fast.SynchronizeAsync(new SyncParams());

            Assert.Equal(-2, early.WindowStartTime.Value, 3);
            Assert.True(early.IsPerfectMatch && !early.IsOutOfSync);
            Assert.True(fast.IsOutOfSync && !fast.IsPerfectMatch);
            var saved = Path.Combine(dir, "early.synced.wav");
            early.Save(saved);
            // Save computes start = round(-2 × 8000) = -16000 and writes 16000 silent 2-byte
            // frames, the 32000 zero bytes. It then copies the master's first 20 s to fill the
            // clip's 22 s.
            Assert.Equal(new byte[32000].Concat(Frames(master.ToString(), 0, 8000 * 20)), Frames(saved));
        }
    }
}
