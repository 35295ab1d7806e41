using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	/// <summary>
	/// Reads the tag-combination lists of the server in the settings.
	/// </summary>
	public class ServerTagCombinationListService
	{
		private readonly GlobalAppSettings _settings;
		private readonly ServerHttpClientFactory _httpClientFactory;

		public ServerTagCombinationListService(GlobalAppSettings settings, ServerHttpClientFactory httpClientFactory)
		{
			_settings = settings;
			_httpClientFactory = httpClientFactory;
		}

		/// <summary>
		/// Null when no server is configured: there is nothing to synchronize with.
		/// </summary>
		public async Task<TagCombinationList[]> GetTagCombinationListsAsync(CancellationToken cancellationToken)
		{
			var server = _settings.GetSnapshot().GetServer();
			if (server == null)
				return null;
			using (var client = _httpClientFactory.Create(server.Url, server.Credentials, server.DefaultRequestHeaders))
				return await client.GetFromJsonAsync<TagCombinationList[]>("api/tagcombinationlists", GlobalAppSettings.JsonOptions, cancellationToken).ConfigureAwait(false);
		}
	}
}
