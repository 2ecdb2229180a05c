/*
 * Registers SystemEventTrackingService with the startup service registry and returns that same
 * registry, so further Add calls can be chained after AddTrackerServices.
 */
using Oblatix.ManicTime.Shared.ServiceLocation;
using Oblatix.ManicTime.Shared.StartupServices;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;

namespace ManicTime.Client.Tracker.Storage.Sp
{
    public static class TrackerStartupServiceRegistryExtensions
    {      
        public static IStartupServiceRegistry AddTrackerServices(this IStartupServiceRegistry startupServiceRegistry)
        {            
            return startupServiceRegistry
                .Add<SystemEventTrackingService>();                
        }
    }
}
