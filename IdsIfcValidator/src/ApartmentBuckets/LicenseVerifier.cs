/*
 * Checks a signed license token and reads its payload. ReadSignedPayload splits the token at its
 * first dot and base64url-decodes both halves. It verifies the Ed25519 signature over the raw
 * payload bytes, and only then parses the payload as a flat JSON object with a small hand-written
 * parser. Every failure on the way (malformed token, bad base64, bad key, bad signature, bad JSON)
 * ends as null, not as an exception. The parser helpers share a position index passed by ref, and
 * each one advances it past what it consumed.
 */
namespace ApartmentBuckets
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Crypto.Signers;
    using Localization;

    internal static class LicenseVerifier
    {
        /// <summary>Verifies an Ed25519-signed token (base64url payload '.' base64url signature) and returns the payload's JSON fields.</summary>
        public static Dictionary<string, object> ReadSignedPayload(string token, string publicKeyHex)
        {
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(publicKeyHex)) { return null; }

            int dot = token.IndexOf('.');
            // The dot needs at least one character on each side. For "a.b", dot is 1 and Length -
            // 1 is 2, so the token passes; ".b" (dot 0) and "a." (dot 1, length 2) return null.
            // Only the first dot splits the token, so any later dot stays in the signature half
            // and makes its decoding throw.
            if (dot <= 0 || dot >= token.Length - 1) { return null; }

            byte[] payload, signature;
            try
            {
                payload = DecodeBase64Url(token.Substring(0, dot));
                signature = DecodeBase64Url(token.Substring(dot + 1));
            }
            catch { return null; }

            // The signature covers the decoded payload bytes, not the base64 text, and is checked
            // before any parsing, so content that fails verification never reaches the JSON
            // parser.
            if (!VerifySignature(payload, signature, publicKeyHex)) { return null; }

            // FormatException from the parser, and errors from Substring or Convert inside it, are
            // all turned into null here.
            try { return ParseObject(Encoding.UTF8.GetString(payload)); }
            catch { return null; }
        }

        /// <summary>Ed25519 detached signature over the payload bytes.</summary>
        public static bool VerifySignature(byte[] data, byte[] signature, string publicKeyHex)
        {
            try
            {
                // A non-hex digit, an odd length or a key too short for Ed25519 throws, and the
                // catch reports it as a failed check.
                Ed25519PublicKeyParameters key = new Ed25519PublicKeyParameters(HexToBytes(publicKeyHex), 0);
                Ed25519Signer verifier = new Ed25519Signer();
                verifier.Init(forSigning: false, key);
                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(signature);
            }
            catch { return false; }
        }

        public static byte[] DecodeBase64Url(string text)
        {
            // Maps the URL-safe alphabet back to standard base64 and restores padding from the
            // length remainder. A remainder of 2 or 3 gets a suffix from Messages, 0 needs
            // nothing, and 1 is left as is, so Convert.FromBase64String throws.
            text = text.Replace('-', '+').Replace('_', '/');
            switch (text.Length % 4)
            {
                case 2: text += Messages.aiL(); break;
                case 3: text += Messages.ail(); break;
            }
            return Convert.FromBase64String(text);
        }

        private static byte[] HexToBytes(string hex)
        {
            // Two hex digits make one byte, so an odd length is rejected. For example, "0aFF"
            // becomes { 0x0A, 0xFF }, since Convert.ToByte with base 16 accepts either letter
            // case.
            if (hex.Length % 2 != 0) { throw new FormatException(Messages.aiM()); }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) { bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16); }
            return bytes;
        }

        private static Dictionary<string, object> ParseObject(string json)
        {
            // Keys are compared ordinally, so they are case-sensitive. A repeated key keeps its
            // last value because the indexer overwrites it.
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            int pos = 0;
            SkipWhitespace(json, ref pos);
            Expect(json, ref pos, '{');
            SkipWhitespace(json, ref pos);
            // An empty object returns at once. Otherwise the loop reads key:value pairs until it
            // meets a separator other than a comma, and that separator must close the object.
            if (Peek(json, pos) == '}') { return result; }
            string key;
            object value;
            char separator;
            do
            {
                SkipWhitespace(json, ref pos);
                key = ParseString(json, ref pos);
                SkipWhitespace(json, ref pos);
                Expect(json, ref pos, ':');
                SkipWhitespace(json, ref pos);
                value = ParseValue(json, ref pos);
                result[key] = value;
                SkipWhitespace(json, ref pos);
                separator = Next(json, ref pos);
            } while (separator == ',');
            if (separator != '}') { throw new FormatException(Messages.aim()); }
            return result;
        }

        private static object ParseValue(string json, ref int pos)
        {
            char first = Peek(json, pos);
            if (first == '"') { return ParseString(json, ref pos); }
            // Nested objects and arrays are rejected, so the payload must be one level deep and
            // hold only strings, booleans, null and numbers.
            if (first == '{') { throw new FormatException(Messages.aiN()); }
            if (first == '[') { throw new FormatException(Messages.ain()); }
            // Only the first character picks the branch. ExpectLiteral then requires the whole
            // literal supplied by Messages before the branch returns true, false or null.
            if (first == 't') { ExpectLiteral(json, ref pos, Messages.EX()); return true; }
            if (first == 'f') { ExpectLiteral(json, ref pos, Messages.Ey()); return false; }
            if (first == 'n') { ExpectLiteral(json, ref pos, Messages.aFL()); return null; }
            return ParseNumber(json, ref pos);
        }

        /// <summary>
        /// Expects pos at the opening quote and leaves it just after the closing quote. An
        /// unterminated string makes Next throw when it reaches the end of input.
        /// </summary>
        private static string ParseString(string json, ref int pos)
        {
            Expect(json, ref pos, '"');
            StringBuilder builder = new StringBuilder();
            while (true)
            {
                char current = Next(json, ref pos);
                if (current == '"') { break; }
                if (current == '\\')
                {
                    char escape = Next(json, ref pos);
                    switch (escape)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u':
                            string hex = json.Substring(pos, 4);
                            pos = pos + 4;
                            builder.Append((char)Convert.ToInt32(hex, 16));
                            break;
                        // Any other escape character is a format error.
                        default: throw new FormatException(Messages.aiO());
                    }
                }
                else { builder.Append(current); }
            }
            return builder.ToString();
        }

        private static object ParseNumber(string json, ref int pos)
        {
            int start = pos;
            // Consumes digits and any character listed in Messages.aio(), and stops at the first
            // other character. If no character matches, the text is empty and double.Parse below
            // throws.
            while (pos < json.Length && (char.IsDigit(json[pos]) || Messages.aio().IndexOf(json[pos]) >= 0)) { pos = pos + 1; }
            string text = json.Substring(start, pos - start);
            long whole;
            // Text with no '.', 'e' or 'E' that fits in a long comes back as a long, so "42" gives
            // 42L while "42.0" and "1e3" become doubles. An integer too large for a long also
            // falls through to double.Parse.
            if (text.IndexOf('.') < 0 && text.IndexOf('e') < 0 && text.IndexOf('E') < 0 &&
                long.TryParse(text, System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out whole))
            {
                return whole;
            }
            return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void SkipWhitespace(string json, ref int pos) { while (pos < json.Length && char.IsWhiteSpace(json[pos])) { pos = pos + 1; } }

        /// <summary>
        /// Returns '\0' past the end, so callers can compare the result without checking bounds
        /// first.
        /// </summary>
        private static char Peek(string json, int pos) { return (pos >= json.Length) ? '\0' : json[pos]; }

        private static char Next(string json, ref int pos)
        {
            // Running out of input in the middle of a token always ends as a FormatException,
            // which ReadSignedPayload turns into null.
            if (pos >= json.Length) { throw new FormatException(Messages.aiP()); }
            return json[pos++];
        }

        private static void Expect(string json, ref int pos, char expected)
        {
            if (Next(json, ref pos) != expected) { throw new FormatException(Messages.aip() + expected + Messages.Hm()); }
        }

        private static void ExpectLiteral(string json, ref int pos, string literal)
        {
            // Bounds are checked before Substring, so a truncated literal gives a FormatException
            // instead of an argument exception.
            if (pos + literal.Length > json.Length || json.Substring(pos, literal.Length) != literal) { throw new FormatException(Messages.aiQ() + literal + Messages.Hm()); }
            pos = pos + literal.Length;
        }
    }
}
