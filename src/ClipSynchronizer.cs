/*
 * Tracks one master recording and a collection of lower-quality clips that are aligned against it.
 * SetMaster gathers files sharing the master's name prefix, and the first one becomes the master.
 * AddLQ wraps each new file in a Clip, starts its matchmaking and, if none is running, starts one
 * background polling task. That task, SyncLQClips, launches synchronization for ready clips. The
 * lqClips collection is locked both by AddLQ and Cancel and by the polling loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.ObjectModel;
using NAudio.Wave;
using Path = System.IO.Path;

namespace auxmic
{
	public sealed class ClipSynchronizer
	{
		private SyncParams syncParams;
		private Task syncTaskLQ;
		private Task syncClapperTask;

		/// <summary>
		/// Access to this should be guarded if it were accessed from separate threads.
		/// Currently it is not.
		/// </summary>
		private TaskScheduler mainThread;
		private Clip master;
		private ObservableCollection<Clip> masterClips;
		private ObservableCollection<Clip> lqClips;

		public Clip Master { get { return master; } set { master = value; } }
		public ObservableCollection<Clip> MasterClips { get { return masterClips; } set { masterClips = value; } }
		public ObservableCollection<Clip> LQClips { get { return lqClips; } set { lqClips = value; } }


		public ClipSynchronizer(SyncParams syncParams)
		{
			this.syncParams = syncParams;
		}

		
		public void SetMaster(string masterFilename)
		{
			// Refuses to change the master while syncClapperTask is still running.
			if (syncClapperTask != null && syncClapperTask.IsCompleted == false)
			{
				throw new InvalidOperationException("Cannot set master while clapper clip synchronizing thread is working.");
			}
			if (masterFilename == null)
			{
				master = null;
				masterClips = null;
				return;
			}
			var dir = Path.GetDirectoryName(masterFilename);
			// For "rec/take1.wav" the prefix is "take1", so "take1.wav" and "take1_b.wav" match
			// while "take1.lq.wav" is skipped.
			var prefix = Path.GetFileName(Path.ChangeExtension(masterFilename, null));
			Debug.WriteLine("Dir: {0}, Prefix: {1}", dir, prefix);
			// An empty directory means a bare filename, so the current directory is searched.
			masterClips = new ObservableCollection<Clip>((string.IsNullOrEmpty(dir) ? Directory.GetFiles(".") : Directory.GetFiles(dir))
				.Where(f => Path.GetFileName(f).StartsWith(prefix) && !f.EndsWith(".lq.wav"))
				.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
				.Select(f => new Clip(f, master)));
			// The ordinally first match becomes the master and its window starts at zero; with no
			// matches the master stays null.
			master = masterClips.FirstOrDefault();
			if (master != null)
			{
				master.WindowStartTime = 0;
			}
		}

		private void SetWindowTimes()
		{

		}

		public void AddLQ(string LQfilename)
		{
			if (lqClips == null)
			{
				lqClips = new ObservableCollection<Clip>();
			}

			var clip = new Clip(LQfilename, master);
			Debug.WriteLine("adding clip {0}", clip);
			// Uses SyncParams.DelayInSeconds when given, otherwise Clip.ChunkSize.
			var delay = syncParams == null || syncParams.DelayInSeconds == null ? Clip.ChunkSize : syncParams.DelayInSeconds.Value;
			clip.SetMasterAsync(delay);
			lock (lqClips)
			{
				lqClips.Add(clip);

				// The polling task nulls syncTaskLQ under this same lock when it finishes, so a
				// new task is started only after the old one has stopped.
				if (syncTaskLQ == null)
				{
					this.mainThread = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
					syncTaskLQ = Task.Factory.StartNew(SyncLQClips);
				}
			}
		}


		public void Cancel(Clip clip)
		{
			// The flag is set first so the polling loop skips this clip. Cancelling the master
			// clears both master and masterClips.
			clip.Cancelled = true;

			if (master == clip)
			{
				SetMaster(null);
			}
			else
			{
				if (lqClips != null)
				{
					clip.IsPerfectMatch = false;
					lock (lqClips)
					{
						lqClips.Remove(clip);
					}
				}
			}
		}


		private void SyncLQClips()
		{
			// This polls every 100 ms until a pass begins with every clip done with matchmaking. Each
			// pass starts sync for matched clips that are not cancelled, busy, out of sync or already perfect.
			bool pending;
			do
			{
				lock (lqClips)
				{
					pending = lqClips.Any(clip => clip.MatchMakingDone == false);
					foreach (var clip in lqClips.Where(clip => clip.MatchMakingDone == true
					                                           && clip.SyncOngoing == false 
					                                           && clip.IsOutOfSync == false
					                                           && clip.IsPerfectMatch == false
					                                           && clip.WindowStartTime.HasValue 
															   && clip.Cancelled == false))
					{
						clip.SynchronizeAsync(syncParams);
					}

					if (!pending)
					{
						// Cleared inside the lock so a concurrent AddLQ sees no task and starts a
						// fresh one.
						syncTaskLQ = null;
					}
				}

				// Sleeps outside the lock so AddLQ and Cancel are not blocked between passes.
				Thread.Sleep(100);
			}
			while (pending);
		}


		public void Save(Clip clip, string filename)
		{
			clip.Save(filename);
		}


		public string GetTempPath()
		{
			var file = Path.GetTempFileName();
			// The empty temp file is renamed, so the returned path already exists with a
			// ".checker.wav" suffix.
			var newName = file.Replace(".tmp", ".checker.wav");
			File.Move(file, newName);
			Debug.WriteLine(newName);
			return newName;
		}

		public void ClearCache()
		{
			if (MasterClips == null)
			{
				return;
			}
			foreach (var clip in MasterClips)
			{
				clip.ClearCache();
			}
		}
	}
}
