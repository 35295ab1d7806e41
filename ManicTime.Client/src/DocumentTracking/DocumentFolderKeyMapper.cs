using System;
using System.Linq;
using Oblatix.ManicTime.Shared.DocumentTracking;

namespace ManicTime.Client.DocumentTracking
{
	public static class DocumentFolderKeyMapper
	{
		/// <summary>
		/// The folder key (a DocumentTypes value) of a document group type, whatever its case;
		/// null for a type without a folder.
		/// </summary>
		public static string Get(string groupType)
		{
			return new[] { DocumentTypes.WebSite, DocumentTypes.File }.FirstOrDefault(t => string.Equals(t, groupType, StringComparison.OrdinalIgnoreCase));
		}
	}
}
