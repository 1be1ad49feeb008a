/*
 * Log accepts a message and category, then discards both.
 */
namespace Emulated.HW.IEC
{
    static class IECDebug
    {
        internal static void Log(string message, IECDebugLog  logtype = IECDebugLog.INFORMATION)
        {
        }
    }
}
