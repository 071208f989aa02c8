namespace DALSARIO.M365Checker;

/// <summary>
/// Kind and KindText are passed to the StatusRow base.
/// </summary>
public sealed record AttachmentRow(StatusKind Kind, string KindText, int Points, string NameAndKind, string Details) : StatusRow(Kind, KindText);

public sealed record TenantRow(StatusKind Kind, string KindText, DALSARIO.M365Checker.Core.Tenant.Severity Severity, string Text, string Affected) : StatusRow(Kind, KindText);

/// <summary>
/// Record equality also compares Result, through MailCheckResult's own Equals.
/// </summary>
public sealed record HistoryRow(StatusKind Kind, string KindText, string Title, string Detail, DALSARIO.M365Checker.Core.MailCheckResult Result) : StatusRow(Kind, KindText);
