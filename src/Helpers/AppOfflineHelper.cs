/*
 * Takes a site offline by writing app_offline.htm, read from an embedded resource, into its
 * folder, and brings it back by deleting that file. The ASP.NET Core hosting module stops the app
 * while the file exists, so the caller's file changes can go in between.
 */
using System.IO.Abstractions;

namespace QuaraRel.Deploy.Core.Helpers;

public static class AppOfflineHelper
{
    public static async Task SetSiteOfflineAsync(this IFileSystem fileSystem, string targetPath)
    {
        var appOfflineDestination = Path.Combine(targetPath, "app_offline.htm");
        var assembly = typeof(AppOfflineHelper).Assembly;

        await using var stream = assembly.GetManifestResourceStream("QuaraRel.Deploy.Core.Helpers.app_offline.htm");
        using var reader = new StreamReader(stream!);
        var appOfflineFileContent = await reader.ReadToEndAsync();

        await fileSystem.File.WriteAllTextAsync(appOfflineDestination, appOfflineFileContent);

        // Six seconds pass after writing, giving the hosting module time to react to the file
        // before the caller continues.
        await Task.Delay(TimeSpan.FromSeconds(6));
    }

    public static void SetSiteOnline(this IFileSystem fileSystem, string? targetPath)
    {
        // A null path does nothing, and a missing page is not an error, so calling this more than
        // once is harmless.
        if (targetPath == null)
        {
            return;
        }

        var appOfflineDestination = Path.Combine(targetPath, "app_offline.htm");

        if (fileSystem.File.Exists(appOfflineDestination))
        {
            fileSystem.File.Delete(appOfflineDestination);
        }
    }
}
