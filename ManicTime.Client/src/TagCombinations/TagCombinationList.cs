using System.Linq;

namespace ManicTime.Client.TagCombinations
{
	/// <summary>
	/// A named list of tag combinations, kept on the server and copied to the local list database.
	/// </summary>
	public class TagCombinationList
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string[] TagCombinations { get; set; } = new string[0];

		public bool HasSameContentAs(TagCombinationList other) =>
			Name == other.Name && TagCombinations.SequenceEqual(other.TagCombinations);
	}
}
