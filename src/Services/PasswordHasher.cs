/*
 * Verify splits the stored string, decodes the salt and key, and rederives the key from the
 * candidate password with the same fixed parameters. Nothing in the stored string records
 * Iterations or KeySize, so changing either makes every existing hash fail verification.
 */
using System.Security.Cryptography;
using System.Text;

namespace BriveRen.Services;

/// <summary>
/// PBKDF2-SHA256 password hashing. Produces a self-contained "salt:hash" string
/// (both base64) so no extra parameters need to be stored separately.
/// </summary>
public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100_000;
    private const char Separator = ':';

    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] key = DeriveKey(password, salt);
        return $"{Convert.ToBase64String(salt)}{Separator}{Convert.ToBase64String(key)}";
    }

    public static bool Verify(string password, string storedHash)
    {
        var parts = storedHash.Split(Separator);
        // A string with no separator or more than one is rejected instead of throwing.
        if (parts.Length != 2)
            return false;

        byte[] salt, expectedKey;
        try
        {
            salt = Convert.FromBase64String(parts[0]);
            expectedKey = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            return false;
        }

        byte[] actualKey = DeriveKey(password, salt);
        // The comparison takes time independent of where the bytes differ, and keys of different
        // lengths simply compare as false.
        return CryptographicOperations.FixedTimeEquals(actualKey, expectedKey);
    }

    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);
}
