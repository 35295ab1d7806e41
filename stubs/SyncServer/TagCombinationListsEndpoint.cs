using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SyncServerStub
{
	/// <summary>
	/// Part of the sync server stand-in: serves the tag-combination lists of the JSON file named on
	/// its command line, read at each request so that editing the file changes the answer.
	/// </summary>
	public class TagCombinationListsEndpoint
	{
		private readonly string _file;

		public TagCombinationListsEndpoint(string file)
		{
			_file = file;
		}

		public async Task HandleAsync(HttpListenerContext context)
		{
			if (context.Request.HttpMethod != "GET" || context.Request.Url.AbsolutePath.TrimEnd('/') != "/api/tagcombinationlists")
			{
				context.Response.StatusCode = 404;
				return;
			}
			// Without a file the server has no lists.
			var json = _file == null ? "[]"u8.ToArray() : await File.ReadAllBytesAsync(_file);
			context.Response.ContentType = "application/json";
			await context.Response.OutputStream.WriteAsync(json);
		}
	}
}
