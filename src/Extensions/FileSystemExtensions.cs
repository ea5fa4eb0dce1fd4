/*
 * Tells whether a file is locked by trying to open it exclusively through the file system
 * abstraction.
 */
using System.IO.Abstractions;

namespace QuaraRel.Deploy.Core.Extensions;

internal static class FileSystemExtensions
{
    public static bool IsFileInUse(this IFileSystem fileSystem, string filePath)
    {
        if (!fileSystem.File.Exists(filePath))
        {
            return false;
        }

        try
        {
            // The open with FileShare.None throws IOException while any other handle is open;
            // other exceptions, such as access denied, propagate.
            using var stream = fileSystem.File.Open(
                filePath,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);

            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }
}
