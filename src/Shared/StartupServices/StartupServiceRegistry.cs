/*
 * Starts registered services in order and stops them in reverse. Add stores only a factory, so
 * each service is resolved from the locator when StartAsync reaches it. StartAsync awaits each
 * start before the next and records those that report Success; StopAsync then stops and forgets
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.ServiceLocation;

namespace Oblatix.ManicTime.Shared.StartupServices
{
    public class StartupServiceRegistry : IStartupServiceRegistry
    {
        private readonly IServiceLocator _serviceLocator;
        private readonly List<Func<IStartupService>> _factories = new List<Func<IStartupService>>();
        private readonly List<IStartupService> _started = new List<IStartupService>();

        public StartupServiceRegistry(IServiceLocator serviceLocator)
        {
            _serviceLocator = serviceLocator;
        }

        public IStartupServiceRegistry Add<T>() where T : IStartupService
        {
            _factories.Add(() => _serviceLocator.GetInstance<T>());
            return this;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // If a start throws, the loop ends there, and services already recorded stay for
            // StopAsync to stop.
            foreach (Func<IStartupService> factory in _factories)
            {
                IStartupService service = factory();
                // Only services that report success are stopped later.
                if (await service.StartAsync(cancellationToken).ConfigureAwait(false) == StartupServiceStartResult.Success)
                {
                    _started.Add(service);
                }
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Reverse of start order: A, B, C started are stopped as C, B, A.
            for (int i = _started.Count - 1; i >= 0; i--)
            {
                await _started[i].StopAsync(cancellationToken).ConfigureAwait(false);
            }

            _started.Clear();
        }
    }
}
