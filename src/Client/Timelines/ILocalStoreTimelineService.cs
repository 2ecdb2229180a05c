/*
 * Contract for reading the local store's timelines asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Timelines
{
    public interface ILocalStoreTimelineService
    {
        Task<LocalStoreTimeline[]> GetTimelinesAsync(CancellationToken cancellationToken);
    }
}
