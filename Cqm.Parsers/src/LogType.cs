/*
 * Severity levels given with parser log messages, as HqmfParser passes Info to Log.
 */
namespace Cqm.Parsers;

public enum LogType
{
    Info,
    Warning,
    Error
}
