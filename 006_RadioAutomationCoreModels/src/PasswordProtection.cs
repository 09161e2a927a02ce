using System.Security.Cryptography;

namespace RadioAutomation.Core.Models;

/// <summary>
/// Senha opcional de cada ação protegida, guardada como hash PBKDF2 com sal
/// aleatório — nunca em texto puro. Vazia significa "sem senha".
/// </summary>
public static class PasswordProtection
{
    /// <summary>Tamanho mínimo aceito para uma senha definida.</summary>
    public const int MinLength = 4;

    /// <summary>Iterações do PBKDF2.</summary>
    private const int Iterations = 100_000;

    /// <summary>Gera o armazenado para a senha informada: formato "v1:sal:hash" em Base64.</summary>
    public static string Create(string password)
    {
        // A new 16-byte salt on every call gives a different stored string for the same password,
        // so stored values can't be compared with each other.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return "v1:" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(password, salt));
    }

    /// <summary>
    /// Confere a senha com o armazenado: "" quando nenhuma senha foi definida
    /// (destrava com qualquer entrada, inclusive vazia); formato desconhecido
    /// nega sempre.
    /// </summary>
    public static bool Verify(string password, string stored)
    {
        // An empty stored value means no password was set, so any input, including empty, unlocks
        // the action.
        if (string.IsNullOrEmpty(stored))
            return true;

        string[] parts = stored.Split(':');
        // Only the three-part "v1" form is accepted. Anything else denies access and is never
        // treated as "no password".
        if (parts.Length != 3 || parts[0] != "v1")
            return false;

        try
        {
            byte[] salt = Convert.FromBase64String(parts[1]);
            byte[] expected = Convert.FromBase64String(parts[2]);
            // The fixed-time comparison takes the same time however many leading bytes match. If
            // the stored hash has a different length, the result is false.
            return CryptographicOperations.FixedTimeEquals(Hash(password, salt), expected);
        }
        catch (FormatException)
        {
            // Corrupt Base64 counts as a wrong password instead of raising an exception to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Changing the iteration count, algorithm or 32-byte length makes every existing "v1" value
    /// fail to verify.
    /// </summary>
    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
