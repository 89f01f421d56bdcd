using System.Linq;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.IngenicoECR
{
    /// <summary>
    /// Card brand from the account number's prefix (IIN ranges).
    /// </summary>
    public static class CardDetection
    {
        /// <summary>
        /// Any text before the digits, such as a track sentinel, is skipped, and the digits end at
        /// the first other character.
        /// </summary>
        public static string DetectCardType(string cardNumber)
        {
            var digits = new string((cardNumber ?? "").SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            var prefix = digits.Length >= 6 ? int.Parse(digits.Substring(0, 6)) : 0;

            if (digits.StartsWith("4"))
                return "Visa";
            if (IsMasterCardNumber(digits))
                return "MasterCard";
            if (digits.StartsWith("34") || digits.StartsWith("37"))
                return "Amex";
            if (digits.StartsWith("6011") || digits.StartsWith("65") || (prefix >= 644000 && prefix <= 649999) || (prefix >= 622126 && prefix <= 622925))
                return "Discover";
            if (prefix >= 352800 && prefix <= 358999)
                return "JCB";
            if (digits.StartsWith("36") || digits.StartsWith("38") || (prefix >= 300000 && prefix <= 305999))
                return "DinersClub";
            return "Unknown";
        }

        public static bool IsMasterCardNumber(string cardNumber)
        {
            if (cardNumber == null || cardNumber.Length < 6 || !cardNumber.Take(6).All(char.IsDigit))
                return false;
            var prefix = int.Parse(cardNumber.Substring(0, 6));
            return (prefix >= 510000 && prefix <= 559999) || (prefix >= 222100 && prefix <= 272099);
        }
    }
}
