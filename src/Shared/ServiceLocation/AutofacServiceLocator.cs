/*
 * Implements IServiceLocator by resolving each requested type from the Autofac lifetime scope
 * given at construction.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.ServiceLocation
{
    public class AutofacServiceLocator : IServiceLocator
    {
        private readonly ILifetimeScope _scope;

        public AutofacServiceLocator(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public T GetInstance<T>()
        {
            return _scope.Resolve<T>();
        }
    }
}
