/*
 * Forwards informational and error messages, tagged with a TypeLog level, to whatever handler is
 * attached to Event_Log; with no handler, both calls do nothing.
 */
using TaldaZo.Constant;

namespace TaldaZo.LoggerEvent
{
    public class Logger
    {
        public delegate void Log(string log, TypeLog typeLog);
        public Log Event_Log;

        public void Information(string log)
        {
            if (Event_Log != null)
                Event_Log.Invoke(log, TypeLog.INFO);
        }

        public void Error(string log)
        {
            if (Event_Log != null)
                Event_Log.Invoke(log, TypeLog.ERROR);
        }
    }
}
