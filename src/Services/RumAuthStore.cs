/*
 * Keeps the bearer token and the session cookie header in two files under the user's application
 * data folder, encrypted with Windows DPAPI for the current user. Saving a blank value deletes the
 * file instead of writing it. Reads return null when the file is missing, empty or cannot be
 * decrypted, so callers treat all of these the same way.
 */
using System.Security.Cryptography;
using System.Text;

namespace BeldeVel.Services;

public class RumAuthStore
{
    private readonly string _tokenPath;
    private readonly string _sessionCookiePath;

    public RumAuthStore()
    {
        var basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BeldeVel",
            "Auth");

        Directory.CreateDirectory(basePath);
        _tokenPath = Path.Combine(basePath, "rum.token");
        _sessionCookiePath = Path.Combine(basePath, "rum.session.cookie");
    }

    public void SaveToken(string token)
    {
        SaveProtected(_tokenPath, token);
    }

    public virtual string GetToken()
    {
        return ReadProtected(_tokenPath);
    }

    public void DeleteToken()
    {
        DeleteFile(_tokenPath);
    }

    public void SaveSessionCookieHeader(string cookieHeader)
    {
        SaveProtected(_sessionCookiePath, cookieHeader);
    }

    public virtual string GetSessionCookieHeader()
    {
        return ReadProtected(_sessionCookiePath);
    }

    public void DeleteSessionCookieHeader()
    {
        DeleteFile(_sessionCookiePath);
    }

    /// <summary>
    /// Tokens of eight characters or fewer are fully hidden; longer ones show the first and last
    /// four, so abcdefghij becomes abcd...ghij.
    /// </summary>
    public string MaskedTokenPreview()
    {
        var token = GetToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return "(sin token)";
        }

        if (token.Length <= 8)
        {
            return "********";
        }

        return token.Substring(0, 4) + "..." + token.Substring(token.Length - 4);
    }

    private static void SaveProtected(string path, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            DeleteFile(path);
            return;
        }

        // Trims the value before encrypting, and with no extra entropy only the same Windows user
        // account is needed to decrypt it.
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value.Trim()),
            null,
            DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, encrypted);
    }

    private static string ReadProtected(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var encrypted = File.ReadAllBytes(path);
            if (encrypted == null || encrypted.Length == 0)
            {
                return null;
            }

            // Decryption fails under another user account or on corrupt bytes, and the catch turns
            // that into null.
            var raw = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return null;
        }
    }

    private static void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
