using System.Text.RegularExpressions;

namespace DALSARIO.M365Checker.Core.Checks.SharedKits;

public static partial class GiftCardPatterns
{
    /// <summary>
    /// Case-insensitive, word-bounded match of gift-card / voucher wording
    /// (English and German), e.g. "gift card", "iTunes card", "Steam wallet",
    /// "Amazon Gutschein", "Google Play Karte", "paysafecard".
    /// </summary>
    [GeneratedRegex(@"(?i)\b(gift ?cards?|itunes (cards?|gift)|google play (cards?|gift)|apple gift|steam (cards?|wallet)|amazon (gift|voucher)|(geschenk|gutschein)karten?|amazon[- ]gutschein\w*|google[- ]play[- ]karten?|paysafe ?card\w*)\b")]
    internal static partial Regex GiftCardRegex();
}
