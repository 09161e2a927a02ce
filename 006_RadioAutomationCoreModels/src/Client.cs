/*
 * Client record with optional contact and business fields, an IsDeleted flag and a creation time.
 * DisplayName adds Company in parentheses only when it is not blank, so Name "X" with Company " "
 * gives just "X".
 */
namespace RadioAutomation.Core.Models;

public class Client
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Company { get; set; }
    public string? Document { get; set; }
    public string? Phone { get; set; }
    public string? Whatsapp { get; set; }
    public string? Email { get; set; }
    public string? Ramo { get; set; }
    public string? Notes { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>"Nome (Empresa)" quando há empresa, senão só o nome.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Company) ? Name : $"{Name} ({Company})";
}
