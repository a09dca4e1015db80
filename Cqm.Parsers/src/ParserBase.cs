/*
 * Gives parsers optional logging through a caller-set delegate; the level-specific helpers all
 * route through Log, which does nothing while Logger is null.
 */
using System;

namespace Cqm.Parsers
{
    public class ParserBase
    {
        public Action<LogType, string> Logger;

        protected void Log(LogType log, string message)
        {
            if (Logger != null)
            {
                Logger(log, message);
            }
        }

        protected void LogInfo(string message)
        {
            Log(LogType.Info, message);
        }

        protected void LogWarning(string message)
        {
            Log(LogType.Warning, message);
        }

        protected void LogError(string message)
        {
            Log(LogType.Error, message);
        }
    }
}
