// Stand-in part of the sync server: keeps master timelines in memory (public change log,
// environment id, public change-log lock key) and checks every publish against them as
// IRemoteTimelineSynchronizationDatabase says. 404: no such timeline; 409: a conflict.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ManicTime.Client;
using ManicTime.Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;

namespace SyncServerStub
{
	public class TimelinesEndpoint
	{
		private readonly List<MasterTimeline> _timelines = new List<MasterTimeline>();

		public async Task HandleAsync(HttpListenerContext context)
		{
			var request = context.Request;
			// api/timelines[/{key}[/changes | /lock/{lockKey}]]
			var path = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
			var body = request.HasEntityBody ? await JsonSerializer.DeserializeAsync<Request>(request.InputStream, GlobalAppSettings.JsonOptions) : null;
			int status;
			object result;
			lock (_timelines)
				(status, result) = Handle(request.HttpMethod, path, request.QueryString, body);
			context.Response.StatusCode = status;
			var bytes = result is string message ? Encoding.UTF8.GetBytes(message) : result == null ? new byte[0] : JsonSerializer.SerializeToUtf8Bytes(result, GlobalAppSettings.JsonOptions);
			await context.Response.OutputStream.WriteAsync(bytes);
		}

		private (int, object) Handle(string method, string[] path, NameValueCollection query, Request body)
		{
			var timeline = path.Length > 2 ? _timelines.FirstOrDefault(t => t.Key == path[2]) : null;
			var route = method + " " + string.Join("/", path.Skip(3).Take(1));
			if (route == "GET ")
			{
				timeline ??= path.Length == 2 ? _timelines.FirstOrDefault(t => t.SchemaName == query["schemaName"]) : null;
				return timeline == null ? (404, null) : (200, timeline.State());
			}
			if (route == "POST " && path.Length == 2)
			{
				var existing = _timelines.FirstOrDefault(t => t.Key == body.TimelineKey);
				if (existing != null && !body.OverwriteIfExists)
					return (409, $"Timeline {body.TimelineKey} exists.");
				_timelines.Remove(existing);
				timeline = new MasterTimeline { Key = body.TimelineKey, SchemaName = body.SchemaName, EnvironmentId = Guid.NewGuid().ToString("N") };
				_timelines.Add(timeline);
				return (200, timeline.State());
			}
			if (timeline == null)
				return (409, $"No timeline {(path.Length > 2 ? path[2] : null)}.");
			if (route == "DELETE lock")
			{
				if (timeline.LockKey == path[4])
					timeline.LockKey = null;
				return (204, null);
			}
			if (route == "GET changes")
			{
				var after = query["after"];
				var start = string.IsNullOrEmpty(after) ? 0 : timeline.Changes.FindIndex(c => c.ChangeId.ToString() == after) + 1;
				if (start == 0 && !string.IsNullOrEmpty(after))
					return (409, $"Timeline {timeline.Key} has no change {after}.");
				return (200, new TimelineSynchroniationChanges { Changes = timeline.Changes.Skip(start).Take(int.Parse(query["max"])).ToArray() });
			}
			if (route == "POST changes")
			{
				var last = timeline.Changes.LastOrDefault()?.ChangeId;
				if (body.ExpectedEnvironmentId != timeline.EnvironmentId || body.SchemaName != timeline.SchemaName)
					return (409, $"Timeline {timeline.Key} is {timeline.SchemaName} of environment {timeline.EnvironmentId}, not {body.SchemaName} of {body.ExpectedEnvironmentId}.");
				if (timeline.LockKey != null && timeline.LockKey != body.LockKey)
					return (409, $"Timeline {timeline.Key} is locked by another synchronization.");
				if (!Equals(last, body.ExpectedLastChangeId))
					return (409, $"Timeline {timeline.Key} ends at change {last}, not {body.ExpectedLastChangeId}.");
				if (body.Changes.Where((c, i) => c.ChangeId.Sequence != (last?.Sequence ?? 0) + i + 1).Any())
					return (409, $"Changes do not continue timeline {timeline.Key} from {last}.");
				timeline.LockKey = body.LockKey;
				timeline.Changes.AddRange(body.Changes);
				return (200, timeline.State());
			}
			return (404, null);
		}

		private class MasterTimeline
		{
			public string Key;
			public string SchemaName;
			public string EnvironmentId;
			public string LockKey;
			public List<Change> Changes = new List<Change>();

			public TimelineSynchronizationState State() => new TimelineSynchronizationState
			{
				TimelineKey = Key,
				SchemaName = SchemaName,
				EnvironmentId = EnvironmentId,
				LastChangeId = Changes.LastOrDefault()?.ChangeId,
			};
		}

		private class Request
		{
			public string TimelineKey { get; set; }
			public string SchemaName { get; set; }
			public bool OverwriteIfExists { get; set; }
			public string ExpectedEnvironmentId { get; set; }
			public RandomSequence ExpectedLastChangeId { get; set; }
			public Change[] Changes { get; set; }
			public string LockKey { get; set; }
		}
	}
}
