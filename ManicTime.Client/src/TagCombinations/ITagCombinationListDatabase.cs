/*
 * Storage for tag combination lists: load all, load one by integer id, save, and delete by id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.TagCombinations
{
	public interface ITagCombinationListDatabase
	{
		Task<TagCombinationList[]> GetAllTagCombinationListsAsync(CancellationToken cancellationToken);

		Task<TagCombinationList> GetTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken);

		/// <summary>
		/// Returns a TagCombinationList from the save rather than nothing.
		/// </summary>
		Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList, CancellationToken cancellationToken);

		Task DeleteTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken);
	}
}
