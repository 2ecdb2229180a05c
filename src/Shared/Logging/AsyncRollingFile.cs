/*
 * Appends text to a log file synchronously under a lock, and rolls the file when the next write
 * would push it past a size limit. Rolling renames the current file with a timestamp, then deletes
 * rolled files beyond the count limit or older than the age limit. If the configured folder cannot
 * be opened for writing, logging moves for good to a file of the same name in the temp folder.
 * Failures go to the onError callback instead of being thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Logging
{
    public class AsyncRollingFile
    {
        private const string StampFormat = "yyyyMMddHHmmssfff";
        private readonly object _lock = new object();
        private readonly int _maxOldFileAgeInDays;
        private readonly int _maxOldFileCount;
        private readonly long _maxFileSize;
        private readonly string _tempFilePath;
        private readonly Action<Exception> _onError;
        private string _filePath;

        public AsyncRollingFile(string filePath, int maxOldFileAgeInDays, int maxOldFileCount, int maxFileSizeInMb, string tempPath, Action<Exception> onError)
        {
            _filePath = Path.GetFullPath(filePath);
            _maxOldFileAgeInDays = maxOldFileAgeInDays;
            _maxOldFileCount = maxOldFileCount;
            // The long factor keeps the product from overflowing int: 10 MB becomes 10,485,760
            // bytes.
            _maxFileSize = maxFileSizeInMb * 1024L * 1024;
            _tempFilePath = Path.Combine(Path.GetFullPath(tempPath), Path.GetFileName(filePath));
            _onError = onError;
        }

        // Writes before returning, so nothing is lost when the caller does not await.
        public Task AppendAsync(string text)
        {
            lock (_lock)
            {
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    FileStream stream = Open();
                    // An empty file is never rolled, so a single text larger than the limit is
                    // still written into it.
                    if (stream.Length > 0 && stream.Length + bytes.Length > _maxFileSize)
                    {
                        stream.Dispose();
                        Roll();
                        stream = Open();
                    }

                    using (stream)
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception e)
                {
                    // The error is reported and swallowed, and the returned task still completes
                    // successfully.
                    _onError(e);
                }
            }

            return Task.CompletedTask;
        }

        private FileStream Open()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                // ReadWrite sharing lets other processes read the log while it is open.
                return new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            }
            catch (Exception e) when (_filePath != _tempFilePath && (e is UnauthorizedAccessException || e is IOException))
            {
                // The folder can't be written: use the temp folder from now on.
                _filePath = _tempFilePath;
                // This recursion runs at most once: after the switch the when filter is false, so
                // a failure on the temp path propagates.
                return Open();
            }
        }

        private void Roll()
        {
            string folder = Path.GetDirectoryName(_filePath);
            string name = Path.GetFileNameWithoutExtension(_filePath) + ".";
            string extension = Path.GetExtension(_filePath);
            // For "app.log" this gives "app." plus a 17-digit stamp plus ".log".
            Func<DateTime, string> rolledName = t => name + t.ToString(StampFormat, CultureInfo.InvariantCulture) + extension;
            DateTime time = DateTime.Now;
            // If a rolled file with this stamp already exists, the stamp moves forward one
            // millisecond at a time until the name is free.
            while (File.Exists(Path.Combine(folder, rolledName(time))))
            {
                time = time.AddMilliseconds(1);
            }

            File.Move(_filePath, Path.Combine(folder, rolledName(time)));

            // Rolled names differ only in their stamps, so ordinal order is age order.
            string cutoff = rolledName(DateTime.Now.AddDays(-_maxOldFileAgeInDays));
            // Only names as long as the cutoff, which means names carrying a full stamp, are
            // considered, and that leaves out the live file. Sorted newest first, a file is
            // deleted when its position is at or beyond the count limit, or when it sorts before
            // the cutoff. With a limit of 3 and five rolled files, the two oldest are deleted. The
            // file just rolled counts as one of them.
            var old = Directory.GetFiles(folder, name + "*" + extension)
                .Select(Path.GetFileName)
                .Where(f => f.Length == cutoff.Length)
                .OrderByDescending(f => f, StringComparer.Ordinal)
                .Where((f, i) => i >= _maxOldFileCount || string.CompareOrdinal(f, cutoff) < 0);
            foreach (string f in old.ToList())
            {
                try
                {
                    File.Delete(Path.Combine(folder, f));
                }
                catch (Exception e)
                {
                    // A failed delete is reported and the loop goes on with the remaining files.
                    _onError(e);
                }
            }
        }
    }
}
