/*
 * Checks that the startup registry starts the tracker, index-upkeep and tag-list scheduler
 * services in registration order and stops them in reverse. It does this by capturing what they
 * write to standard error. NewDataFolder, which the sync tests share, makes a fresh temporary
 * folder holding the default settings.json.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.App;
using Oblatix.ManicTime.Shared.StartupServices;
using Xunit;

namespace ManicTime.Client.Tests
{
	public class StartupTests
	{
		public static string NewDataFolder()
		{
			// A random GUID name keeps parallel tests from sharing a data folder.
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mt-" + Guid.NewGuid().ToString("N"))).FullName;
			File.Copy(Path.Combine(AppContext.BaseDirectory, "settings.json"), Path.Combine(folder, "settings.json"));
			return folder;
		}

		[Fact]
		public async Task RegisteredServicesStartInOrderAndStopInReverse()
		{
			var log = new StringWriter();
			var error = Console.Error;
			// Swaps Console.Error for a StringWriter. The finally block restores the original so
			// that a failing test does not redirect later output.
			Console.SetError(log);
			try
			{
				using (var container = ClientContainer.Build(NewDataFolder()))
				{
					var registry = ClientContainer.AddStartupServices(container.Resolve<StartupServiceRegistry>());
					await registry.StartAsync(container, CancellationToken.None);
					await registry.StopAsync(CancellationToken.None);
				}
			}
			finally
			{
				Console.SetError(error);
			}
			// Keeps the fourth and fifth space-separated words of each line, joined by a space.
			// For a service line these are the name with its colon and the state, such as
			// "SystemEventTrackingService: Started". Shorter lines become " " and are dropped by
			// the filter.
			var lines = log.ToString().Split('\n').Select(l => l.Split(' ').Skip(3).FirstOrDefault() + " " + l.Split(' ').Skip(4).FirstOrDefault())
				.Where(l => l.StartsWith("SystemEventTrackingService:") || l.StartsWith("ClientTimelineIndexUpdateStartupService:") || l.StartsWith("ServerTagCombinationListSynchronizationSchedulerStartupService:"))
				.ToArray();
			Assert.Equal(new[]
			{
				"SystemEventTrackingService: Started",
				"ClientTimelineIndexUpdateStartupService: Succeded",
				"ServerTagCombinationListSynchronizationSchedulerStartupService: Succeded",
				"ServerTagCombinationListSynchronizationSchedulerStartupService: stopped",
				"ClientTimelineIndexUpdateStartupService: stopped",
				"SystemEventTrackingService: stopped",
			}, lines);
		}
	}
}
