/*
 * Three streaming source kinds, numbered 0 to 2, without aliases.
 */
namespace RadioAutomation.Core.Enums;

public enum StreamingSourceKind
{
    HttpShoutcast,
    ShoutcastOut,
    Transcoded,
}
