/*
 * Exposes the log4net logger AutoUpdater writes through, plus a static flag.
 */
using log4net;

namespace SolriRio.Update
{
    public class CommonHelper
    {
        public static readonly ILog AppLogger = LogManager.GetLogger("ColoredConsoleAppender");
        public static bool IsDoCapture = false;
    }
}
