/*
 * Tests AppLogWriter and the CSV loggers against files in fresh temporary folders. The application
 * log creates its folder, stamps each line, and moves itself to Archive once it exceeds 500000
 * bytes. CsvDataLogger moves old log files aside and writes timestamped rows, and CsvDataWriter
 * refuses more values than headings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TelvaDex.DataLogging;
using TelvaDex.Utilities;
using Xunit;

namespace TelvaDex.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// A new GUID-named folder under the temp path on each call, so no test sees another's
        /// files.
        /// </summary>
        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "telvadex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void AppLogCreatesItsFolderAndWritesStampedLines()
        {
            string path = Path.Combine(NewFolder(), "new", "app.log");
            AppLogWriter log = new AppLogWriter(path);
            Assert.True(File.Exists(path));

            log.writeLogWithTimeStamp("started");
            Assert.False(log._error);
            // Exactly one line: the message after a date and time in angle brackets.
            Assert.Matches(@"^<\d\d/\d\d/\d{4} \d\d:\d\d:\d\d> started$", File.ReadAllLines(path).Single());
        }

        [Fact]
        public void AppLogTakesABareFileNameInTheCurrentFolder()
        {
            string current = Directory.GetCurrentDirectory();
            string folder = NewFolder();
            // The current directory belongs to the whole process, so finally restores it; the
            // assembly disables parallel tests, so no other test runs during the change.
            Directory.SetCurrentDirectory(folder);
            try
            {
                AppLogWriter log = new AppLogWriter("app.log");
                // 500001 bytes is one past the limit, so the next write archives the file into an
                // Archive folder beside it.
                File.WriteAllText("app.log", new string('x', 500001));
                log.writeLogWithTimeStamp("after");
                Assert.Single(Directory.GetFiles(Path.Combine(folder, "Archive")));
                Assert.EndsWith("> after", File.ReadAllLines(Path.Combine(folder, "app.log")).Single());
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        [Fact]
        public void AppLogOverTheLimitIsArchivedOnTheNextWrite()
        {
            string full = Path.Combine(NewFolder(), "app.log");
            AppLogWriter log = new AppLogWriter(full);
            File.WriteAllText(full, new string('x', 500001));
            log.writeLogWithTimeStamp("after");

            string archived = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(full), "Archive")).Single();
            // The archived copy is named from the log's base name, a 14-digit stamp and .txt, and
            // keeps all 500001 bytes, while the live log restarts with only the new line.
            Assert.Matches(@"app\d{14}\.txt$", archived);
            Assert.Equal(500001, new FileInfo(archived).Length);
            Assert.EndsWith("> after", File.ReadAllLines(full).Single());

            string atLimit = Path.Combine(NewFolder(), "app.log");
            // Exactly 500000 bytes is not over the limit: no Archive folder appears and the line
            // is appended.
            File.WriteAllText(atLimit, new string('x', 500000));
            new AppLogWriter(atLimit).writeLogWithTimeStamp("kept");
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(atLimit), "Archive")));
            Assert.EndsWith("> kept", File.ReadAllLines(atLimit).Last());
        }

        [Fact]
        public void CsvLoggerArchivesOldLogsAndWritesRows()
        {
            string folder = NewFolder();
            string archive = NewFolder();
            File.WriteAllText(Path.Combine(folder, "2024_OI_datalog_file.CSV"), "old");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "stays");

            CsvDataLogger logger = new CsvDataLogger(new List<string> { "Time", "A", "B" }, archive, folder, "", ",", "_OI_datalog_file");
            // Construction alone moves the old .CSV log with the matching name ending and leaves
            // other files in place.
            Assert.True(File.Exists(Path.Combine(archive, "2024_OI_datalog_file.CSV")));
            Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));

            logger.writeDataWithTimestamp(new List<string> { "1", "x,y" });
            string first = Directory.GetFiles(folder, "*.CSV").Single();
            string[] lines = File.ReadAllLines(first);
            Assert.Equal("Time,A,B,", lines[0]);
            // Headings and rows each end with the delimiter, and x,y is quoted because it contains
            // the delimiter.
            Assert.EndsWith(",1,\"x,y\",", lines[1]);
            Assert.True(DateTime.TryParse(lines[1].Substring(0, lines[1].IndexOf(',')), out _));

            // The pause lets the clock move on before createNewLogFile; the test then requires a
            // second file with a different name.
            Thread.Sleep(20);
            logger.createNewLogFile();
            logger.writeDataWithTimestamp(new List<string> { "2", "3" });
            string second = Directory.GetFiles(folder, "*.CSV").Single(f => f != first);
            // The first file keeps its heading and one row: rows after createNewLogFile go only to
            // the new file, which gets the headings again.
            Assert.Equal(2, File.ReadAllLines(first).Length);
            Assert.Equal("Time,A,B,", File.ReadAllLines(second)[0]);
            Assert.EndsWith(",2,3,", File.ReadAllLines(second)[1]);
        }

        [Fact]
        public void CsvLoggerNeedsItsFolder()
        {
            // A missing log folder fails in the constructor even when the archive folder exists.
            Assert.Throws<DirectoryNotFoundException>(() =>
                new CsvDataLogger(new List<string> { "Time" }, NewFolder(), Path.Combine(NewFolder(), "missing"), "", ",", "_OI_datalog_file"));
        }

        [Fact]
        public void CsvWriterTakesUpToOneValuePerHeading()
        {
            string path = Path.Combine(NewFolder(), "data.csv");
            CsvDataWriter writer = new CsvDataWriter(path, new List<string> { "a", "b", "c" }, ";");
            Assert.ThrowsAny<Exception>(() => writer.writeData(new List<string> { "1", "2", "3", "4" }));
            writer.writeData(new List<string> { "1" });
            // A short row is written as given, without padding, and the rejected four-value row
            // left nothing in the file.
            Assert.Equal(new[] { "a;b;c;", "1;" }, File.ReadAllLines(path));
        }
    }
}
