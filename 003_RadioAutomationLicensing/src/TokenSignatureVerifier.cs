using System.Security.Cryptography;
using System.Text;

namespace RadioAutomation.Licensing;

public static class TokenSignatureVerifier
{
    // Public key corresponding to the admin panel's signing.private_key. Distributing
    // the public half with the app is what lets it reject forged tokens without
    // asking the server. MUST stay in sync if the server keypair is ever rotated —
    // an install built against an old key will refuse every newly-issued token.
    private const string PublicKeyPem = """
                                        -----BEGIN PUBLIC KEY-----
                                        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4megK4DV8z6udzTOu4ZxER4VkMTs
                                        1eMxmzkHC3ACKFZbUve35darqYS8r4ZvQL+clNrbw/i8lC+PiyRkCYxTsw==
                                        -----END PUBLIC KEY-----
                                        """;

    /// <summary>
    /// Verifies a signed token: the signature is over the exact payload JSON string,
    /// signed with ECDSA P-256. Both values travel together in the
    /// {payloadJson, signature} envelope, so the JSON string is never
    /// re-serialized between signing and verifying.
    /// </summary>
    public static bool Verify(string payloadJson, string signatureBase64)
    {
        // Any failure, such as bad base64, a malformed key or a null argument, counts as an
        // invalid signature rather than an exception.
        try
        {
            // A fresh key per call means no ECDsa instance is shared between threads.
            using var key = ECDsa.Create();
            key.ImportFromPem(PublicKeyPem);

            var payloadBytes = Encoding.UTF8.GetBytes(payloadJson);
            // Throws FormatException on invalid base64, caught below as a failed check.
            var signature = Convert.FromBase64String(signatureBase64);

            // .NET's SignData emits ASN.1 DER (SEQUENCE of two INTEGERs); the panel
            // side must sign/encode with the matching format.
            return key.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception)
        {
            // Callers cannot tell a forged token from malformed input; both simply fail
            // verification.
            return false;
        }
    }
}
