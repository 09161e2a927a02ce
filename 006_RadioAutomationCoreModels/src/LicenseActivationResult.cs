/*
 * Outcome of a license activation: a success flag and an optional error message.
 */
namespace RadioAutomation.Core.Models;

public class LicenseActivationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
