/*
 * Holds one parsed header line as its name and its value.
 */
namespace DALSARIO.M365Checker.Core.Mail;

public sealed record HeaderField(string Name, string Value);
