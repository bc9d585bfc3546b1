/*
 * Enumerates three service states: stopped, listening, and port in use.
 */
namespace SnailPrinter.Ui
{
    internal enum ServiceState
    {
        Stopped,
        Listening,
        PortInUse
    }
}
