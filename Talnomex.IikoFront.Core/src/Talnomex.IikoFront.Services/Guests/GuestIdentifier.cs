/*
 * Classifies raw scanner or keyboard input as a QR JSON uid, a fixed-length digit code or a
 * Russian phone number, falling back to the shared Unrecognized instance. Parse tries these in
 * that order and hands phone handling to PhoneNumberNormalizer. The OrNull accessors expose Value
 * only when Kind matches, so callers can pass all three without branching.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Talnomex.IikoFront.Services
{
    internal sealed class GuestIdentifier
    {
        /// <summary>
        /// One shared instance with a null Value is returned for every rejected input.
        /// </summary>
        public static readonly GuestIdentifier Unrecognized =
            new GuestIdentifier { Kind = GuestIdentifierKind.Unrecognized };

        public GuestIdentifierKind Kind { get; private set; }

        public string Value { get; private set; }

        /// <summary>Masked (phone) or raw (code, uid) value, safe to log.</summary>
        public string LogSafeValue
        {
            get
            {
                // Only phones are masked; for Unrecognized this yields null.
                return Kind == GuestIdentifierKind.Phone ? PhoneNumberNormalizer.Mask(Value) : Value;
            }
        }

        public string CodeOrNull
        {
            get { return Kind == GuestIdentifierKind.Code ? Value : null; }
        }

        public string PhoneOrNull
        {
            get { return Kind == GuestIdentifierKind.Phone ? Value : null; }
        }

        public string UidOrNull
        {
            get { return Kind == GuestIdentifierKind.Uid ? Value : null; }
        }

        public static GuestIdentifier ForCode(string code)
        {
            return new GuestIdentifier { Kind = GuestIdentifierKind.Code, Value = code };
        }

        public static GuestIdentifier ForPhone(string e164)
        {
            return new GuestIdentifier { Kind = GuestIdentifierKind.Phone, Value = e164 };
        }

        public static GuestIdentifier ForUid(string uid)
        {
            return new GuestIdentifier { Kind = GuestIdentifierKind.Uid, Value = uid };
        }

        /// <summary>
        /// Разбирает сырой ввод.
        /// Допустимые форматы: JSON QR-кода с полем uid, код из цифр длиной <c>codeLength</c>,
        /// телефонный номер (+7 XXX XXX XX XX, 7 XXX XXX XX XX или 8 XXX XXX XX XX).
        /// Любой другой ввод — Unrecognized.
        /// </summary>
        public static GuestIdentifier Parse(string raw, int codeLength)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Unrecognized;
            }

            raw = raw.Trim();

            // Input starting with a brace is treated only as QR JSON; if no valid uid is found it
            // is not retried as a code or phone.
            if (raw.StartsWith("{", StringComparison.Ordinal))
            {
                var uid = TryExtractUidFromQrJson(raw);
                return uid == null ? Unrecognized : ForUid(uid);
            }

            // The code check runs before phone parsing, so with codeLength 10 the input
            // "9161234567" becomes a Code, not +79161234567. char.IsDigit also accepts non-ASCII
            // Unicode digits.
            if (raw.Length == codeLength && raw.All(char.IsDigit))
            {
                return ForCode(raw);
            }

            string e164;
            return PhoneNumberNormalizer.TryNormalize(raw, out e164) ? ForPhone(e164) : Unrecognized;
        }

        private static string TryExtractUidFromQrJson(string raw)
        {
            GuestQrPayload payload;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    payload = (GuestQrPayload)new DataContractJsonSerializer(typeof(GuestQrPayload))
                        .ReadObject(stream);
                }
            }
            catch
            {
                // Any deserialization failure, such as malformed JSON, becomes null instead of an
                // exception.
                return null;
            }

            // The uid is trimmed before validation, so whitespace around the field value is
            // tolerated.
            var uid = payload?.Uid?.Trim();
            return IsValidUid(uid) ? uid : null;
        }

        private static bool IsValidUid(string uid)
        {
            // Accepts 20 to 128 characters inclusive, so a 19-character uid fails; the loop then
            // allows only ASCII letters, digits, underscore and hyphen.
            if (uid == null || uid.Length < 20 || uid.Length > 128)
            {
                return false;
            }

            foreach (var c in uid)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-'))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
