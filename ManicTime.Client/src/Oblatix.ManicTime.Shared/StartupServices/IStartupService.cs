/*
 * Contracts for services that are started and stopped with the application. The registry adds
 * services by type and returns itself, so calls can be chained.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.StartupServices
{
	public interface IStartupService
	{
		Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

		Task StopAsync(CancellationToken cancellationToken);
	}

	public enum StartupServiceStartResult
	{
		Succeded,

		Started,
	}

	public interface IStartupServiceRegistry
	{
		IStartupServiceRegistry Add<T>() where T : IStartupService;
	}
}
