/*
 * Exercises the tracker end to end on the real container. Each test starts a fresh Tracker and
 * queues activity or computer usage commands built from the helpers here. It flushes them with
 * RunAsync or by stopping the registry, then asserts on the changes stored in each timeline.
 * Activities sit at minute offsets from a fixed base time, so times compare exactly, and Of
 * filters changes by entity type and change type.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Storage;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Locking;
using Xunit;

namespace TrackerStorage.Tests
{
    public class TrackingTests
    {
        private const string Applications = "ManicTime/Applications";
        private const string Documents = "ManicTime/Documents";
        private const string ComputerUsage = "ManicTime/ComputerUsage";
        private static readonly DateTimeOffset Nine = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.FromHours(1));
        /// <summary>
        /// Shared by all tests, which is harmless because each test uses its own tracker and store.
        /// </summary>
        private static readonly Guid ActivityKey = Guid.NewGuid();

        /// <summary>
        /// Every call uses the same group key, so varying the name or icon lets a test see the
        /// group updated.
        /// </summary>
        private static ActivityTimelineDetails App(string groupName = "Editor", byte[] icon16 = null)
        {
            return new ActivityTimelineDetails
            {
                TimelineType = Applications, Name = "report.txt - Editor", GroupKey = "editor",
                Group = new TimelineGroup { TimelineType = Applications, Key = "editor", Name = groupName, Icon16 = icon16 }
            };
        }

        /// <summary>
        /// A document detail with a File group type, expected to land in the Files folder seeded
        /// for Documents.
        /// </summary>
        private static ActivityTimelineDetails Doc()
        {
            return new ActivityTimelineDetails
            {
                TimelineType = Documents, Name = "report.txt", GroupKey = "/home/report.txt",
                Group = new TimelineGroup { TimelineType = Documents, Key = "/home/report.txt", Name = "report.txt", GroupType = "ManicTime/File" }
            };
        }

        private static CreateActivity Create(Guid key, int fromMinute, int toMinute, params ActivityTimelineDetails[] details)
        {
            return new CreateActivity { Activity = new Activity { Key = key, StartTime = Nine.AddMinutes(fromMinute), EndTime = Nine.AddMinutes(toMinute), TimelineDetails = details } };
        }

        private static Change[] Of(Change[] changes, string entityType, ChangeType changeType)
        {
            return changes.Where(c => c.EntityType == entityType && c.ChangeType == changeType).ToArray();
        }

        [Fact]
        public async Task CreateActivityWritesGroupsAndActivitiesOnStop()
        {
            var tracker = await Tracker.StartAsync();
            // Add only queues the command; stopping the registry is what writes the batch.
            tracker.Add(TimelineCommandType.Activity, Create(ActivityKey, 0, 5, App(), Doc()));
            await tracker.Registry.StopAsync(CancellationToken.None);

            var app = await tracker.ChangesAsync(Applications);
            var doc = await tracker.ChangesAsync(Documents);
            // Files is one of the two folders seeded when the Documents timeline is created.
            int filesFolderId = doc.Single(c => c.NewValues.GetValueOrDefault<string>("key", null) == "ManicTime/Files").EntityId;
            Assert.Single(Of(app, EntityTypes.Group, ChangeType.New));
            Assert.Equal(filesFolderId, Of(doc, EntityTypes.Group, ChangeType.New).Single().NewValues.GetValue<int>("folderId"));
            // The document activity refers back to the application activity by its entity id.
            Assert.Equal(Of(app, EntityTypes.Activity, ChangeType.New).Single().EntityId, Of(doc, EntityTypes.Activity, ChangeType.New).Single().NewValues.GetValue<int>("applicationActivityId"));
            // The tabs around the entry type name match the log's tab-separated fields.
            Assert.Contains("\tChangeBatchCommited\t", tracker.Log());
        }

        [Fact]
        public async Task LaterBatchesUpdateAndDeleteTheCachedActivity()
        {
            var tracker = await Tracker.StartAsync();
            await tracker.RunAsync(TimelineCommandType.Activity, Create(ActivityKey, 0, 5, App(), Doc()));
            // Each RunAsync flushes, so these are four separate batches that must find the
            // activity by key across them.
            await tracker.RunAsync(TimelineCommandType.Activity, new UpdateActivity { ActivityKey = ActivityKey, EndTime = Nine.AddMinutes(10) });
            // No end time is given, so this update is expected to change nothing; Single below
            // fails if it adds an update.
            await tracker.RunAsync(TimelineCommandType.Activity, new UpdateActivity { ActivityKey = ActivityKey });
            await tracker.RunAsync(TimelineCommandType.Activity, new DeleteActivity { ActivityKey = ActivityKey });

            // Both timelines hold the activity, so each gets exactly one update and one delete.
            foreach (string schema in new[] { Applications, Documents })
            {
                var changes = Of(await tracker.ChangesAsync(schema), EntityTypes.Activity, ChangeType.Update);
                Assert.Equal(Nine.AddMinutes(10), changes.Single().NewValues.GetActivityTimeInterval().End);
                Assert.Single(Of(await tracker.ChangesAsync(schema), EntityTypes.Activity, ChangeType.Delete));
            }
        }

        [Fact]
        public async Task UncachedUpdateCreatesFromFallbackOrExtendsAMatchingActivity()
        {
            var tracker = await Tracker.StartAsync();
            // The key was never created, so the fallback creates the activity.
            await tracker.RunAsync(TimelineCommandType.Activity, new UpdateActivity { ActivityKey = ActivityKey, EndTime = Nine.AddMinutes(5), CreateFallback = Create(ActivityKey, 0, 5, App()) });
            Assert.Single(Of(await tracker.ChangesAsync(Applications), EntityTypes.Activity, ChangeType.New));

            var otherKey = Guid.NewGuid();
            // The fallback from minute 22 to 30 starts inside the activity from 20 to 25 with the
            // same details. That activity is extended to 30 instead of a third one being created.
            await tracker.RunAsync(TimelineCommandType.Activity, Create(otherKey, 20, 25, App()),
                new UpdateActivity { ActivityKey = Guid.NewGuid(), EndTime = Nine.AddMinutes(30), CreateFallback = Create(Guid.NewGuid(), 22, 30, App()) });
            var changes = await tracker.ChangesAsync(Applications);
            // Two new activities: the first fallback and the one for otherKey.
            Assert.Equal(2, Of(changes, EntityTypes.Activity, ChangeType.New).Length);
            Assert.Equal(Nine.AddMinutes(30), Of(changes, EntityTypes.Activity, ChangeType.Update).Single().NewValues.GetActivityTimeInterval().End);
        }

        [Fact]
        public async Task ComputerUsageMarksOnlyTheActiveGroupActive()
        {
            var tracker = await Tracker.StartAsync();
            // Two activities in one batch, one for each group seeded for ComputerUsage.
            await tracker.RunAsync(TimelineCommandType.ComputerUsage,
                Create(Guid.NewGuid(), 0, 5, new ActivityTimelineDetails { TimelineType = ComputerUsage, GroupKey = "ManicTime/Active" }),
                Create(Guid.NewGuid(), 5, 9, new ActivityTimelineDetails { TimelineType = ComputerUsage, GroupKey = "ManicTime/Away" }));

            var activities = Of(await tracker.ChangesAsync(ComputerUsage), EntityTypes.Activity, ChangeType.New);
            // The order follows the commands: the Active group gives true, Away gives false.
            Assert.Equal(new[] { true, false }, activities.Select(c => c.NewValues.GetValue<bool>("isActive")));
        }

        [Fact]
        public async Task AGroupMetAgainWithOtherValuesIsUpdatedOnce()
        {
            var tracker = await Tracker.StartAsync();
            // The first batch creates the group, the second changes its name and icon, and the
            // third repeats them.
            await tracker.RunAsync(TimelineCommandType.Activity, Create(Guid.NewGuid(), 0, 5, App("Editor", new byte[] { 1 })));
            await tracker.RunAsync(TimelineCommandType.Activity, Create(Guid.NewGuid(), 5, 9, App("Editor 2", new byte[] { 2 })));
            await tracker.RunAsync(TimelineCommandType.Activity, Create(Guid.NewGuid(), 9, 12, App("Editor 2", new byte[] { 2 })));

            // Exactly one update, because values equal to the last written ones produce none.
            var update = Of(await tracker.ChangesAsync(Applications), EntityTypes.Group, ChangeType.Update).Single();
            Assert.Equal("Editor 2", update.NewValues.GetValue<string>("name"));
            Assert.Equal(new byte[] { 2 }, update.NewValues.GetValue<byte[]>("icon16"));
        }

        [Fact]
        public async Task TheNextBatchReadsChangesThatAnotherWriterAdded()
        {
            var tracker = await Tracker.StartAsync();
            await tracker.RunAsync(TimelineCommandType.Activity, Create(ActivityKey, 0, 5, App()));
            string key = tracker.TimelineKey(Applications);
            Timeline timeline = await tracker.Store.GetTimelineAsync(key, CancellationToken.None);
            Change activity = Of(await tracker.ChangesAsync(Applications), EntityTypes.Activity, ChangeType.New).Single();
            // Another writer deletes the activity using its own change-log key and the sequence
            // right after the timeline's last change.
            await tracker.Store.AddChangesAsync(key, new[] { activity.CreateDelete(new RandomSequence("other", timeline.GetLastChangeId().Sequence + 1)) }, CancellationToken.None);

            // The activity is already deleted, so the command adds no second delete.
            await tracker.RunAsync(TimelineCommandType.Activity, new DeleteActivity { ActivityKey = ActivityKey });
            Assert.Single(Of(await tracker.ChangesAsync(Applications), EntityTypes.Activity, ChangeType.Delete));
        }

        [Fact]
        public async Task DisabledStorageDropsCommands()
        {
            // Disables local storage through the settings file before start.
            var tracker = await Tracker.StartAsync("{ \"tracking.localStore.enabled\": false }");
            tracker.Add(TimelineCommandType.Activity, Create(ActivityKey, 0, 5, App()));
            await tracker.Registry.StopAsync(CancellationToken.None);

            // No batch is created from the queued command.
            Assert.DoesNotContain("CommandBatchCreated", tracker.Log());
            // The tracked timelines were never ensured, since their settings entries are absent.
            Assert.DoesNotContain("localStore.timelines", System.IO.File.ReadAllText(System.IO.Path.Combine(tracker.DataFolder, "settings.json")));
        }

        [Fact]
        public async Task AGroupTheStoreDoesNotHoldFailsTheFlush()
        {
            var tracker = await Tracker.StartAsync();
            // A group key with no Group object, and no group stored under it.
            var details = new ActivityTimelineDetails { TimelineType = Applications, Name = "x", GroupKey = "missing" };

            // ThrowsAsync checks the exact type, so the flush must throw a plain Exception.
            var e = await Assert.ThrowsAsync<Exception>(() => tracker.RunAsync(TimelineCommandType.Activity, Create(ActivityKey, 0, 5, details)));
            Assert.StartsWith("Unknown group.", e.Message);
        }

        [Fact]
        public async Task ALockNotTakenInTimeReleasesWhatItTook()
        {
            // Built directly over a new TimelineService, not taken from a container.
            var lockService = new TimelineLockService(new TimelineService());
            // A zero timeout still succeeds here, since nothing holds b yet.
            using (await lockService.LockAndGetTimelinesForUpdateAsync(new[] { "b" }, TimeSpan.Zero, CancellationToken.None))
            {
                // b is held, so this request times out after 50 ms. Taking a at once on the next
                // line shows the failed request kept no lock on a.
                await Assert.ThrowsAsync<TimeoutException>(() => lockService.LockAndGetTimelinesForUpdateAsync(new[] { "b", "a" }, TimeSpan.FromMilliseconds(50), CancellationToken.None));
                (await lockService.LockAndGetTimelinesForUpdateAsync(new[] { "a" }, TimeSpan.Zero, CancellationToken.None)).Dispose();
            }
        }
    }
}
