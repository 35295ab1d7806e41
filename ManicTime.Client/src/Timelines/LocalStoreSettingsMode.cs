namespace ManicTime.Client.Timelines
{
	/// <summary>
	/// Auto: the tracker creates and keeps its own local store timelines.
	/// </summary>
	public enum LocalStoreSettingsMode
	{
		Auto,

		Manual,
	}
}
