/*
 * Checks a compact signed token of the form base64url(payload).base64url(signature) against a hex
 * Ed25519 public key and, only if the signature holds, reads the payload as a flat JSON object.
 * VerifyAndDecode splits, decodes, verifies and then parses, and it turns every failure into null.
 * The parser is a small cursor-based reader: its helpers share a string and a ref index that each
 * call moves forward, so their calls must follow the order of the JSON grammar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using App.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace App.Ui
{
    internal static class SignedTokenReader
    {
        /// <summary>
        /// Returns null rather than throwing on any bad input, bad signature or bad payload. The
        /// signature covers the raw decoded payload bytes, and those bytes are only parsed once it
        /// is confirmed.
        /// </summary>
        public static Dictionary<string, object> VerifyAndDecode(string token, string publicKey)
        {
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(publicKey)) return null;
            int dot = token.IndexOf('.');
            // Splits at the first dot only. A dot at index 0 (empty payload) or as the last
            // character (empty signature) is rejected, so "abc.def" gives dot=3 with both parts
            // non-empty.
            if (dot <= 0 || dot >= token.Length - 1) return null;
            byte[] payload, sig;
            try
            {
                payload = DecodeBase64Url(token.Substring(0, dot));
                sig = DecodeBase64Url(token.Substring(dot + 1));
            }
            catch { return null; }
            if (!VerifySignature(payload, sig, publicKey)) return null;
            try { return Parse(Encoding.UTF8.GetString(payload)); }
            catch { return null; }
        }

        /// <summary>
        /// מאמת חתימת Ed25519 על התוכן לפי מפתח ציבורי (32 בתים, hex).
        /// </summary>
        public static bool VerifySignature(byte[] payload, byte[] sig, string pub)
        {
            // Any exception, such as an odd-length or non-hex key or a key BouncyCastle refuses,
            // counts as a failed verification.
            try
            {
                Ed25519PublicKeyParameters key = new Ed25519PublicKeyParameters(Hex(pub), 0);
                var signer = new Ed25519Signer();
                signer.Init(false, key);
                signer.BlockUpdate(payload, 0, payload.Length);
                return signer.VerifySignature(sig);
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps the URL-safe alphabet back to standard base64 and pads lengths with remainder 2 or
        /// 3. A remainder of 0 needs nothing. A remainder of 1 is left as is, and
        /// Convert.FromBase64String then throws.
        /// </summary>
        public static byte[] DecodeBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += StringTable.StringEntry1181(); break;
                case 3: s += StringTable.StringEntry1182(); break;
            }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Two hex digits per byte, so "0a1b" becomes {0x0A, 0x1B}. Non-hex digits make
        /// Convert.ToByte throw.
        /// </summary>
        static byte[] Hex(string s)
        {
            if (s.Length % 2 != 0) throw new FormatException(StringTable.StringEntry1183());
            byte[] r = new byte[s.Length / 2];
            for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return r;
        }

        /// <summary>
        /// The top level must be an object whose values are flat. A repeated key keeps its last
        /// value, and characters after the closing brace are not examined.
        /// </summary>
        static Dictionary<string, object> Parse(string json)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            int i = 0;
            Skip(json, ref i);
            Eat(json, ref i, '{');
            Skip(json, ref i);
            if (Peek(json, i) == '}') return result;
            char next;
            do
            {
                Skip(json, ref i);
                string key = Read(json, ref i);
                Skip(json, ref i);
                Eat(json, ref i, ':');
                Skip(json, ref i);
                result[key] = Value(json, ref i);
                Skip(json, ref i);
                next = More(json, ref i);
            } while (next == ',');
            // The loop stops at the first separator that is not a comma, so anything other than a
            // closing brace there is an error.
            if (next != '}') throw new FormatException(StringTable.StringEntry1184());
            return result;
        }

        /// <summary>
        /// Dispatches on the first character. Anything unrecognised, including '\0' at end of
        /// input, goes to Number, where empty text makes double.Parse throw.
        /// </summary>
        static object Value(string j, ref int i)
        {
            char c = Peek(j, i);
            if (c == '"') return Read(j, ref i);
            if (c == '{') throw new FormatException(StringTable.StringEntry1185());
            if (c == '[') throw new FormatException(StringTable.StringEntry1186());
            if (c == 't') { Must(j, ref i, StringTable.StringEntry146()); return true; }
            if (c == 'f') { Must(j, ref i, StringTable.StringEntry147()); return false; }
            if (c == 'n') { Must(j, ref i, StringTable.StringEntry148()); return null; }
            return Number(j, ref i);
        }

        /// <summary>
        /// More throws at end of input, so an unterminated string fails instead of looping.
        /// </summary>
        static string Read(string j, ref int i)
        {
            Eat(j, ref i, '"');
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                char c = More(j, ref i);
                if (c == '"') break;
                if (c == '\\')
                {
                    char e = More(j, ref i);
                    switch (e)
                    {
                        case '"': sb.Append('"'); continue;
                        case '\\': sb.Append('\\'); continue;
                        case '/': sb.Append('/'); continue;
                        case 'b': sb.Append('\b'); continue;
                        case 'f': sb.Append('\f'); continue;
                        case 'n': sb.Append('\n'); continue;
                        case 'r': sb.Append('\r'); continue;
                        case 't': sb.Append('\t'); continue;
                        case 'u':
                            string hex = j.Substring(i, 4);
                            i = i + 4;
                            sb.Append((char)Convert.ToInt32(hex, 16));
                            continue;
                        default: throw new FormatException(StringTable.StringEntry1187());
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Integer text becomes a long, so "42" gives 42L. Text containing '.', 'e' or 'E', or an
        /// integer too large for long, is parsed as a double instead.
        /// </summary>
        static object Number(string j, ref int i)
        {
            int start = i;
            while (i < j.Length && (char.IsDigit(j[i]) || StringTable.StringEntry1188().IndexOf(j[i]) >= 0)) i = i + 1;
            string text = j.Substring(start, i - start);
            long value;
            if (text.IndexOf('.') < 0 && text.IndexOf('e') < 0 && text.IndexOf('E') < 0
                && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return value;
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        static void Skip(string j, ref int i)
        {
            while (i < j.Length && char.IsWhiteSpace(j[i])) i = i + 1;
        }

        /// <summary>
        /// Returns '\0' at the end of input instead of throwing, so callers can look ahead safely.
        /// </summary>
        static char Peek(string j, int i) => i < j.Length ? j[i] : '\0';

        /// <summary>
        /// Consumes one character and advances the cursor, failing at the end of input.
        /// </summary>
        static char More(string j, ref int i)
        {
            if (i >= j.Length) throw new FormatException(StringTable.StringEntry145());
            return j[i++];
        }

        static void Eat(string j, ref int i, char v)
        {
            if (More(j, ref i) != v) throw new FormatException(string.Format(StringTable.StringEntry1189(), v));
        }

        /// <summary>
        /// Matches a whole literal at the cursor and fails if the input is too short or differs.
        /// </summary>
        static void Must(string j, ref int i, string w)
        {
            if (i + w.Length > j.Length || j.Substring(i, w.Length) != w)
                throw new FormatException(StringTable.StringEntry1190() + w + StringTable.StringEntry1191());
            i = i + w.Length;
        }
    }
}
