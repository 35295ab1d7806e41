/*
 * Keeps the tag-combination lists as one JSON array in the data folder. Every call re-reads the
 * whole file, and every change rewrites it. One AsyncLock covers both reads and read-modify-write
 * changes, so a save and a delete can never interleave or overwrite each other. Saves and deletes
 * go through ChangeAsync, which reads the lists into a dictionary keyed by Id and sorted by it,
 * applies one change, and writes the values back in Id order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace ManicTime.Client.TagCombinations
{
	/// <summary>
	/// The tag-combination lists, kept as one JSON file in the data folder.
	/// </summary>
	public class TagCombinationListDatabase : ITagCombinationListDatabase
	{
		private readonly string _path;
		/// <summary>
		/// Serializes every access to the file within this instance; the container registers it as
		/// a single instance, so all resolvers share this lock.
		/// </summary>
		private readonly AsyncLock _lock = new AsyncLock();

		public TagCombinationListDatabase(GlobalAppSettings settings)
		{
			_path = Path.Combine(settings.DataFolder, "tagCombinationLists.json");
		}

		public async Task<TagCombinationList[]> GetAllTagCombinationListsAsync(CancellationToken cancellationToken)
		{
			using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
				return Read().Values.ToArray();
		}

		public async Task<TagCombinationList> GetTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken)
		{
			using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
				return Read().GetValueOrDefault(tagCombinationListId);
		}

		public async Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList, CancellationToken cancellationToken)
		{
			// The indexer adds a new list or replaces the stored list with the same Id. The method
			// then returns the very instance it was given.
			await ChangeAsync(lists => lists[tagCombinationList.Id] = tagCombinationList, cancellationToken).ConfigureAwait(false);
			return tagCombinationList;
		}

		/// <summary>
		/// Removing an Id that is absent changes nothing, but the file is still rewritten.
		/// </summary>
		public Task DeleteTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken) =>
			ChangeAsync(lists => lists.Remove(tagCombinationListId), cancellationToken);

		private async Task ChangeAsync(Action<SortedDictionary<int, TagCombinationList>> change, CancellationToken cancellationToken)
		{
			using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
			{
				var lists = Read();
				change(lists);
				// The whole collection is written back in ascending Id order, because the
				// dictionary is sorted by key.
				File.WriteAllText(_path, JsonSerializer.Serialize(lists.Values, GlobalAppSettings.JsonOptions));
			}
		}

		/// <summary>
		/// A missing file reads as an empty set of lists. ToDictionary keys the lists by Id, so it
		/// throws if the file holds two lists with the same Id.
		/// </summary>
		private SortedDictionary<int, TagCombinationList> Read() =>
			new SortedDictionary<int, TagCombinationList>(File.Exists(_path)
				? JsonSerializer.Deserialize<TagCombinationList[]>(File.ReadAllText(_path), GlobalAppSettings.JsonOptions).ToDictionary(l => l.Id)
				: new Dictionary<int, TagCombinationList>());
	}
}
