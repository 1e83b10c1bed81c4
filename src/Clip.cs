using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using MathNet.Numerics.IntegralTransforms;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace auxmic
{
	/// <summary>
	/// A recording: the master, or a clip that is found in the master.
	/// </summary>
	public sealed class Clip
	{
		/// <summary>
		/// Length in seconds of the piece that is looked up in the master when no other is given.
		/// </summary>
		public const int ChunkSize = 10;

		/// <summary>
		/// Samples a second of the mono sound that is matched.
		/// </summary>
		private const int AnalysisRate = 1000;

		private readonly string filename;
		private readonly Clip master;
		private readonly Lazy<float[]> samples;

		public Clip(string filename, Clip master)
		{
			this.filename = filename;
			this.master = master;
			samples = new Lazy<float[]>(LoadSamples);
		}

		/// <summary>
		/// Time in seconds in the master at which this clip starts; negative when the clip began before the master.
		/// </summary>
		public double? WindowStartTime { get; set; }

		/// <summary>
		/// Every piece of the clip lands where WindowStartTime puts it.
		/// </summary>
		public bool IsPerfectMatch { get; set; }

		public bool Cancelled { get; set; }

		public bool MatchMakingDone { get; private set; }

		public bool SyncOngoing { get; private set; }

		/// <summary>
		/// A piece of the clip lands elsewhere than WindowStartTime puts it: the clip drifts against the master.
		/// </summary>
		public bool IsOutOfSync { get; private set; }

		/// <summary>
		/// The file cache key of the matching samples: the file's name and its last write time.
		/// </summary>
		private string CacheKey
		{
			get { return Path.GetFileName(filename) + "." + File.GetLastWriteTimeUtc(filename).Ticks; }
		}

		/// <summary>
		/// Finds the first <paramref name="delay"/> seconds of the clip in the master and sets WindowStartTime.
		/// </summary>
		public Task SetMasterAsync(int delay)
		{
			return Task.Run(() =>
			{
				try
				{
					var length = Math.Min(samples.Value.Length, delay * AnalysisRate);
					WindowStartTime = (double)FindInMaster(0, length) / AnalysisRate;
				}
				finally
				{
					MatchMakingDone = true;
				}
			});
		}

		/// <summary>
		/// Looks up every whole piece of the clip in the master and sets IsPerfectMatch or IsOutOfSync.
		/// </summary>
		public Task SynchronizeAsync(SyncParams syncParams)
		{
			SyncOngoing = true;
			return Task.Run(() =>
			{
				try
				{
					var piece = (syncParams == null || syncParams.DelayInSeconds == null ? ChunkSize : syncParams.DelayInSeconds.Value) * AnalysisRate;
					var start = (int)Math.Round(WindowStartTime.Value * AnalysisRate);
					var inSync = true;
					for (var offset = 0; inSync && offset + piece <= samples.Value.Length; offset += piece)
					{
						inSync = Math.Abs(FindInMaster(offset, piece) - (start + offset)) <= 1;
					}
					IsPerfectMatch = inSync;
					IsOutOfSync = !inSync;
				}
				finally
				{
					SyncOngoing = false;
				}
			});
		}

		/// <summary>
		/// Writes, in the master's format, the master's sound from WindowStartTime for this clip's duration.
		/// What lies before the master's start is silence; the file ends early where the master ends.
		/// </summary>
		public void Save(string filename)
		{
			double duration;
			using (var clipReader = new WaveFileReader(this.filename))
			{
				duration = clipReader.TotalTime.TotalSeconds;
			}
			using (var reader = new WaveFileReader(master.filename))
			using (var writer = new WaveFileWriter(filename, reader.WaveFormat))
			{
				var format = reader.WaveFormat;
				var start = (long)Math.Round(WindowStartTime.Value * format.SampleRate);
				var frames = (long)Math.Round(duration * format.SampleRate);
				var silence = Math.Min(frames, Math.Max(0, -start));
				var buffer = new byte[format.BlockAlign * format.SampleRate];
				for (var left = silence * format.BlockAlign; left > 0; left -= buffer.Length)
				{
					writer.Write(buffer, 0, (int)Math.Min(left, buffer.Length));
				}
				reader.Position = Math.Max(0, start) * format.BlockAlign;
				int read;
				for (var left = (frames - silence) * format.BlockAlign; left > 0 && (read = reader.Read(buffer, 0, (int)Math.Min(left, buffer.Length))) > 0; left -= read)
				{
					writer.Write(buffer, 0, read);
				}
			}
		}

		/// <summary>
		/// Removes the clip's matching samples from the file cache.
		/// </summary>
		public void ClearCache()
		{
			FileCache.Remove(CacheKey);
		}

		public override string ToString()
		{
			return filename;
		}

		/// <summary>
		/// Reads the file as mono at AnalysisRate, from the file cache when it holds it.
		/// </summary>
		private float[] LoadSamples()
		{
			var key = CacheKey;
			if (FileCache.Contains(key))
			{
				return FileCache.Get<float[]>(key);
			}
			var result = new List<float>();
			using (var reader = new WaveFileReader(filename))
			{
				var provider = reader.ToSampleProvider();
				if (provider.WaveFormat.Channels == 2)
				{
					provider = new StereoToMonoSampleProvider(provider);
				}
				provider = new WdlResamplingSampleProvider(provider, AnalysisRate);
				var buffer = new float[AnalysisRate];
				int read;
				while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
				{
					result.AddRange(new ArraySegment<float>(buffer, 0, read));
				}
			}
			var array = result.ToArray();
			FileCache.Set(key, array);
			return array;
		}

		/// <summary>
		/// Cross-correlates a piece of this clip with the master through an FFT, padded so that no lag wraps.
		/// </summary>
		/// <returns>The master's sample at which the piece fits best; negative before the master's start.</returns>
		private int FindInMaster(int offset, int length)
		{
			var reference = master.samples.Value;
			var size = 1;
			while (size < reference.Length + length)
			{
				size <<= 1;
			}
			var correlation = new Complex[size];
			var piece = new Complex[size];
			for (var i = 0; i < reference.Length; i++)
			{
				correlation[i] = reference[i];
			}
			for (var i = 0; i < length; i++)
			{
				piece[i] = samples.Value[offset + i];
			}
			Fourier.Forward(correlation);
			Fourier.Forward(piece);
			for (var i = 0; i < size; i++)
			{
				correlation[i] *= Complex.Conjugate(piece[i]);
			}
			Fourier.Inverse(correlation);
			var best = 0;
			for (var i = 1; i < size; i++)
			{
				if (correlation[i].Real > correlation[best].Real)
				{
					best = i;
				}
			}
			return best < reference.Length ? best : best - size;
		}
	}
}
