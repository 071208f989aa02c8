namespace Dalsario.Design;

/// <summary>
/// The light/dark preference. The absence of a choice — <see cref="DalsarioThemeMode.System"/> —
/// is one of the modes, not "no choice".
/// </summary>
public enum DalsarioThemeMode
{
    /// <summary>
    /// First member, so it is the default value: an unset mode follows the system.
    /// </summary>
    System,
    Light,
    Dark,
}
