namespace RadioAutomation.Core.Models;

/// <summary>Como as inserções de uma campanha se espalham no dia.</summary>
public enum CommercialDistributionMode
{
    FixedHour,
    Rotating,
    UniformSpread = Rotating,
}
