/*
 * Keeps an activity's start and end as DateTimeOffset values and moves the pair in and out of
 * EntityValues as one field. The local-time members drop the offsets, so intersection tests
 * compare wall-clock times whatever offset each end carries.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Storage
{
    /// <summary>
    /// An activity's start and end, stored in its values under FieldName.
    /// </summary>
    public class ActivityTimeInterval
    {
        public const string FieldName = "timeInterval";

        public DateTimeOffset Start { get; }
        public DateTimeOffset End { get; }

        public DateTime StartLocal
        {
            // The wall-clock time without its offset: 09:00+02:00 gives 09:00.
            get { return Start.DateTime; }
        }

        public DateTime EndLocal
        {
            get { return End.DateTime; }
        }

        public TimeSpan Offset
        {
            // Taken from Start only; End may carry a different offset.
            get { return Start.Offset; }
        }

        public ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
        {
            Start = start;
            End = end;
        }

        public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
        {
            // Returns null when end is before start; equal start and end give an empty interval.
            return end < start ? null : new ActivityTimeInterval(start, end);
        }

        public static ActivityTimeInterval Get(EntityValues values)
        {
            return values.GetValue<ActivityTimeInterval>(FieldName);
        }

        public KeyValuePair<string, object> CreateFieldValue()
        {
            return new KeyValuePair<string, object>(FieldName, this);
        }

        public bool LocalTimesIntersectWith(ActivityTimeInterval other)
        {
            // Comparisons are strict, so intervals that only touch do not intersect: 09:00–10:00
            // and 10:00–11:00 give false.
            return StartLocal < other.EndLocal && other.StartLocal < EndLocal;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ActivityTimeInterval;
            // DateTimeOffset.Equals compares instants, so 10:00+02:00 equals 08:00+00:00 even
            // though their local times differ.
            return other != null && Start.Equals(other.Start) && End.Equals(other.End);
        }

        public override int GetHashCode()
        {
            return Start.GetHashCode() ^ End.GetHashCode();
        }
    }

    public static class ActivityTimeIntervalExtensions
    {
        public static ActivityTimeInterval GetActivityTimeInterval(this EntityValues values)
        {
            return ActivityTimeInterval.Get(values);
        }
    }
}
