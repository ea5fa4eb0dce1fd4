/*
 * Stores one token and username pair in a per-user file, encrypted with ASP.NET Core data
 * protection, and reads it back. SaveToken serializes both values to JSON, protects the string and
 * overwrites the file. ReadToken and ReadUsername each re-read and decrypt the whole file through
 * Read. A missing, blank, undecryptable, malformed or unreadable file reads as a pair of nulls
 * instead of throwing, so callers see "no token" in all of these cases.
 */
using System.IO.Abstractions;
using System.Text.Json;
using QuaraRel.Deploy.Core.Abstractions;
using Microsoft.AspNetCore.DataProtection;

namespace QuaraRel.Deploy.Core.Repositories;

internal sealed class TokenRepository : ITokenRepository
{
    /// <summary>
    /// The protector purpose is part of the encryption key derivation; changing this string makes
    /// existing files undecryptable, which Read then reports as no token.
    /// </summary>
    private const string Purpose = "SeldaDex.TokenRepository.v1";

    private readonly JsonSerializerOptions _jsonOptions;
    private readonly IDataProtector _protector;
    private readonly string _tokenFilePath;
    /// <summary>
    /// All file I/O goes through this abstraction, but the path itself is built from the real
    /// environment.
    /// </summary>
    private IFileSystem fileSystem;

    public TokenRepository(IDataProtectionProvider dataProtectionProvider, IFileSystem fileSystem)
    {
        this.fileSystem = fileSystem;
        _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        _protector = dataProtectionProvider.CreateProtector(Purpose);
        // The path is fixed once per instance, under the user profile folder.
        _tokenFilePath = ResolveTokenFilePath();
    }

    public string? ReadToken()
    {
        return Read().Token;
    }

    public string? ReadUsername()
    {
        return Read().Username;
    }

    public void SaveToken(string token, string username)
    {
        var payload = new ProtectedTokenPayload(token, username);
        var json = JsonSerializer.Serialize(payload, _jsonOptions);
        var protectedValue = _protector.Protect(json);
        // The parent directory may not exist on first save, so it is created before writing.
        var directory = fileSystem.Path.GetDirectoryName(_tokenFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            fileSystem.Directory.CreateDirectory(directory);
        }

        // WriteAllText replaces any earlier content, so only the latest pair is kept.
        this.fileSystem.File.WriteAllText(_tokenFilePath, protectedValue);
    }

    private ProtectedTokenPayload Read()
    {
        if (!this.fileSystem.File.Exists(_tokenFilePath))
        {
            return new ProtectedTokenPayload(null, null);
        }

        try
        {

            var protectedValue = this.fileSystem.File.ReadAllText(_tokenFilePath);
            if (string.IsNullOrWhiteSpace(protectedValue))
            {
                return new ProtectedTokenPayload(null, null);
            }

            // Unprotect throws CryptographicException for content protected under another key or
            // purpose, which is caught below.
            var json = _protector.Unprotect(protectedValue);
            // Deserialize returns null for the JSON literal null, hence the fallback.
            return JsonSerializer.Deserialize<ProtectedTokenPayload>(json, _jsonOptions)
                   ?? new ProtectedTokenPayload(null, null);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return new ProtectedTokenPayload(null, null);
        }
        catch (JsonException)
        {
            return new ProtectedTokenPayload(null, null);
        }
        catch (IOException)
        {
            return new ProtectedTokenPayload(null, null);
        }
    }

    private static string ResolveTokenFilePath()
    {
        var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The file lives at <profile>/.seldadex/token.protected.
        var seldaDexDirectory = Path.Combine(userProfilePath, ".seldadex");
        return Path.Combine(seldaDexDirectory, "token.protected");
    }

    private sealed record ProtectedTokenPayload(string? Token, string? Username);
}
