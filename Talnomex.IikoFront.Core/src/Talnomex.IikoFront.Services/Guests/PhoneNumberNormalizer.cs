using System.Text;

namespace Talnomex.IikoFront.Services
{
    internal static class PhoneNumberNormalizer
    {
        private const int NationalNumberLength = 10;

        /// <summary>
        /// Parses Russian phone-number input into the canonical E.164 form: +7 + 10 national digits.
        /// Accepted: "+7XXXXXXXXXX", "7XXXXXXXXXX", "8XXXXXXXXXX" (leading 8 treated as +7 trunk prefix),
        /// "XXXXXXXXXX" without a plus, or any of those with spaces, dashes, parentheses, or dots.
        /// Rejects anything else.
        /// </summary>
        public static bool TryNormalize(string raw, out string e164)
        {
            // e164 stays null on every false return.
            e164 = null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            raw = raw.Trim();
            // Only a leading plus is honoured. A '+' anywhere else fails the character loop.
            var hasPlus = raw[0] == '+';
            var body = hasPlus ? raw.Substring(1) : raw;

            var digits = new StringBuilder(body.Length);
            foreach (var c in body)
            {
                if (char.IsDigit(c))
                {
                    digits.Append(c);
                    continue;
                }

                // Separators are skipped wherever they appear, so "+7 (912) 345-67-89" yields 11
                // digits.
                if (c == ' ' || c == '-' || c == '(' || c == ')' || c == '.')
                {
                    continue;
                }

                return false;
            }

            var digitsOnly = digits.ToString();

            switch (digitsOnly.Length)
            {
                // Ten digits with a plus are rejected because "+9123456789" is not a +7 number.
                case NationalNumberLength:
                    if (hasPlus)
                    {
                        return false;
                    }

                    e164 = "+7" + digitsOnly;
                    return true;
                // "+7…" and "7…" are accepted. A leading 8 counts only without a plus, so
                // "89123456789" gives "+79123456789" but "+8…" is rejected.
                case NationalNumberLength + 1:
                    if (digitsOnly[0] == '7')
                    {
                        e164 = "+7" + digitsOnly.Substring(1);
                        return true;
                    }

                    if (digitsOnly[0] == '8' && !hasPlus)
                    {
                        e164 = "+7" + digitsOnly.Substring(1);
                        return true;
                    }

                    return false;
                default:
                    return false;
            }
        }

        /// <summary>Masks the middle of an E.164 number for log output, keeping the first 2 and last 4 characters.</summary>
        public static string Mask(string e164)
        {
            if (string.IsNullOrEmpty(e164))
            {
                return "<empty>";
            }

            if (e164.Length <= 4)
            {
                return new string('*', e164.Length);
            }

            // "+79123456789" (12 characters) becomes "+7******6789".
            return e164.Substring(0, 2) + new string('*', e164.Length - 6) + e164.Substring(e164.Length - 4);
        }
    }
}
