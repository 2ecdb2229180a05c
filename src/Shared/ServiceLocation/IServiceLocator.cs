/*
 * Gets an instance of the requested type from a dependency container.
 */
namespace Oblatix.ManicTime.Shared.ServiceLocation
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}
