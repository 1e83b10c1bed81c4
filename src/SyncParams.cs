namespace auxmic
{
	/// <summary>
	/// Settings for matching clips against the master.
	/// </summary>
	public sealed class SyncParams
	{
		/// <summary>
		/// Length in seconds of the piece that is looked up in the master; null means Clip.ChunkSize.
		/// </summary>
		public int? DelayInSeconds { get; set; }
	}
}
