/*
 * Registered startup service types are resolved from the Autofac context and started one at a
 * time, and each is awaited before the next; only services whose start completed are recorded, and
 * those are the ones StopAsync stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices
{
	/// <summary>
	/// Holds the startup services in the order they were added; StartAsync resolves and starts
	/// them in that order, StopAsync stops the started ones in reverse.
	/// </summary>
	public class StartupServiceRegistry : IStartupServiceRegistry
	{
		private readonly List<Type> _serviceTypes = new List<Type>();
		private readonly List<IStartupService> _startedServices = new List<IStartupService>();

		public IStartupServiceRegistry Add<T>() where T : IStartupService
		{
			_serviceTypes.Add(typeof(T));
			return this;
		}

		public async Task StartAsync(IComponentContext context, CancellationToken cancellationToken)
		{
			foreach (var serviceType in _serviceTypes)
			{
				var service = (IStartupService)context.Resolve(serviceType);
				var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
				// A service is recorded only after its start completes, so one whose start throws,
				// and every service after it, is never stopped.
				_startedServices.Add(service);
				ApplicationLog.WriteInfo($"{serviceType.Name}: {result}");
			}
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			// Services added as A, B, C stop as C, B, A.
			foreach (var service in Enumerable.Reverse(_startedServices).ToArray())
			{
				await service.StopAsync(cancellationToken).ConfigureAwait(false);
				ApplicationLog.WriteInfo($"{service.GetType().Name}: stopped");
			}
			// An empty list makes a second StopAsync stop nothing.
			_startedServices.Clear();
		}
	}
}
