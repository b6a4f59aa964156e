/*
 * Wraps Plugin.Log so that info, warning and error messages are written only while the
 * EnableDebugLogs setting is on.
 */
namespace HexDvergrAllies.Core
{
    internal static class HexLog
    {
        /// <summary>
        /// The null check keeps logging silent, instead of throwing, when a call comes before the
        /// setting is bound.
        /// </summary>
        private static bool Enabled => HexDvergrAlliesConfiguration.EnableDebugLogs != null
                                       && HexDvergrAlliesConfiguration.EnableDebugLogs.Value;

        internal static void LogInfo(object message)
        {
            if (Enabled)
            {
                Plugin.Log.LogInfo(message);
            }
        }

        internal static void LogWarning(object message)
        {
            if (Enabled)
            {
                Plugin.Log.LogWarning(message);
            }
        }

        internal static void LogError(object message)
        {
            if (Enabled)
            {
                Plugin.Log.LogError(message);
            }
        }
    }
}
