/*
 * Three category kinds, numbered 0 to 2 in declaration order.
 */
namespace RadioAutomation.Core.Enums;

public enum CategoryKind
{
    Music,
    Vinheta,
    Exclusion,
}
