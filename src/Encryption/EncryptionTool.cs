/*
 * Encrypts text under a password into one Base64 AES-GCM package, decrypts such a package, or
 * hashes text to lowercase hex. Encryption derives a 256-bit key with PBKDF2-SHA256 from the
 * password and a fresh random salt. Salt, nonce, tag and ciphertext are stored together, so
 * decryption needs only the string and the password.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Tools.Encryption;

/// <summary>
/// Encrypts and decrypts text with a password (AES-GCM, key from PBKDF2), and hashes text.
/// </summary>
public sealed class EncryptionTool : IAiTool
{
    /// <summary>
    /// Packed layout: 16 salt bytes, 12 nonce bytes, 16 tag bytes, then ciphertext as long as the
    /// plaintext; a KeySize of 32 gives AES-256.
    /// </summary>
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32, Iterations = 100_000;

    public string Name => "encryption_tool";
    public string Description => "Encrypts or decrypts text with a password (AES-GCM; the result is one Base64 string), or hashes text (sha256, sha1, sha512, md5) as hex.";
    public string Group => "Encryption";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["action"] = new JsonObject { ["type"] = "string", ["description"] = "Operation: 'encrypt', 'decrypt', or 'hash'." },
            ["text"] = new JsonObject { ["type"] = "string", ["description"] = "Text to encrypt or hash, or the Base64 string to decrypt." },
            ["password"] = new JsonObject { ["type"] = "string", ["description"] = "Password for encrypt and decrypt." },
            ["algorithm"] = new JsonObject { ["type"] = "string", ["description"] = "Hash algorithm: 'sha256' (default), 'sha1', 'sha512', 'md5'." }
        },
        ["required"] = new JsonArray { "action", "text" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        // With no action, the tool hashes.
        var action = (arguments.TryGetValue("action", out var actObj) && actObj is string s && !string.IsNullOrWhiteSpace(s))
                     ? s.Trim().ToLowerInvariant()
                     : "hash";
        // Any value is taken as its ToString text, so the number 42 is hashed as "42".
        var text = (arguments.TryGetValue("text", out var tObj) && tObj != null) ? tObj.ToString() ?? "" : "";
        var password = (arguments.TryGetValue("password", out var pObj) && pObj != null) ? pObj.ToString() ?? "" : "";

        if (action == "hash")
        {
            var algorithm = (arguments.TryGetValue("algorithm", out var aObj) && aObj is string a && !string.IsNullOrWhiteSpace(a))
                            ? a.Trim().ToLowerInvariant()
                            : "sha256";
            // Hashing accepts empty text and needs no password; sha256 gives 32 bytes, which
            // become 64 hex characters.
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte[]? hash = algorithm switch
            {
                "sha256" => SHA256.HashData(data),
                "sha1" => SHA1.HashData(data),
                "sha512" => SHA512.HashData(data),
                "md5" => MD5.HashData(data),
                _ => null
            };
            return Task.FromResult(hash != null ? Convert.ToHexStringLower(hash) : $"Error: Unknown hash algorithm '{algorithm}'. Available: sha256, sha1, sha512, md5.");
        }

        if (action != "encrypt" && action != "decrypt")
            return Task.FromResult($"Unrecognized action '{action}'. Available: encrypt, decrypt, hash.");
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(password))
            return Task.FromResult($"Error: Both 'text' and 'password' are required to {action}.");

        try
        {
            if (action == "encrypt")
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // Example: "hi" is 2 UTF-8 bytes, so packed is 46 bytes and its Base64 string is
                // 64 characters.
                byte[] packed = new byte[SaltSize + NonceSize + TagSize + plain.Length];
                var salt = packed.AsSpan(0, SaltSize);
                var nonce = packed.AsSpan(SaltSize, NonceSize);
                // A new salt and nonce on every call give a different result each time, even for
                // the same text and password.
                RandomNumberGenerator.Fill(salt);
                RandomNumberGenerator.Fill(nonce);
                using var aes = new AesGcm(DeriveKey(password, salt), TagSize);
                aes.Encrypt(nonce, plain, packed.AsSpan(SaltSize + NonceSize + TagSize), packed.AsSpan(SaltSize + NonceSize, TagSize));
                return Task.FromResult(Convert.ToBase64String(packed));
            }
            else
            {
                byte[] packed = Convert.FromBase64String(text);
                // 44 bytes is the shortest accepted package and decrypts to empty text; text that
                // is not Base64 throws on the line above and is caught by the general handler.
                if (packed.Length < SaltSize + NonceSize + TagSize)
                    return Task.FromResult("Error: The encrypted text is too short to be valid.");
                byte[] plain = new byte[packed.Length - SaltSize - NonceSize - TagSize];
                using var aes = new AesGcm(DeriveKey(password, packed.AsSpan(0, SaltSize)), TagSize);
                // Decrypt checks the tag against key and ciphertext and throws
                // AuthenticationTagMismatchException on a wrong password or an altered byte, which
                // is caught below.
                aes.Decrypt(packed.AsSpan(SaltSize, NonceSize), packed.AsSpan(SaltSize + NonceSize + TagSize), packed.AsSpan(SaltSize + NonceSize, TagSize), plain);
                return Task.FromResult(Encoding.UTF8.GetString(plain));
            }
        }
        catch (AuthenticationTagMismatchException)
        {
            return Task.FromResult("Error: Decryption failed: wrong password or damaged data.");
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error during {action}: {ex.Message}");
        }
    }

    /// <summary>
    /// The salt travels in the package, so the same password and salt always derive the same key.
    /// </summary>
    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, KeySize);
}
