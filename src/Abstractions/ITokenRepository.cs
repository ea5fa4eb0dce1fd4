/*
 * Reads and saves a stored token together with its username.
 */
namespace QuaraRel.Deploy.Core.Abstractions;

public interface ITokenRepository
{
    string ReadToken();

    string ReadUsername();

    void SaveToken(string token, string username);
}
