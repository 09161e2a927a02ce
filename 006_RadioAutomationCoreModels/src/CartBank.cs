/*
 * Named, sortable bank of carts with a system flag.
 */
namespace RadioAutomation.Core.Models;

public class CartBank
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsSystem { get; set; }
}
