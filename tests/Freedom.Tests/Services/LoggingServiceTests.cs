/*
 * Checks the files LoggingService writes once technician and database selection events have been
 * published. Text lines go to a per-day file named after the technician. Object dumps go to a
 * separate object log whose message field is CSV-quoted. Both files carry the database name and
 * the technician's full name as tab-separated fields. The NLog collection keeps such tests from
 * running in parallel, and the test clears NLog's configuration afterwards.
 */
using System;
using System.IO;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Implementation;
using Prism.Events;
using Xunit;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// The app's log files: one per day and technician, tab-separated with database and technician.
    /// </summary>
    [Collection("NLog")]
    public class LoggingServiceTests
    {
        [Fact]
        public void Lines_GoToTheDaysFileOfTheSelectedTechnician()
        {
            using var files = new TempFileManager();
            var events = new EventAggregator();
            var log = new LoggingService(files, events);
            try
            {
                events.GetEvent<TechnicianSelectedEvent>().Publish(new ChateauUser { FirstName = "Ann", LastName = "Lee" });
                events.GetEvent<DatabaseSelectedEvent>().Publish(new LocalDatabase { Name = "Main" });

                log.Info("checked out");
                log.LogObject(new { Tag = "A-1" }, "saved");
                // Flushes before reading, so buffered lines are on disk.
                log.Flush();

                // The name joins today's date as yyyyMMdd and the first and last name with no
                // space.
                var line = File.ReadAllText(Path.Combine(files.LogDirectory, $"{DateTime.Now:yyyyMMdd}_AnnLee__Chateau_Mobile.log"));
                Assert.StartsWith("~", line);
                Assert.Contains("\tInfo\tMain\tAnn Lee\tchecked out\t", line);
                var objects = File.ReadAllText(Path.Combine(files.LogDirectory, "Chateau_Mobile_Object.log"));
                // The message holds quotes, so the CSV layout quotes it and doubles them.
                Assert.Contains("\tDebug\tMain\tAnn Lee\t\"saved,", objects);
                Assert.Contains(":{\"\"Tag\"\":\"\"A-1\"\"}\"", objects);
            }
            finally
            {
                // Clearing the configuration closes the file targets, so they stop holding the
                // temporary log files and this setup does not reach later tests.
                NLog.LogManager.Configuration = null;
            }
        }
    }
}
