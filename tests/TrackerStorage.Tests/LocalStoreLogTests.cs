/*
 * Checks the local store log's line format, that a size of zero writes nothing, and that
 * AsyncRollingFile rolls a full file and removes old ones.
 */
using System;
using System.IO;
using System.Linq;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;
using Oblatix.ManicTime.Shared.Logging;
using Xunit;

namespace TrackerStorage.Tests
{
    public class LocalStoreLogTests
    {
        /// <summary>
        /// A unique folder for each test instance keeps files from different tests apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "tracker-tests", Guid.NewGuid().ToString());

        [Fact]
        public void EachEntryIsOneLineWithLevelTypeNameAndJson()
        {
            string path = Path.Combine(_folder, "LocalStore.log");
            var log = new LocalStoreLog(path, _folder, 1, 2);
            log.AddStartAsync();
            log.AddAsync(LogEntryType.Info, new FlushStarted());
            log.AddStopAsync();

            // Fields are tab separated: a timestamp, the level, a third field the test does not
            // check, the entry type name, and JSON.
            var fields = File.ReadAllLines(path).Select(l => l.Split('\t')).ToArray();
            Assert.Equal(new[] { "StartLogEntry", "FlushStarted", "StopLogEntry" }, fields.Select(f => f[3]));
            Assert.All(fields, f => Assert.Equal("Info", f[1]));
            Assert.True(DateTimeOffset.TryParse(fields[0][0], out _));
            Assert.Contains("\"ApplicationName\":\"", fields[0][4]);
            Assert.Equal("{}", fields[1][4]);
        }

        [Fact]
        public void SizeZeroWritesNoFile()
        {
            string path = Path.Combine(_folder, "LocalStore.log");
            new LocalStoreLog(path, _folder, 0, 2).AddStartAsync();

            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AFullFileIsRolledAndOldFilesPastTheCountDeleted()
        {
            string path = Path.Combine(_folder, "LocalStore.log");
            // The error callback rethrows, so any error it receives fails the test.
            var file = new AsyncRollingFile(path, 7, 1, 1, _folder, e => throw e);
            string text = new string('x', 700 * 1024);
            for (int i = 0; i < 3; i++)
            {
                file.AppendAsync(text);
            }

            // Three appends of 700 KiB leave two files. The current file holds only the last
            // append, since its length equals one append's character count.
            Assert.Equal(2, Directory.GetFiles(_folder).Length);
            Assert.Equal(text.Length, new FileInfo(path).Length);
        }
    }
}
