/*
 * Routes the app's log calls to NLog. General messages go to a daily file named after the current
 * technician and to a debug console target, and object dumps go to a separate, daily-archived
 * file. SetConfig builds the whole NLog configuration from scratch and installs it globally; it
 * runs at construction and again whenever the technician or database name changes, because the
 * technician's name is fixed into the file name and tech column when the configuration is built.
 * The constructor subscribes to technician and database events so these names follow the app's
 * selections.
 */
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using NLog.Layouts;
using NLog.Targets;
using Prism.Events;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Implementation
{
    public sealed class LoggingService : ILoggingService
    {
        private readonly IFileManager _fileManager;
        private readonly IEventAggregator _eventAggregator;
        private const string LoggerName = "FreedomLogger";
        private const string ObjectLoggerName = "ObjectLogger";
        /// <summary>
        /// Static, so every instance shares the same two loggers; each constructor reassigns them.
        /// </summary>
        private static Logger _logger;
        private static Logger _objLogger;
        /// <summary>
        /// Setting either property below rebuilds the NLog configuration through SetConfig.
        /// </summary>
        private ChateauUser _currentTech;
        private string _currentDbName;

        #region Constructor

        public LoggingService(IFileManager fileManager, IEventAggregator eventAggregator)
        {
            _fileManager = fileManager;
            _eventAggregator = eventAggregator;
            // Configuration is installed before the loggers are fetched so they start with these
            // targets and rules.
            SetConfig();
            _logger = LogManager.GetLogger(LoggerName);
            _objLogger = LogManager.GetLogger(ObjectLoggerName);
            _eventAggregator.GetEvent<TechnicianSelectedEvent>().Subscribe(tech =>
            {
                CurrentTech = tech;
            });
            // Both database events update the same name; whichever fires last wins, and a null
            // connection or database leaves the column empty.
            _eventAggregator.GetEvent<DatabaseContextChangedEvent>().Subscribe(connection =>
            {
                CurrentDbName = connection?.SelectedDatabase?.Name;
            });
            _eventAggregator.GetEvent<DatabaseSelectedEvent>().Subscribe(db =>
            {
                CurrentDbName = db?.Name;
            });
        }

        #endregion

        #region Interface Implementation

        public ChateauUser CurrentTech
        {
            get => _currentTech;
            set
            {
                _currentTech = value;
                SetConfig();
            }
        }

        public string CurrentDbName
        {
            get => _currentDbName;
            set
            {
                _currentDbName = value;
                SetConfig();
            }
        }

        /// <summary>
        /// Each level method forwards to the general logger and returns true; messages below the
        /// rules' Debug minimum, such as Trace, reach no target.
        /// </summary>
        public bool Trace(string message)
        {
            _logger.Trace(message);
            return true;
        }

        public bool Debug(string message)
        {
            _logger.Debug(message);
            return true;
        }

        public bool Info(string message)
        {
            _logger.Info(message);
            return true;
        }

        public bool Warn(string message)
        {
            _logger.Warn(message);
            return true;
        }

        public bool Error(string message)
        {
            _logger.Error(message);
            return true;
        }

        public bool Error(Exception exception)
        {
            _logger.Error(exception);
            return true;
        }

        public bool Error(string message, Exception exception)
        {
            _logger.Error(exception, message);
            return true;
        }

        public bool Fatal(string message)
        {
            _logger.Fatal(message);
            return true;
        }

        /// <summary>
        /// Same as Error(Exception), returning its result.
        /// </summary>
        public bool LogException(Exception exception)
        {
            return Error(exception);
        }

        public bool LogMessage(string message, Cyvotro.Common.Services.LogLevel level)
        {
            _logger.Log(ConvertLevel(level), message);
            return true;
        }

        #endregion

        /// <summary>
        /// Writes to the object logger, not the general one, as message, comma, type name, colon,
        /// JSON; e.g. no message and an object of type T gives ",T:{...}". Serialization failures
        /// are logged through Error and return false instead of throwing.
        /// </summary>
        public bool LogObject(object obj, string? message = null, Cyvotro.Common.Services.LogLevel level = Cyvotro.Common.Services.LogLevel.Debug)
        {
            try
            {
                string msg = string.Empty;
                if (!string.IsNullOrEmpty(message))
                {
                    msg = message;
                }

                msg += ",";
                msg += obj.GetType()?.ToString() + ":" + JsonConvert.SerializeObject(obj);
                _objLogger.Log(ConvertLevel(level), msg);
                return true;
            }
            catch (Exception e)
            {
                Error("Couldn't log object", e);
                return false;
            }
        }

        public Task<bool> LogObjectAsync(object obj, string? message = null, Cyvotro.Common.Services.LogLevel level = Cyvotro.Common.Services.LogLevel.Debug)
        {
            // Runs LogObject on the thread pool, so serializing a large object does not block the
            // caller.
            return Task.Run(() =>
            {
                return LogObject(obj, message, level);
            });
        }

        public void Flush()
        {
            LogManager.Flush();
        }

        /// <summary>
        /// Reads and writes NLog's global threshold, translated by level name;
        /// ReconfigExistingLoggers makes already-created loggers honour a new value.
        /// </summary>
        public Cyvotro.Common.Services.LogLevel Level
        {
            get => ConvertLevel(LogManager.GlobalThreshold);
            set
            {
                LogManager.GlobalThreshold = ConvertLevel(value);
                LogManager.ReconfigExistingLoggers();
            }
        }

        /// <summary>
        /// Both conversions match levels by name, ignoring case; a level whose name has no
        /// counterpart in the other enum throws.
        /// </summary>
        private static Cyvotro.Common.Services.LogLevel ConvertLevel(NLog.LogLevel level)
        {
            foreach (Cyvotro.Common.Services.LogLevel logLevel in Enum.GetValues(typeof(Cyvotro.Common.Services.LogLevel)))
            {
                if (string.Equals(level.Name, logLevel.ToString(), StringComparison.CurrentCultureIgnoreCase))
                {
                    return logLevel;
                }
            }
            throw new Exception($"Log level for '{level.Name}' not found.");
        }

        private static NLog.LogLevel ConvertLevel(Cyvotro.Common.Services.LogLevel level)
        {
            foreach (NLog.LogLevel logLevel in NLog.LogLevel.AllLevels)
            {
                if (string.Equals(level.ToString(), logLevel.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return logLevel;
                }
            }

            throw new Exception($"Log level for '{level}' not found.");
        }

        private void SetConfig()
        {
            string dir = _fileManager.LogDirectory;

            #region NLog
            LoggingConfiguration logconfig = new LoggingConfiguration();

            // Names are captured now: the file form joins first and last name with no space, the
            // log form with one.
            string techForFile = GetTechName(true);
            string techForLog = GetTechName(false);

            // Renders an empty string when the event has no exception.
            LayoutRenderer.Register("safe-exception", (logEvent) =>
            {
                return logEvent.Exception?.ToString() ?? string.Empty;
            });

            // Returns the name captured by this SetConfig call, which is why the technician setter
            // rebuilds the configuration.
            LayoutRenderer.Register("tech", (logEvent) =>
            {
                return techForLog;
            });
            // Reads CurrentDbName at render time, so it shows the value current when each event is
            // written.
            LayoutRenderer.Register("database", (logEvent) =>
            {
                return CurrentDbName ?? string.Empty;
            });

            var csvLayout = new CsvLayout
            {
                Delimiter = CsvColumnDelimiterMode.Tab,
                WithHeader = false,
            };
            // Colons in the date format are escaped because an unescaped colon separates layout
            // renderer options in NLog. Columns are tab-separated with no header row, and each
            // time value starts with a tilde.
            csvLayout.Columns.Add(new CsvColumn("time", "~${date:format=yyyy-MM-dd HH\\:mm\\:ss.fffzzz}"));
            csvLayout.Columns.Add(new CsvColumn("level", "${level}"));
            csvLayout.Columns.Add(new CsvColumn("database", "${database}"));
            csvLayout.Columns.Add(new CsvColumn("tech", "${tech}"));
            csvLayout.Columns.Add(new CsvColumn("message", "${message}"));
            csvLayout.Columns.Add(new CsvColumn("exception", "${safe-exception}"));

            // Targets where to log to: File and Console
            var debugTarget = new DebugConsoleTarget("consoleTarget")
            {
                Layout = csvLayout
            };
            logconfig.AddTarget(debugTarget);

            // The date in the file name is rendered per event, so a new file starts each day; e.g.
            // technician X Y writes to a file named with the day's date followed by
            // _XY__Chateau_Mobile.log.
            var fileTarget = new FileTarget("fileTarget")
            {
                FileName = Path.Combine(dir, "${date:format=yyyyMMdd}_" + techForFile + "__Chateau_Mobile.log"),
                Layout = csvLayout,
                ReplaceFileContentsOnEachWrite = false,
                ConcurrentWrites = false
            };
            logconfig.AddTarget("file", fileTarget);

            // Object dumps keep one current file, archived daily, with up to 365 archives kept.
            var objFileTarget = new FileTarget("objectFileTarget")
            {
                FileName = Path.Combine(dir, $"Chateau_Mobile_Object.log"),
                Layout = csvLayout,
                ArchiveEvery = FileArchivePeriod.Day,
                MaxArchiveFiles = 365,
                ArchiveFileName = Path.Combine(dir, "Chateau_Mobile_Object-{#}.log"),
                ArchiveDateFormat = "yyyMMdd",
                ArchiveNumbering = ArchiveNumberingMode.Date,
                ReplaceFileContentsOnEachWrite = false,
                ConcurrentWrites = false
            };
            logconfig.AddTarget("file", objFileTarget);

            // Rules for mapping loggers to targets
            var consoleRule = new LoggingRule(LoggerName, NLog.LogLevel.Debug, debugTarget);
            var fileRule = new LoggingRule(LoggerName, NLog.LogLevel.Debug, fileTarget);
            var objFileRule = new LoggingRule(ObjectLoggerName, NLog.LogLevel.Debug, objFileTarget);
            // Each rule sends only its own logger's events, at Debug and above, to its target, so
            // general messages and object dumps stay in separate files.
            logconfig.LoggingRules.Add(consoleRule);
            logconfig.LoggingRules.Add(fileRule);
            logconfig.LoggingRules.Add(objFileRule);

            // Apply config           
            LogManager.Configuration = logconfig;
            #endregion
        }

        /// <summary>
        /// Returns an empty string with no technician; when first and last name are equal after
        /// trimming, only the first name is used. E.g. X and Y give XY for files and X Y for the
        /// log column.
        /// </summary>
        private string GetTechName(bool forFile)
        {
            if (CurrentTech == null)
            {
                return string.Empty;
            }

            if (CurrentTech.FirstName.Trim() == CurrentTech.LastName.Trim())
            {
                return CurrentTech.FirstName;
            }
            return CurrentTech.FirstName + (forFile ? "" : " ") + CurrentTech.LastName;
        }
    }

    [Target("DebugConsoleTarget")]
    class DebugConsoleTarget : TargetWithLayout
    {
        /// <summary>
        /// Takes its target name from the caller; the log configuration passes consoleTarget.
        /// </summary>
        public DebugConsoleTarget(string name)
        {
            this.Name = name;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            this.Layout.Render(logEvent);
        }
    }
}
