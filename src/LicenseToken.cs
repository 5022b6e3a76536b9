/*
 * Checks compact tokens of the form base64url(payload JSON).base64url(signature) and reports the
 * first problem found. Verify first splits and decodes the token, then checks the ECDSA SHA-256
 * signature against the configured PEM key. Only after that does it parse the JSON, then check the
 * machine fingerprint, software code and major version, expiry and revalidation time, in that
 * order. Once parsing succeeds, the payload is returned alongside the problem so callers can
 * inspect it. Compose and ToBase64Url build the same format.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dravonix.Licencias.Cliente
{
    public static class LicenseToken
    {
        public static (TokenProblem Problem, LicensePayload? Payload) Verify(
            string? token,
            string? fingerprint,
            DateTimeOffset now,
            LicenseOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            if (string.IsNullOrWhiteSpace(token))
                return (TokenProblem.Missing, null);

            int dot = token.IndexOf('.', StringComparison.Ordinal);
            // A dot at the start or end leaves an empty part, so "abc." is malformed. Only the
            // first dot splits the token, so any later dot ends up in the signature and fails
            // decoding.
            if (dot <= 0 || dot == token.Length - 1)
                return (TokenProblem.Malformed, null);

            byte[] jsonBytes, signature;
            try
            {
                jsonBytes = FromBase64Url(token[..dot]);
                signature = FromBase64Url(token[(dot + 1)..]);
            }
            catch (FormatException)
            {
                return (TokenProblem.Malformed, null);
            }

            // The signature covers the raw decoded bytes and is checked before deserializing, so
            // altered JSON never reaches the parser.
            if (!IsSignatureValid(jsonBytes, signature, options))
                return (TokenProblem.BadSignature, null);

            LicensePayload? p;
            try { p = JsonSerializer.Deserialize(jsonBytes, LicenseJson.Default.LicensePayload); }
            catch (JsonException) { return (TokenProblem.Malformed, null); }
            if (p is null) return (TokenProblem.Malformed, null);

            // A token replayed on another PC fails here: it is bound to the machine fingerprint.
            if (!string.Equals(p.Hwid, fingerprint, StringComparison.OrdinalIgnoreCase))
                return (TokenProblem.OtherMachine, p);

            if (!string.Equals(p.Sw, options.SoftwareCode, StringComparison.OrdinalIgnoreCase) ||
                p.Vmaj is not int vmaj || vmaj != options.VersionMajor)
                return (TokenProblem.OtherSoftware, p);

            // An expiry equal to now already counts as expired, and a null Exp skips this check.
            if (p.Exp is { } exp && exp <= now)
                return (TokenProblem.Expired, p);

            // With Vt at day 10 and a three-day grace, day 12 gives NeedsRevalidation and day 14
            // gives RevalidationOverdue.
            if (p.Vt is { } vt && vt <= now)
                return now > vt + options.OfflineGrace
                    ? (TokenProblem.RevalidationOverdue, p)
                    : (TokenProblem.NeedsRevalidation, p);

            return (TokenProblem.None, p);
        }

        // Accepts the signature in either DER or IEEE P1363 format.
        private static bool IsSignatureValid(byte[] json, byte[] signature, LicenseOptions options)
        {
            using var key = ECDsa.Create();
            try { key.ImportFromPem(options.PublicKeyPem); }
            catch (ArgumentException) { return false; }           // unrecognized PEM
            catch (CryptographicException) { return false; }     // garbled base64 inside the PEM

            try
            {
                // DER is tried first, then P1363. A signature valid in neither format yields
                // false.
                return key.VerifyData(json, signature, HashAlgorithmName.SHA256,
                           DSASignatureFormat.Rfc3279DerSequence)
                    || key.VerifyData(json, signature, HashAlgorithmName.SHA256,
                           DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch (CryptographicException) { return false; }
        }

        // base64url without padding as carried in the compact token.
        public static byte[] FromBase64Url(string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            string s = value.Replace('-', '+').Replace('_', '/');
            // Length 6 gets (4-2)%4 = 2 '=' and length 8 gets none. Length 5 would get three,
            // which decoding rejects with a FormatException.
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        public static string ToBase64Url(ReadOnlySpan<byte> value) =>
            Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Builds a compact token from a payload and its signature.
        public static string Compose(string payloadJson, ReadOnlySpan<byte> signature)
        {
            ArgumentNullException.ThrowIfNull(payloadJson);
            return ToBase64Url(Encoding.UTF8.GetBytes(payloadJson)) + '.' + ToBase64Url(signature);
        }
    }
}
