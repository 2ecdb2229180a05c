/*
 * Identifies a change by a random part plus a numeric sequence, with a text form "random/sequence"
 * that ToString writes and Parse reads back. Equality and hashing use both parts, so two ids with
 * the same sequence but different random parts are different.
 */
namespace Shared.Storage
{
    public class RandomSequence
    {
        public string Random { get; }
        public long Sequence { get; }

        public RandomSequence(string random, long sequence)
        {
            Random = random;
            Sequence = sequence;
        }

        /// <summary>
        /// Splits at the last slash, so the random part may itself contain slashes: "a/b/7" gives
        /// Random "a/b" and Sequence 7. Null or empty input returns null rather than throwing.
        /// </summary>
        public static RandomSequence Parse(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            int i = value.LastIndexOf('/');
            return new RandomSequence(value.Substring(0, i), long.Parse(value.Substring(i + 1)));
        }

        public override string ToString()
        {
            return Random + "/" + Sequence;
        }

        public override bool Equals(object obj)
        {
            var other = obj as RandomSequence;
            return other != null && other.Random == Random && other.Sequence == Sequence;
        }

        public override int GetHashCode()
        {
            return Random.GetHashCode() ^ Sequence.GetHashCode();
        }
    }
}
