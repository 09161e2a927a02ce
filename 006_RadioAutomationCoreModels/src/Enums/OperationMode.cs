/*
 * Three operation modes; Automation is an alias with Auto's value.
 */
namespace RadioAutomation.Core.Enums;

public enum OperationMode
{
    Auto,
    Live,
    Silent,
    Automation = Auto,
}
