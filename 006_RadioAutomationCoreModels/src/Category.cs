/*
 * Track category with a kind, a display color, an optional icon, a sort order and a system flag.
 */
using RadioAutomation.Core.Enums;

namespace RadioAutomation.Core.Models;

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public CategoryKind Kind { get; set; }
    public string ColorHex { get; set; } = "#3A3F44";
    public string? Icon { get; set; }
    public int SortOrder { get; set; }
    public bool IsSystem { get; set; }
}
