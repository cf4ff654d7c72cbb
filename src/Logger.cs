/*
 * Sends log messages through one shared Logger. A call below MinimumLoggingLevel is dropped;
 * otherwise the message and its arguments are translated through OfflineProcessingUtilities and
 * passed to every registered ILogHandler. A ConsoleLogHandler is registered at construction, and
 * AddHandler and RemoveHandler change the handler list afterwards.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;

namespace ResultProcessingToolData
{

    /// <summary>
    /// Prefixes each line with the local time in general format and the translated level label,
    /// right-aligned in ten characters.
    /// </summary>
    class ConsoleLogHandler : ILogHandler
    {
        OfflineProcessingUtilities Utils { get; set; }
        internal ConsoleLogHandler(OfflineProcessingUtilities utils)
        {
            Utils = utils;
        }
        public void Log(LoggingLevel level, string message)
        {
            // The label is looked up by key, for example LOGGING_LEVEL_Warn for LoggingLevel.Warn.
            string levelLabel = Utils.Translate("LOGGING_LEVEL_" + level.ToString());
            // Relies on the enum's ordering: Warn and every level above it go to standard error,
            // lower levels to standard output.
            if (level >= LoggingLevel.Warn)
            {
                //Error Out
                Console.Error.WriteLine("{0:G} {1,10} : {2}", DateTime.Now, levelLabel, message);
            }
            else
            {
                //Standard Out
                Console.Out.WriteLine("{0:G} {1,10} : {2}", DateTime.Now, levelLabel, message);
            }
        }
    }
    public class Logger
    {
        private Engine Engine { get; set; }
        OfflineProcessingUtilities Utils { get; set; }

        List<ILogHandler> Handlers { get; set; }
        public LoggingLevel MinimumLoggingLevel { get; set; }

        #region Factory Methods

        public static LoggingLevel LoggingLevelFromInt(int level)
        {
            // Any integer from zero to one less than the number of names is cast directly; -1, or
            // a value past the end, yields DisableLogging.
            if (level >= 0 && level < Enum.GetNames(typeof(LoggingLevel)).Length)
            {
                return (LoggingLevel)Enum.ToObject(typeof(LoggingLevel), level);
            }
            else
            {
                return LoggingLevel.DisableLogging;
            }
        }
        public static LoggingLevel LoggingLevelFromString(string level)
        {
            LoggingLevel value;
            // Unknown names yield DisableLogging; as with Enum.TryParse in general, the match is
            // case-sensitive and a numeric string also parses.
            if (!Enum.TryParse(level, out value))
            {
                return LoggingLevel.DisableLogging;
            }
            return value;
        }
        #endregion

        #region Constructor and Singleton

        /// <summary>
        /// Creates its own TestStand engine to back translation; Info is the default threshold, so
        /// Debug messages are dropped until it is lowered.
        /// </summary>
        Logger()
        {
            Engine = new EngineClass();
            Utils = new OfflineProcessingUtilities(Engine);
            MinimumLoggingLevel = LoggingLevel.Info;
            Handlers = new List<ILogHandler>();

            Handlers.Add(new ConsoleLogHandler(Utils));
        }
        /// <summary>
        /// Built during type initialization, so the first use of Logger creates the engine and the
        /// console handler.
        /// </summary>
        static readonly Logger instance = new Logger();

        public void AddHandler(ILogHandler handler)
        {
            Handlers.Add(handler);
        }
        public void RemoveHandler(ILogHandler handler)
        {
            Handlers.Remove(handler);
        }

        public static Logger GetInstance()
        {
            return instance;
        }
        #endregion

        #region Logging Methods
        private void Log(string message, LoggingLevel level, params object[] arguments)
        {
            if (level < MinimumLoggingLevel)
            {
                return;
            }

            // An exception from translation or from any handler ends the loop silently, so
            // handlers after the failing one do not receive that message.
            try
            {
                string translatedMessage = Utils.Translate(message, arguments);
                foreach (var handler in Handlers)
                {
                    handler.Log(level, translatedMessage);
                }
            }
            catch (Exception)
            {
                // Ignore Errors
            }
        }

        public void Debug(string message, params object[] arguments)
        {
            Log(message, LoggingLevel.Debug, arguments);
        }
        public void Info(string message, params object[] arguments)
        {
            Log(message, LoggingLevel.Info, arguments);
        }
        public void Warn(string message, params object[] arguments)
        {
            Log(message, LoggingLevel.Warn, arguments);
        }
        public void Error(string message, params object[] arguments)
        {
            Log(message, LoggingLevel.Error, arguments);
        }
        public void Fatal(string message, params object[] arguments)
        {
            Log(message, LoggingLevel.Fatal, arguments);
        }
        #endregion

    }
}
