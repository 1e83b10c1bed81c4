/*
 * Runs the library from the command line: the first argument is the master recording and the rest
 * are clips to place in it. Once SetMaster yields a master and the clips are added, the main
 * thread polls flags that background work sets. It then prints each clip's start time and check
 * result and saves one synced file per clip. Saving waits for the loop because it cuts the master
 * at the start time that matching finds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using auxmic;

namespace Example
{
    /// <summary>
    /// Lines up clips with a master recording, playing the part of the library's caller.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe MASTER.wav CLIP.wav [CLIP.wav ...]");
                return 1;
            }
            // DelayInSeconds stays null here, which Clip reads as ChunkSize, so each check
            // compares 10-second pieces.
            var synchronizer = new ClipSynchronizer(new SyncParams());
            synchronizer.SetMaster(args[0]);
            if (synchronizer.Master == null)
            {
                Console.WriteLine("No file in the folder of {0} starts with its name.", args[0]);
                return 1;
            }
            Console.WriteLine("Master: {0}", synchronizer.Master);
            foreach (var part in synchronizer.MasterClips)
            {
                Console.WriteLine("Part: {0}", part);
            }

            foreach (var filename in args.Skip(1))
            {
                synchronizer.AddLQ(filename);
            }
            // Waits until each clip is matched and, where it was found, checked.
            while (synchronizer.LQClips.Any(clip => !clip.MatchMakingDone || clip.SyncOngoing
                || (clip.WindowStartTime.HasValue && !clip.IsPerfectMatch && !clip.IsOutOfSync)))
            {
                Thread.Sleep(100);
            }
            foreach (var clip in synchronizer.LQClips)
            {
                // A clip whose matching threw keeps WindowStartTime null and has MatchMakingDone
                // set with neither check flag. It therefore leaves the wait loop, is reported as
                // not checked and prints an empty start.
                var check = clip.IsPerfectMatch ? "perfect" : clip.IsOutOfSync ? "out of sync" : "not checked";
                Console.WriteLine("{0}: starts at {1:0.000} s in the master, {2}", clip, clip.WindowStartTime, check);
            }

            foreach (var clip in synchronizer.LQClips)
            {
                var synced = Path.ChangeExtension(clip.ToString(), ".synced.wav");
                synchronizer.Save(clip, synced);
                Console.WriteLine("Saved {0}", synced);
            }
            return 0;
        }
    }
}
