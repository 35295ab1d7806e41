/*
 * Turns each remote call into one JSON request through SendAsync, with paths built from the
 * escaped timeline key and bodies serialized with the settings options. SendAsync maps the status:
 * a conflict becomes TimelineSynchronizationException carrying the response text, and a not-found
 * on GET or a no-content reply gives default. Other failures throw from EnsureSuccessStatusCode,
 * and a success is read as JSON. The HttpClient comes from the server factory with the given URL,
 * credentials and headers, and this object keeps it for its whole life.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.Storage.Synchronization
{
	/// <summary>
	/// The server's master timelines over HTTP (JSON):
	/// GET api/timelines/{key} and GET api/timelines?schemaName= give a state (404: none);
	/// POST api/timelines {timelineKey, schemaName, overwriteIfExists} creates a master;
	/// GET api/timelines/{key}/changes?after=&amp;max= reads public changes;
	/// POST api/timelines/{key}/changes {expectedEnvironmentId, expectedLastChangeId, changes, lockKey}
	/// publishes changes; DELETE api/timelines/{key}/lock/{lockKey} unlocks.
	/// 409 (a conflict) ends in TimelineSynchronizationException.
	/// </summary>
	public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
	{
		private readonly HttpClient _client;

		public WebRemoteTimelineSynchronizationDatabase(ServerHttpClientFactory serverHttpClientFactory, string url, NetworkCredential credentials, Dictionary<string, string> defaultRequestHeaders)
		{
			_client = serverHttpClientFactory.Create(url, credentials, defaultRequestHeaders);
		}

		public Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
			=> SendAsync<TimelineSynchronizationState>(HttpMethod.Get, Path(timelineKey), null, cancellationToken);

		public Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken)
			=> SendAsync<TimelineSynchronizationState>(HttpMethod.Get, "api/timelines?schemaName=" + Uri.EscapeDataString(schemaName), null, cancellationToken);

		/// <summary>
		/// The stand-in keeps no name and no read-only flag, so neither is sent.
		/// </summary>
		public Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, bool isReadOnly, bool overwriteIfExists, CancellationToken cancellationToken)
			=> SendAsync<TimelineSynchronizationState>(HttpMethod.Post, "api/timelines", new { timelineKey, schemaName = schemaType.Name, overwriteIfExists }, cancellationToken);

		public Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
			=> SendAsync<TimelineSynchroniationChanges>(HttpMethod.Get, $"{Path(timelineKey)}/changes?max={maxChangeCount}&after={afterChangeId}", null, cancellationToken);

		public Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, string expectedEnvironmentId,
			RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken)
			=> SendAsync<TimelineSynchronizationState>(HttpMethod.Post, Path(timelineKey) + "/changes",
				new { schemaName = schemaType.Name, expectedEnvironmentId, expectedLastChangeId, changes, lockKey = publicChangeLogLockKey }, cancellationToken);

		public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
			=> SendAsync<object>(HttpMethod.Delete, $"{Path(timelineKey)}/lock/{Uri.EscapeDataString(lockKey)}", null, cancellationToken);

		private static string Path(string timelineKey) => "api/timelines/" + Uri.EscapeDataString(timelineKey);

		private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
		{
			// A null body sends a request with no content, as the GET and DELETE calls do.
			using (var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body, options: GlobalAppSettings.JsonOptions) })
			using (var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false))
			{
				// Conflicts are checked first, so they are never reported as a general HTTP error.
				if (response.StatusCode == HttpStatusCode.Conflict)
					throw new TimelineSynchronizationException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
				// A 404 becomes null only for GET, which is how a missing timeline reads as no
				// state.
				if ((response.StatusCode == HttpStatusCode.NotFound && method == HttpMethod.Get) || response.StatusCode == HttpStatusCode.NoContent)
					return default;
				response.EnsureSuccessStatusCode();
				return await response.Content.ReadFromJsonAsync<T>(GlobalAppSettings.JsonOptions, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
