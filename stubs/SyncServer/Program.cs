// Stand-in for the sync server, which is not part of this client: a small HTTP server on
// 127.0.0.1 that answers the calls of WebRemoteTimelineSynchronizationDatabase and
// ServerTagCombinationListService. It keeps master timelines in memory and serves the
// tag-combination lists of a JSON file.
// Usage: SyncServer PORT [TAG_COMBINATION_LISTS_JSON]
using System;
using System.Net;
using System.Threading.Tasks;

namespace SyncServerStub
{
	public class SyncServer : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly TimelinesEndpoint _timelines = new TimelinesEndpoint();
		private readonly TagCombinationListsEndpoint _tagCombinationLists;

		public SyncServer(int port, string tagCombinationListsFile)
		{
			_tagCombinationLists = new TagCombinationListsEndpoint(tagCombinationListsFile);
			_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			_listener.Start();
			Task.Run(ServeAsync);
		}

		public static async Task Main(string[] args)
		{
			using (new SyncServer(int.Parse(args[0]), args.Length > 1 ? args[1] : null))
			{
				Console.Error.WriteLine($"Sync server stand-in listening on http://127.0.0.1:{args[0]}/");
				await Task.Delay(-1);
			}
		}

		private async Task ServeAsync()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync();
				}
				catch (Exception) when (!_listener.IsListening)
				{
					return;
				}
				_ = Task.Run(async () =>
				{
					try
					{
						var path = context.Request.Url.AbsolutePath;
						if (path.StartsWith("/api/tagcombinationlists"))
							await _tagCombinationLists.HandleAsync(context);
						else if (path.StartsWith("/api/timelines"))
							await _timelines.HandleAsync(context);
						else
							context.Response.StatusCode = 404;
					}
					catch (Exception e)
					{
						Console.Error.WriteLine(e);
						context.Response.StatusCode = 500;
					}
					context.Response.Close();
				});
			}
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}
}
