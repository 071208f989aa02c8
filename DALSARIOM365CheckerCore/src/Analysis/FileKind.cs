namespace DALSARIO.M365Checker.Core.Analysis;

/// <summary>
/// Dateiart: Beschreibung, Klasse und zugehörige Dateiendungen.
/// </summary>
public sealed record FileKind(string Description, string Class, string[] Extensions);
