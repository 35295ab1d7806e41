using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace ManicTime.Client.ServerCommunication
{
	/// <summary>
	/// HTTP clients for a server from the settings: its URL as base address, its credentials and
	/// its default request headers.
	/// </summary>
	public class ServerHttpClientFactory
	{
		public HttpClient Create(string url, NetworkCredential credentials, IDictionary<string, string> defaultRequestHeaders)
		{
			var client = new HttpClient(new HttpClientHandler { Credentials = credentials, PreAuthenticate = credentials != null })
			{
				BaseAddress = new Uri(url.EndsWith("/") ? url : url + "/"),
			};
			if (credentials != null)
				client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
					Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{credentials.UserName}:{credentials.Password}")));
			foreach (var header in defaultRequestHeaders ?? new Dictionary<string, string>())
				client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
			return client;
		}
	}
}
