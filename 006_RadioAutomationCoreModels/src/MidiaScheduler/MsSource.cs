namespace RadioAutomation.Core.Models.MidiaScheduler;

public enum MsSourceKind
{
    Show,
    Music,
    Entry,
    Fallback,
    Commercial,
    Call,
    Art,
    Institutional,
    Bumper,
    Programete,
}

public class MsSource
{
    public int Id { get; set; }

    public MsSourceKind Kind { get; set; }

    public string FolderPath { get; set; } = string.Empty;

    public int? TemplateId { get; set; }

    public bool IncludeSubfolders { get; set; } = true;

    /// <summary>
    /// This property holds a source's position, separate from its Id.
    /// </summary>
    public int Position { get; set; }
}
