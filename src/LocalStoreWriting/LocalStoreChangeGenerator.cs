/*
 * Turns tracker commands that create, delete or retime an activity into change records for the
 * local store's timelines, one state object per timeline type. Callers first lock through
 * LockAndGetTimelinesForUpdateAsync, which on first use resolves timeline keys, schemas and
 * document folder ids. CreateChangesByTimelineKeyAsync then replays changes written since the last
 * commit, runs each command against the per-timeline state and returns the states that gained
 * changes. CommitTimelineState stores the committed timeline snapshot and updates a per-timeline
 * LRU cache of activities, which later delete and update commands read to find the change to act
 * on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using ManicTime.Client.DocumentTracking;
using ManicTime.Client.Storage;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Locking;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
	/// <summary>
	/// Keeps timeline keys, folder ids, timeline snapshots and activity caches between batches, so
	/// one instance is meant to serve a sequence of lock, create and commit calls.
	/// </summary>
	public class LocalStoreChangeGenerator
	{
		private readonly ITimelineService _timelineService;
		private readonly LocalStoreChangeFactory _changeFactory;
		private readonly TimelineLockService _timelineLockService;
		private readonly TrackerTimelineService _trackerTimelineService;
		/// <summary>
		/// Maps a schema type name such as ManicTime/Documents to the key of the timeline using
		/// that schema. It is filled once by EnsureTimelinesExistAsync and is empty again after
		/// InvalidateCache.
		/// </summary>
		private readonly Dictionary<string, string> _timelineKeyByTimelineType = new Dictionary<string, string>();
		/// <summary>
		/// Holds the entity ids of the Documents timeline folders, keyed case-insensitively, so a
		/// document group's folder key finds its folder whatever its casing.
		/// </summary>
		private readonly Dictionary<string, int> _folderIdsByFolderKeys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Schemas of the tracked timelines, in the same order as the timelines they were taken
		/// from.
		/// </summary>
		private ChangeLogSchema[] _trackedSchemas = new ChangeLogSchema[] { };
		/// <summary>
		/// One LRU cache of up to 100 activities per timeline key, keyed by the activity Guid;
		/// delete and update commands can only reach activities still held here or supplied through
		/// a create fallback.
		/// </summary>
		private readonly Dictionary<string, LruCache<Guid, CachedActivity>> _activityCache = new Dictionary<string, LruCache<Guid, CachedActivity>>();
		/// <summary>
		/// Timeline as it was at its last commit. Comparing its last change id with the current
		/// timeline shows whether changes were written in the background since then.
		/// </summary>
		private readonly Dictionary<string, Timeline> _timelineCache = new Dictionary<string, Timeline>();

		#region Constructors

		public LocalStoreChangeGenerator(ITimelineService timelineService, LocalStoreChangeFactory changeFactory, TimelineLockService timelineLockService, TrackerTimelineService trackerTimelineService)
		{
			_timelineService = timelineService;
			_changeFactory = changeFactory;
			_timelineLockService = timelineLockService;
			_trackerTimelineService = trackerTimelineService;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Must run before CreateChangesByTimelineKeyAsync, because that method reads the schemas
		/// and keys this call fills. It locks every tracked timeline, waiting at most five seconds.
		/// </summary>
		public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("LocalStoreChangeGenerator.LockAndGetTimelinesForUpdateAsync"))
			{
				await EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);
				await EnsureDocumentTimelineFoldersExistAsync(cancellationToken).ConfigureAwait(false);
				var timelineKeys = _timelineKeyByTimelineType.Values.ToArray();
				return await _timelineLockService.LockAndGetTimelinesForUpdateAsync(timelineKeys, TimeSpan.FromSeconds(5.0), cancellationToken).ConfigureAwait(false);
			}
		}

		private async Task EnsureDocumentTimelineFoldersExistAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("LocalStoreChangeGenerator.EnsureDocumentTimelineFoldersExist"))
			{
				// Folder ids are resolved only once; later calls return here.
				if (_folderIdsByFolderKeys.Count > 0)
				{
					return;
				}

				// Relies on EnsureTimelinesExistAsync having run; the dictionary indexer throws
				// KeyNotFoundException if no Documents timeline was registered.
				string documentTimelineKey = _timelineKeyByTimelineType["ManicTime/Documents"];
				int? websiteFolderId = await _timelineService.GetEntityIdByEntityKeyAsync(documentTimelineKey, EntityTypes.Folder, "ManicTime/WebSites", cancellationToken).ConfigureAwait(false);
				if (!websiteFolderId.HasValue)
				{
					// Both folders must already exist in the Documents timeline; a missing one
					// stops the whole lock call.
					throw new Exception("Website folder is not created.");
				}

				int? fileFolderId = await _timelineService.GetEntityIdByEntityKeyAsync(documentTimelineKey, EntityTypes.Folder, "ManicTime/Files", cancellationToken).ConfigureAwait(false);
				if (!fileFolderId.HasValue)
				{
					throw new Exception("File folder is not created.");
				}

				_folderIdsByFolderKeys.Add("ManicTime/WebSites", websiteFolderId.Value);
				_folderIdsByFolderKeys.Add("ManicTime/Files", fileFolderId.Value);
			}
		}

		private async Task EnsureTimelinesExistAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("LocalStoreChangeGenerator.EnsureTimelinesExistAsync"))
			{
				// Keys are resolved once; after InvalidateCache the dictionary is empty and this
				// runs again.
				if (_timelineKeyByTimelineType.Count > 0)
				{
					return;
				}

				Timeline[] timelines = await _trackerTimelineService.EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);

				// Select keeps order, so index i of the schema array belongs to index i of the
				// timelines array in the loop below.
				_trackedSchemas = timelines.Select(t => t.Schema).ToArray();
				for (int i = 0; i < _trackedSchemas.Length; i++)
				{
					string timelineKey = timelines[i].TimelineKey;
					_timelineKeyByTimelineType.Add(_trackedSchemas[i].Type.Name, timelineKey);
					// Add throws ArgumentException if a type name or timeline key repeats, so each
					// tracked timeline needs a distinct schema type and key.
					_activityCache.Add(timelineKey, new LruCache<Guid, CachedActivity>(100));
				}
			}
		}

		/// <summary>
		/// The timelines passed in must each appear exactly once per tracked key, since Single
		/// below throws otherwise. Commands run in order against shared state, so a later command
		/// sees groups and activities an earlier one created.
		/// </summary>
		public async Task<LocalStoreChangeGeneratorTimelineState[]> CreateChangesByTimelineKeyAsync(Timeline[] timelines, TimelineCommandType timelineCommandType, IEnumerable<object> commands, CancellationToken cancellationToken)
		{
			using (Profiler.Task("LocalStoreChangeGenerator.CreateChangesByTimelineKey"))
			{
				// Activity commands write to the Applications and Documents timelines; every other
				// command type writes only to ComputerUsage.
				string[] timelineTypes = timelineCommandType == TimelineCommandType.Activity ? new[]
				{
					"ManicTime/Applications",
					"ManicTime/Documents"
				} : new[] { "ManicTime/ComputerUsage" };

				var stateByTimelineType = new Dictionary<string, LocalStoreProcessingTimelineState>();
				var trackedTimelines = _trackedSchemas
					.Where(t => timelineTypes.Contains(t.Type.Name))
					.Select(s => _timelineKeyByTimelineType[s.Type.Name])
					.Select(k => timelines.Single(t => t.TimelineKey == k))
					.ToArray();

				foreach (Timeline timeline in trackedTimelines)
				{
					var timelineState = new LocalStoreProcessingTimelineState(timeline);
					stateByTimelineType.Add(timeline.Schema.Type.Name, timelineState);

					//
					// Add all changes that were added in the background to local store
					//
					var cachedTimeline = _timelineCache.GetValueOrDefault(timeline.TimelineKey);
					// Without a snapshot, on the first batch or after InvalidateCache, no catch-up
					// happens. With one, a differing last change id means changes were written
					// outside this generator since the last commit.
					if (cachedTimeline != null && !Equals(timeline.GetLastChangeId(), cachedTimeline.GetLastChangeId()))
					{
						// A large gap reloads only recent history instead of paging through it.
						// Example: cached sequence 5000 and current 20000 differ by 15000, which
						// is over 10000, so changes 10000 to 20000 are read and the activity cache
						// is cleared.
						if (cachedTimeline.PrivateChangeLog?.CommitedRange != null && timeline.GetLastChangeId() != null && cachedTimeline.GetLastChangeId() != null && timeline.GetLastChangeId().Sequence - cachedTimeline.GetLastChangeId().Sequence > 10000)
						{
							await InitializeTimelineCacheWithRecentChangesAsync(10000, timeline, timelineState, cancellationToken).ConfigureAwait(false);
						}
						else
						{
							await RefreshTimelineCacheAsync(cachedTimeline, timeline, timelineState, cancellationToken).ConfigureAwait(false);
						}
					}
				}

				//
				// Add commands to local store
				//
				foreach (object command in commands)
				{
					// Each command is offered to the create, delete and update handlers in turn
					// through ProcessCommandAsync.
					await ProcessCommandAsync(command, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false);
				}

				//
				// Refresh activity cache with commands
				// 
				foreach (Timeline timeline in trackedTimelines)
				{
					LocalStoreProcessingTimelineState timelineState = stateByTimelineType[timeline.Schema.Type.Name];
					LruCache<Guid, CachedActivity> activityCache = _activityCache[timeline.TimelineKey];
					// Indexes the cached activities by entity id so the newest change produced for
					// each cached activity in this batch can be matched back to its cache entry.
					var cachedActivitiesById = activityCache.GetAll().ToDictionary(kv => kv.Value.Change.EntityId, kv => kv);
					timelineState.GetLastActivityChanges()
						.Where(c => cachedActivitiesById.ContainsKey(c.EntityId))
						.Each(c =>
						{
							var kv = cachedActivitiesById[c.EntityId];
							// A deleted activity is dropped from the cache at once, so later
							// batches cannot update it.
							if (c.ChangeType == ChangeType.Delete)
							{
								activityCache.Remove(kv.Key);
								return;
							}

							// The group key is read from the state's entity key map for the
							// change's groupId; when the state has no key for that id, the
							// previously cached group key is kept.
							activityCache[kv.Key] = new CachedActivity(c, (string)timelineState.GetEntityKeyByEntityId(c.NewValues.GetValue<int>("groupId")) ?? kv.Value.GroupKey);
						});
				}

				// Timelines that gained no changes are left out, so callers may receive fewer
				// states than tracked timelines.
				return stateByTimelineType.Values
					.Where(s => s.ContainsChanges)
					.Select(s => new LocalStoreChangeGeneratorTimelineState(s.TimelineKey, s.LastChangeIdBeforeUpdate, s.LastEntityIdBeforeUpdate, s.GetChanges(), s.GetEntityKeysByEntityIds()))
					.ToArray();
			}
		}

		/// <summary>
		/// The activity cache is emptied first because a gap this large leaves its entries without
		/// the changes that followed them.
		/// </summary>
		private async Task InitializeTimelineCacheWithRecentChangesAsync(int changeCount, Timeline timeline, LocalStoreProcessingTimelineState timelineState, CancellationToken cancellationToken)
		{
			_activityCache[timeline.TimelineKey].Clear();

			var toSequence = timeline.GetLastChangeId().Sequence;
			// Example: a last sequence of 20000 and a count of 10000 requests changes from 10000
			// to 20000, at most 10000 of them.
			var fromSequence = toSequence - changeCount;
			TimelineChanges timelineChanges = await _timelineService.GetChangesAsync(timeline.TimelineKey, fromSequence, toSequence, changeCount, cancellationToken).ConfigureAwait(false);
			if (!timelineChanges.Changes.Any())
			{
				return;
			}

			// No cached activities are passed, so every activity change read here enters the state
			// unfiltered.
			PopulateTimelineStateWithChanges(timelineState, timelineChanges, null);
		}

		private async Task RefreshTimelineCacheAsync(Timeline cachedTimeline, Timeline timeline, LocalStoreProcessingTimelineState timelineState, CancellationToken cancellationToken)
		{
			using (Profiler.Task("LocalStoreChangeGenerator.RefreshTimelineCache"))
			{
				if (Equals(cachedTimeline.GetLastChangeId(), timeline.GetLastChangeId()))
				{
					return;
				}

				LruCache<Guid, CachedActivity> activityCache = _activityCache[timeline.TimelineKey];
				// Pairs each cached activity with its time interval so
				// PopulateTimelineStateWithChanges can keep changes that overlap a cached
				// activity.
				var cachedActivitiesById = activityCache.GetAll().ToDictionary(kv => kv.Value.Change.EntityId, kv => Tuple.Create(kv.Value, kv.Value.Change.NewValues.GetActivityTimeInterval()));
				RandomSequence fetchChangesAfterSequence = cachedTimeline.GetLastChangeId();
				// When the private change log key has changed and the timeline no longer holds the
				// cached last change, reading resumes from the new log's ContinuesFrom point.
				// Cached activities older than that point stay as they are; all others, or all of
				// them when ContinuesFrom is null, are marked stale.
				if (cachedTimeline.GetLastChangeId() != null && cachedTimeline.PrivateChangeLogKey != null && cachedTimeline.PrivateChangeLogKey != timeline.PrivateChangeLogKey && !(await _timelineService.TimelineContainsChangeAsync(timeline.TimelineKey, cachedTimeline.GetLastChangeId(), cancellationToken).ConfigureAwait(false)))
				{
					fetchChangesAfterSequence = timeline.PrivateChangeLog.ContinuesFrom;
					foreach (var kv in activityCache.GetAll())
					{
						activityCache[kv.Key] = fetchChangesAfterSequence != null && kv.Value.Change.ChangeId.Sequence < fetchChangesAfterSequence.Sequence ? kv.Value : kv.Value.SetStale();
					}
				}

				TimelineChanges timelineChanges;
				do
				{
					// Reads in pages of up to 1000 changes after the last sequence seen.
					timelineChanges = await _timelineService.GetNewChangesAsync(timeline.TimelineKey, fetchChangesAfterSequence, 1000, cancellationToken).ConfigureAwait(false);
					if (!timelineChanges.Changes.Any())
					{
						// An empty page ends the loop even if the timeline's reported last change
						// was not reached.
						break;
					}

					PopulateTimelineStateWithChanges(timelineState, timelineChanges, cachedActivitiesById);
					// The next page starts after the last change of this page; the loop stops once
					// that change equals the last change id of the timeline returned with the
					// page.
					fetchChangesAfterSequence = timelineChanges.Changes.Last().ChangeId;
				} while (!fetchChangesAfterSequence.Equals(timelineChanges.Timeline.GetLastChangeId()));
			}
		}

		/// <summary>
		/// Call after the changes of a state have been written. The snapshot stored here is what
		/// the next CreateChangesByTimelineKeyAsync compares against. The state's entity key map
		/// must hold a Guid for each activity id and a string for each group id used; the casts
		/// throw otherwise.
		/// </summary>
		public void CommitTimelineState(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
		{
			_timelineCache[timeline.TimelineKey] = timeline;

			LruCache<Guid, CachedActivity> activityCache = _activityCache[timeline.TimelineKey];
			foreach (Change change in timelineState.Changes.Where(c => c.EntityType == EntityTypes.Activity))
			{
				Guid activityKey = (Guid)timelineState.EntityKeyByEntityId[change.EntityId];
				switch (change.ChangeType)
				{
					case ChangeType.New:
					case ChangeType.Update:
						activityCache[activityKey] = new CachedActivity(change, (string)timelineState.EntityKeyByEntityId[change.NewValues.GetValue<int>("groupId")]);
						break;
					case ChangeType.Delete:
						activityCache.Remove(activityKey);
						break;
					default:
						// Only New, Update and Delete are expected for activity changes.
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		private void PopulateTimelineStateWithChanges(LocalStoreProcessingTimelineState timelineState, TimelineChanges timelineChanges, Dictionary<int, Tuple<CachedActivity, ActivityTimeInterval>> cachedActivitiesById)
		{
			// Reversing before grouping makes First pick the newest change of each activity.
			// Example: changes for entity 7 at sequences 10, 12 and 15 keep only sequence 15.
			IEnumerable<Change> changes = timelineChanges.Changes
				.Reverse()
				.Where(c => c.EntityType == EntityTypes.Activity)
				.GroupBy(c => c.EntityId)
				.Select(g => g.First());

			// During a refresh a change is kept only when its activity is cached and not stale, or
			// when its interval overlaps, in local time, the interval of any cached activity. An
			// uncached activity therefore enters the state only through such an overlap.
			if (cachedActivitiesById != null)
			{
				changes = changes
					.Select(c => new
					{
						Change = c,
						TimeInterval = c.NewValues.GetActivityTimeInterval(),
						CachedActivity = cachedActivitiesById.GetValueOrDefault(c.EntityId)?.Item1
					})
					.Where(x => x.CachedActivity?.IsStale == false || cachedActivitiesById.Values.Any(ca => ca.Item2.LocalTimesIntersectWith(x.TimeInterval)))
					.Select(x => x.Change);
			}

			changes.Each(c => { timelineState.SetLastChangeByActivityId(c.EntityId, c); });

			// Group changes run in their original order, so a later change of the same key
			// overwrites an earlier one.
			timelineChanges.Changes
				.Where(c => c.EntityType == EntityTypes.Group)
				.Each(c =>
				{
					if (c.ChangeType == ChangeType.New)
					{
						timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), c);
					}
					else if (c.ChangeType == ChangeType.Update)
					{
						// A rename clears the mapping under the old key before the new key is set.
						if (c.OldValues.ContainsKey("key"))
						{
							timelineState.SetGroupChange(c.OldValues.GetValue<string>("key"), null);
						}

						timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), c);
					}
					else if (c.ChangeType == ChangeType.Delete)
					{
						// A delete clears the mapping under the key found in its new values.
						timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), null);
					}
				});
		}

		/// <summary>
		/// Each handler returns false when the cast gives null, so a command that matches none of
		/// the three types produces no change.
		/// </summary>
		private async Task ProcessCommandAsync(object command, string[] timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
		{
			if (await ProcessCreateActivityEventAsync(command as CreateActivity, stateByTimelineType, cancellationToken).ConfigureAwait(false))
			{
				return;
			}

			if (await ProcessDeleteActivityEventAsync(command as DeleteActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false))
			{
				return;
			}

			await ProcessUpdateActivityTimeAsync(command as UpdateActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false);
		}

		private async Task<bool> ProcessCreateActivityEventAsync(CreateActivity createActivity, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
		{
			if (createActivity == null)
			{
				return false;
			}

			Change applicationChange = null;
			// Applications details run first so that the Documents activity created afterwards can
			// take the application activity's entity id.
			foreach (ActivityTimelineDetails activityTimelineDetails in createActivity.Activity.TimelineDetails.OrderBy(t => t.TimelineType == "ManicTime/Applications" ? 0 : 1))
			{
				// The returned change is the latest Applications activity change, handed on to the
				// next timeline's details.
				applicationChange = await ProcessCreateActivityAsync(createActivity, stateByTimelineType, activityTimelineDetails, applicationChange, cancellationToken).ConfigureAwait(false);
			}

			return true;
		}

		private async Task<Change> ProcessCreateActivityAsync(CreateActivity createActivity, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, ActivityTimelineDetails activityTimelineDetails, Change applicationChange, CancellationToken cancellationToken)
		{
			// The group is created or updated before use, so the lookup below finds it in the
			// state.
			await CreateGroupIfNotExistsAsync(activityTimelineDetails.Group, stateByTimelineType, cancellationToken).ConfigureAwait(false);

			LocalStoreProcessingTimelineState timelineState = stateByTimelineType[activityTimelineDetails.TimelineType];
			Change groupChange = await GetGroupChangeAsync(timelineState, activityTimelineDetails.GroupKey, cancellationToken).ConfigureAwait(false);
			// A group found neither in the batch state nor in the store stops the batch with an
			// exception.
			if (groupChange == null)
			{
				throw new Exception("Unknown group. TimelineKey: " + timelineState.TimelineKey + "; GroupKey: " + activityTimelineDetails.GroupKey);
			}

			// The parent id is set only for Documents activities that follow an Applications
			// activity. The boolean argument is false only for ComputerUsage activities whose
			// group key is not ManicTime/Active.
			Change change = _changeFactory.CreateActivityChange(timelineState.TimelineSchema, timelineState.UpdateLastChangeId(), timelineState.UpdateLastEntityId(), 
				activityTimelineDetails.TimelineType == "ManicTime/Documents" && applicationChange != null ? (int?)applicationChange.EntityId : null, activityTimelineDetails.Name, 
				groupChange.EntityId, activityTimelineDetails.TimelineType != "ManicTime/ComputerUsage" || activityTimelineDetails.GroupKey == "ManicTime/Active",
				createActivity.Activity.StartTime, createActivity.Activity.EndTime, createActivity.Activity.RemoteClientAddress);

			if (activityTimelineDetails.TimelineType == "ManicTime/Applications")
			{
				applicationChange = change;
			}

			timelineState.AddChange(change, createActivity.Activity.Key);
			return applicationChange;
		}

		private async Task CreateGroupIfNotExistsAsync(TimelineGroup group, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
		{
			// Activities without a group object rely on the group already existing.
			if (group == null)
			{
				return;
			}

			LocalStoreProcessingTimelineState timelineState = stateByTimelineType[group.TimelineType];
			Change existingGroupChange = await GetGroupChangeAsync(timelineState, group.Key, cancellationToken).ConfigureAwait(false);
			// An existing group is never created twice; it can only be updated.
			if (existingGroupChange != null)
			{
				UpdateGroupIfChanged(existingGroupChange, group, timelineState);
				return;
			}

			Change groupChange;
			if (group.TimelineType == "ManicTime/Applications")
			{
				groupChange = _changeFactory.CreateApplicationGroupChange(timelineState.TimelineSchema, timelineState.UpdateLastChangeId(), timelineState.UpdateLastEntityId(),
					group.Name, group.Color.ToRgbString(), null, group.Icon16, group.Icon32, null, group.Key, group.FileName, group.Company, group.FullPath, group.Description);
			}
			else if (group.TimelineType == "ManicTime/Documents")
			{
				// The group type is mapped to a folder key, and the folder id resolved in
				// EnsureDocumentTimelineFoldersExistAsync is looked up from it; a null group type
				// gives no folder.
				string normalizedFolderKey = group.GroupType == null ? null : DocumentFolderKeyMapper.Get(group.GroupType);
				groupChange = _changeFactory.CreateDocumentGroupChange(timelineState.UpdateLastChangeId(), timelineState.UpdateLastEntityId(), group.Name,
					group.Color.ToRgbString(), null, group.Icon16, group.Icon32, normalizedFolderKey == null ? (int?)null : _folderIdsByFolderKeys.GetValueOrDefault(normalizedFolderKey), group.Key, group.GroupType, group.FullPath);
			}
			else
			{
				// Groups can only be created on the Applications and Documents timelines; any
				// other timeline type throws.
				throw new InvalidOperationException("Unknown timeline type: " + group.TimelineType);
			}

			timelineState.AddChange(groupChange, group.Key);
		}

		private void UpdateGroupIfChanged(Change existingGroupChange, TimelineGroup group, LocalStoreProcessingTimelineState timelineState)
		{
			// The group's current values are taken from the last change recorded for it.
			EntityValues oldValues = existingGroupChange.NewValues;
			EntityValues newValues = oldValues;
			// Only Applications groups are compared; groups on other timelines are never updated
			// here.
			if (group.TimelineType == "ManicTime/Applications")
			{
				// A new 16-pixel icon replaces the color and both icons together; a null icon is
				// never treated as a change.
				if (group.Icon16 != null && !group.Icon16.IsEqualTo(oldValues.GetValueOrDefault<byte[]>("icon16", null)))
				{
					newValues = newValues.AddOrReplaceWith(EntityValues
						.CreateNonNullValues(new KeyValuePair<string, object>("color", group.Color.ToRgbString()),
							new KeyValuePair<string, object>("icon16", group.Icon16),
							new KeyValuePair<string, object>("icon32", group.Icon32)));
				}

				if (oldValues.GetValueOrDefault<string>("name", null) != group.Name)
				{
					newValues = newValues.AddOrReplaceWith(EntityValues
						.CreateNonNullValues(new KeyValuePair<string, object>("name", group.Name)));
				}
			}

			// newValues differs from oldValues only when one of the branches above assigned it, so
			// this detects whether anything changed.
			if (ReferenceEquals(newValues, oldValues))
			{
				return;
			}

			Change groupChange = existingGroupChange.CreateUpdate(timelineState.UpdateLastChangeId(), newValues);
			timelineState.AddChange(groupChange, group.Key);
		}

		/// <summary>
		/// Returns true for any delete command, even when no timeline held the activity.
		/// </summary>
		private async Task<bool> ProcessDeleteActivityEventAsync(DeleteActivity deleteActivity, IEnumerable<string> timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
		{
			if (deleteActivity == null)
			{
				return false;
			}

			foreach (string timelineType in timelineTypes)
			{
				LocalStoreProcessingTimelineState timelineState = stateByTimelineType[timelineType];
				// Activities missing from the cache cannot be deleted, because their change cannot
				// be found.
				CachedActivity cachedActivity = _activityCache[timelineState.TimelineKey].GetValueOrDefault(deleteActivity.ActivityKey);
				if (cachedActivity != null)
				{
					// A change produced earlier in this batch wins over the cached one.
					Change change = timelineState.GetLastChangeByActivityId(cachedActivity.Change.EntityId) ?? cachedActivity.Change;
					// Re-reads the change by id from the store and ignores a delete, so an
					// activity already deleted does not get a second delete.
					Change changeFromLocalCache = (await _timelineService.GetChangesAsync(timelineState.TimelineKey, new[] { change.ChangeId }, cancellationToken).ConfigureAwait(false)).Changes.FirstOrDefault(c => c.ChangeType != ChangeType.Delete);
					if (changeFromLocalCache != null)
					{
						Change deleteChange = changeFromLocalCache.CreateDelete(timelineState.UpdateLastChangeId());
						timelineState.AddChange(deleteChange, deleteActivity.ActivityKey);
					}
				}
			}

			return true;
		}

		private async Task<bool> ProcessUpdateActivityTimeAsync(UpdateActivity updateActivity, IEnumerable<string> timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
		{
			// An update without a start or end time is ignored.
			if (updateActivity == null || (updateActivity.StartTime == null && updateActivity.EndTime == null))
			{
				return false;
			}

			foreach (string timelineType in timelineTypes)
			{
				var timelineState = stateByTimelineType[timelineType];
				var cachedActivity = _activityCache[timelineState.TimelineKey].GetValueOrDefault(updateActivity.ActivityKey);
				if (cachedActivity == null)
				{
					// Without a cached activity, only a fallback create can apply.
					if (updateActivity.CreateFallback == null)
					{
						continue;
					}

					ActivityTimelineDetails activityDetails = updateActivity.CreateFallback.Activity.TimelineDetails.SingleOrDefault(td => td.TimelineType == timelineType);
					if (activityDetails == null)
					{
						continue;
					}

					// Prefers extending an existing activity with the same group and name whose
					// interval holds the fallback start, excluding the start and including the
					// end, and has the same offset. Example: an activity from 10:00 to 10:05 and a
					// fallback from 10:05 to 10:07 give one activity from 10:00 to 10:07.
					Change changeToExtend = await FindActivityChangeToExtendAsync(timelineState, activityDetails, updateActivity.CreateFallback.Activity.StartTime, cancellationToken).ConfigureAwait(false);
					if (changeToExtend != null)
					{
						ActivityTimeInterval extendedActivityTimeInterval = ActivityTimeInterval.CreateValidOrNull(changeToExtend.NewValues.GetActivityTimeInterval().Start, updateActivity.CreateFallback.Activity.EndTime);
						if (extendedActivityTimeInterval == null)
						{
							throw new InvalidOperationException("Invalid time interval: " + $"({changeToExtend.NewValues.GetActivityTimeInterval().Start} - {changeToExtend.NewValues.GetActivityTimeInterval().End}), " + $"({updateActivity.CreateFallback.Activity.StartTime} - {updateActivity.CreateFallback.Activity.EndTime})");
						}

						// The interval only grows; a fallback ending earlier leaves the activity
						// as it is.
						if (extendedActivityTimeInterval.End > changeToExtend.NewValues.GetActivityTimeInterval().End)
						{
							Change extendedChange = changeToExtend.CreateUpdate(timelineState.UpdateLastChangeId(), changeToExtend.NewValues.AddOrReplaceWith(new EntityValues(extendedActivityTimeInterval.CreateFieldValue())));
							timelineState.AddChange(extendedChange, updateActivity.ActivityKey);
						}

						continue;
					}

					// No Applications change is passed, so a fallback Documents activity gets no
					// parent.
					await ProcessCreateActivityAsync(updateActivity.CreateFallback, stateByTimelineType, activityDetails, null, cancellationToken).ConfigureAwait(false);
					continue;
				}

				ActivityTimeInterval timeInterval = cachedActivity?.Change.NewValues.GetActivityTimeInterval();
				// A stale cached activity ignores the state, since its entity id may belong to a
				// replaced change log.
				Change appropriateChange = cachedActivity.IsStale ? null : timelineState.GetLastChangeByActivityId(cachedActivity.Change.EntityId);
				Change lastChangeForActivity = appropriateChange;

				Change groupChange = await GetGroupChangeAsync(timelineState, cachedActivity.GroupKey, cancellationToken).ConfigureAwait(false);
				if (groupChange == null)
				{
					throw new InvalidOperationException("Group not found for key '" + cachedActivity.GroupKey + "'.");
				}

				// Chooses the change to modify: the cached change when the state has none and it
				// is not stale; otherwise the newest state change matching the cached activity's
				// group, start, end and other fields.
				if (lastChangeForActivity == null && !cachedActivity.IsStale)
				{
					lastChangeForActivity = cachedActivity.Change;
				}
				else if (lastChangeForActivity == null || !AreChangeActivitiesEqual(cachedActivity.Change, lastChangeForActivity, groupChange.EntityId, timeInterval.Start, timeInterval.End))
				{
					lastChangeForActivity = FindActivityChange(timelineState.GetLastActivityChanges(), cachedActivity.Change, groupChange.EntityId, timeInterval.Start, timeInterval.End);
				}

				if (lastChangeForActivity != null)
				{
					var changeTimeInterval = ActivityTimeInterval.Get(lastChangeForActivity.NewValues);
					if (lastChangeForActivity.ChangeType == ChangeType.Delete)
					{
						// A deleted activity is not reopened. An end-only extension instead adds a
						// new activity running from the deleted one's end. Example: deleted 10:00
						// to 10:10 and EndTime 10:15 give a new activity from 10:10 to 10:15.
						if (updateActivity.StartTime == null && updateActivity.EndTime != null && updateActivity.EndTime > changeTimeInterval.End)
						{
							var updatedTimeInterval = ActivityTimeInterval.CreateValidOrNull(changeTimeInterval.End, (DateTimeOffset)updateActivity.EndTime);
							if (updatedTimeInterval == null)
							{
								throw new InvalidOperationException("Invalid time interval: " + $"({changeTimeInterval.Start} - {changeTimeInterval.End}), " + $"({updateActivity.StartTime} - {updateActivity.EndTime})");
							}

							var updatedFields = new EntityValues(updatedTimeInterval.CreateFieldValue());
							var change = Change.CreateNew(timelineState.UpdateLastChangeId(), EntityTypes.Activity, timelineState.UpdateLastEntityId(), lastChangeForActivity.NewValues.AddOrReplaceWith(updatedFields));
							timelineState.AddChange(change, updateActivity.ActivityKey);
						}
					}
					else
					{
						// A bound missing from the command keeps the activity's current value.
						DateTimeOffset start = updateActivity.StartTime ?? changeTimeInterval.Start;
						DateTimeOffset end = updateActivity.EndTime ?? changeTimeInterval.End;
						ActivityTimeInterval updatedTimeInterval = ActivityTimeInterval.CreateValidOrNull(start, end);
						if (updatedTimeInterval == null)
						{
							throw new InvalidOperationException("Invalid time interval: " + $"({changeTimeInterval.Start} - {changeTimeInterval.End}), " + $"({updateActivity.StartTime} - {updateActivity.EndTime})");
						}

						var updatedFields = new EntityValues(updatedTimeInterval.CreateFieldValue());
						// CreateUpdate receives the UpdateLastChangeId method itself here, and its
						// result may be null, which is checked before adding.
						Change updatedChange = lastChangeForActivity.CreateUpdate(timelineState.UpdateLastChangeId, lastChangeForActivity.NewValues.AddOrReplaceWith(updatedFields));
						if (updatedChange != null)
						{
							timelineState.AddChange(updatedChange, updateActivity.ActivityKey);
						}
					}
				}
				else
				{
					// With no matching change, only end-only extensions past the cached end are
					// handled.
					if (updateActivity.StartTime == null && updateActivity.EndTime != null && updateActivity.EndTime > timeInterval.End)
					{
						if (appropriateChange == null)
						{
							// Searches with the start unconstrained and the end equal to the
							// cached end.
							appropriateChange = FindActivityChange(timelineState.GetLastActivityChanges(), cachedActivity.Change, groupChange.EntityId, null, timeInterval.End);
						}

						ActivityTimeInterval appropriateLocalInterval = appropriateChange?.NewValues.GetActivityTimeInterval();
						// When nothing matches, the match is deleted, or it ends earlier in local
						// time, a new activity covers the gap from the cached end to the new end.
						if (appropriateChange == null || appropriateChange.ChangeType == ChangeType.Delete || appropriateLocalInterval.EndLocal < timeInterval.EndLocal)
						{
							ActivityTimeInterval updatedTimeInterval = ActivityTimeInterval.CreateValidOrNull(timeInterval.End, (DateTimeOffset)updateActivity.EndTime);
							if (updatedTimeInterval == null)
							{
								throw new InvalidOperationException("Invalid time interval: " + $"({timeInterval.Start} - {timeInterval.End}), " + $"({updateActivity.StartTime} - {updateActivity.EndTime})");
							}

							var updatedFields = new EntityValues(updatedTimeInterval.CreateFieldValue());
							var change = Change.CreateNew(timelineState.UpdateLastChangeId(), EntityTypes.Activity, timelineState.UpdateLastEntityId(), cachedActivity.Change.NewValues.AddOrReplaceWith(updatedFields));
							timelineState.AddChange(change, updateActivity.ActivityKey);
						}
						else if (appropriateLocalInterval.EndLocal.Equals(timeInterval.EndLocal))
						{
							ActivityTimeInterval updatedTimeInterval = ActivityTimeInterval.CreateValidOrNull(appropriateLocalInterval.Start, (DateTimeOffset)updateActivity.EndTime);
							if (updatedTimeInterval == null)
							{
								throw new InvalidOperationException("Invalid time interval: " + $"({timeInterval.Start} - {timeInterval.End}), " + $"({appropriateLocalInterval.Start} - {appropriateLocalInterval.End})");
							}

							var updatedFields = new EntityValues(updatedTimeInterval.CreateFieldValue());
							Change updatedChange = appropriateChange.CreateUpdate(timelineState.UpdateLastChangeId, appropriateChange.NewValues.AddOrReplaceWith(updatedFields));
							if (updatedChange != null)
							{
								timelineState.AddChange(updatedChange, updateActivity.ActivityKey);
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Start and end are compared only when given. groupId is compared with the parameter, not
		/// with the old change. Every other field must exist in the old change with an equal value,
		/// and both changes must hold the same number of fields.
		/// </summary>
		private bool AreChangeActivitiesEqual(Change oldChange, Change change, int groupId, DateTimeOffset? start = null, DateTimeOffset? end = null)
		{
			if (start != null && change.NewValues.GetActivityTimeInterval().Start != start || end != null && change.NewValues.GetActivityTimeInterval().End != end)
			{
				return false;
			}

			return change.NewValues.GetValue<int>("groupId") == groupId
				&& change.NewValues.Count == oldChange.NewValues.Count
				&& change.NewValues.All(kv => kv.Key == ActivityTimeInterval.FieldName || kv.Key == "groupId" || (oldChange.NewValues.ContainsKey(kv.Key) && EntityValues.ValuesEqual(oldChange.NewValues[kv.Key], kv.Value)));
		}

		private async Task<Change> GetGroupChangeAsync(LocalStoreProcessingTimelineState timelineState, string groupKey, CancellationToken cancellationToken)
		{
			Change groupChange;
			// Looks in the batch state first and goes to the store only on a miss.
			if (!timelineState.TryGetGroupChangeByGroupKey(groupKey, out groupChange))
			{
				groupChange = await _timelineService.GetLastChangeByEntityKeyAsync(timelineState.TimelineKey, EntityTypes.Group, groupKey, cancellationToken).ConfigureAwait(false);
				// The store result is written to the state even when it is null.
				timelineState.SetGroupChange(groupKey, groupChange);
			}

			return groupChange;
		}

		private Change FindActivityChange(IEnumerable<Change> changes, Change cachedChange, int groupId, DateTimeOffset? start, DateTimeOffset? end)
		{
			// Reversing makes the newest matching activity change win.
			return changes.Reverse().FirstOrDefault(c => c.EntityType == EntityTypes.Activity && AreChangeActivitiesEqual(cachedChange, c, groupId, start, end));
		}

		private async Task<Change> FindActivityChangeToExtendAsync(LocalStoreProcessingTimelineState timelineState, ActivityTimelineDetails activityDetails, DateTimeOffset updateStart, CancellationToken cancellationToken)
		{
			// Reads the group id from the store, and returns null when the group is unknown, so
			// nothing can be extended.
			int? groupId = await _timelineService.GetEntityIdByEntityKeyAsync(timelineState.TimelineKey, EntityTypes.Group, activityDetails.GroupKey, cancellationToken).ConfigureAwait(false);
			if (groupId == null)
			{
				return null;
			}

			// Keeps non-deleted activities of the same group and name whose interval holds the
			// fallback start with the same offset, and picks the one with the highest sequence.
			return timelineState.GetLastActivityChanges()
				.Where(c => c.EntityType == EntityTypes.Activity && c.ChangeType != ChangeType.Delete)
				.Select(c => new { Change = c, TimeInterval = c.NewValues.GetActivityTimeInterval() })
				.Where(x => x.TimeInterval.Offset == updateStart.Offset && updateStart > x.TimeInterval.Start && updateStart <= x.TimeInterval.End
					&& x.Change.NewValues.GetValue<int>("groupId") == groupId && x.Change.NewValues.GetValue<string>("name") == activityDetails.Name)
				.Select(x => x.Change)
				.OrderByDescending(c => c.ChangeId.Sequence)
				.FirstOrDefault();
		}

		#endregion

		#region InvalidateCache

		/// <summary>
		/// Clears the timeline keys, activity caches and timeline snapshots, so the next lock
		/// resolves timelines again and the next batch does no catch-up. Folder ids and tracked
		/// schemas are kept.
		/// </summary>
		public void InvalidateCache()
		{
			_timelineKeyByTimelineType.Clear();
			_activityCache.Clear();
			_timelineCache.Clear();
		}

		#endregion
	}
}
