/*
 * Declares the asynchronous operations on timelines: fetch or create one by key, append changes,
 * find an entity's id or latest change by its key value, and read changes by sequence range, by id
 * list or after a given id. Each change query returns the timeline snapshot together with the
 * matching changes. TimelineLockService calls GetTimelineAsync after it has locked the keys.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        Task<Timeline> CreateTimelineAsync(string timelineKey, ChangeLogSchema schema, CancellationToken cancellationToken);
        Task<Timeline> AddChangesAsync(string timelineKey, IEnumerable<Change> changes, CancellationToken cancellationToken);
        Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken);
        Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken);
        /// <summary>
        /// In TimelineService, fromSequence is exclusive, toSequence is inclusive, and maxCount
        /// caps the result.
        /// </summary>
        Task<TimelineChanges> GetChangesAsync(string timelineKey, long fromSequence, long toSequence, int maxCount, CancellationToken cancellationToken);
        Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken);
        Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxCount, CancellationToken cancellationToken);
        Task<bool> TimelineContainsChangeAsync(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken);
    }
}
