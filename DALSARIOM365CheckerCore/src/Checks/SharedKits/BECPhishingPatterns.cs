using System.Text.RegularExpressions;

namespace DALSARIO.M365Checker.Core.Checks.SharedKits;

/// <summary>
/// Pattern primitives for business email compromise checks.
/// </summary>
public static partial class BECPhishingPatterns
{
    /// <summary>
    /// Case-insensitive match for payment-urgency and changed-banking-details wording,
    /// in English and German (with both "ü" and "ue" spellings).
    /// </summary>
    [GeneratedRegex(@"(?i)\b(urgent (wire|payment|transfer|invoice)|wire transfer|same[- ]day (payment|transfer)|(updated?|new|changed) (invoice|banking|remittance|payment) (details|instructions|information)|payment (instructions|details) (have )?changed|process (a|the) payment (today|now|urgently)|dringende (ü|ue)berweisung|(ü|ue)berweisung (heute|noch heute|dringend)|zahlung (heute|dringend)|dringend (ü|ue)berweisen|eilige (zahlung|(ü|ue)berweisung))\b")]
    public static partial Regex PaymentUrgencyRegex();
}
