/*
 * Defines three log levels: neutral, good and bad.
 */
namespace IHM_RMT.ViewModels
{
    public enum LogLevel
    {
        Neutral,
        Good,
        Bad
    }
}
