/*
 * Program entry point. It checks for a single data-folder argument and, if settings.json is
 * missing, seeds it from the copy next to the executable. It then builds the container and starts
 * the registered startup services. While standard input is fed to the event tracker the program
 * keeps running; when input ends, the services are stopped and the container is disposed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using EventTrackerStub;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.App
{
	/// <summary>
	/// Starts the client on a data folder, passes standard input to the event tracker until it ends,
	/// then stops.
	/// Usage: ManicTime.Client.App DATA_FOLDER
	/// </summary>
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("Usage: ManicTime.Client.App DATA_FOLDER");
				// Exit code 2 for a wrong argument count; 0 on a normal end.
				return 2;
			}
			// CreateDirectory makes the folder and any parents if they are missing, and FullName
			// turns a relative argument into an absolute path.
			var dataFolder = Directory.CreateDirectory(args[0]).FullName;
			var settingsPath = Path.Combine(dataFolder, "settings.json");
			// Settings already in the folder are kept; the default copy is only placed when none
			// exist.
			if (!File.Exists(settingsPath))
				File.Copy(Path.Combine(AppContext.BaseDirectory, "settings.json"), settingsPath);

			using (var container = ClientContainer.Build(dataFolder))
			{
				var registry = ClientContainer.AddStartupServices(container.Resolve<StartupServiceRegistry>());
				await registry.StartAsync(container, CancellationToken.None).ConfigureAwait(false);
				ApplicationLog.WriteInfo("Started.");
				// Blocks until the tracker finishes reading standard input, that is, until input
				// reaches its end.
				await container.Resolve<LineEventTracker>().RunAsync(Console.In).ConfigureAwait(false);
				// Stops the services while still inside the using block, so they shut down before
				// the container they were resolved from is disposed.
				await registry.StopAsync(CancellationToken.None).ConfigureAwait(false);
				ApplicationLog.WriteInfo("Stopped.");
			}
			return 0;
		}
	}
}
