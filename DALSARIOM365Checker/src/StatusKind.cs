namespace DALSARIO.M365Checker;

/// <summary>The state a check result is shown in.</summary>
public enum StatusKind
{
    /// <summary>Untested, or no scan has run yet.</summary>
    Neutral,
    /// <summary>Informational.</summary>
    Info,
    /// <summary>Needs attention.</summary>
    Warning,
    /// <summary>A problem was found.</summary>
    Error,
    /// <summary>Reached and verified.</summary>
    Ok,
}
