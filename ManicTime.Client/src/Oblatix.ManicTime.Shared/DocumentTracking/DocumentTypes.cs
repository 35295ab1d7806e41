namespace Oblatix.ManicTime.Shared.DocumentTracking
{
	/// <summary>
	/// The kinds of documents the tracker sees; each has its own folder in the documents timeline.
	/// </summary>
	public static class DocumentTypes
	{
		public const string WebSite = "WebSite";

		public const string File = "File";
	}
}
