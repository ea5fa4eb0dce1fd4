/*
 * Unpacks a zip artifact into a target directory, deploying only the entries under the
 * deployment's configured subfolder. Extract treats the run as an update when the target already
 * holds visible top-level files, logs that choice, and hands off to ExtractToTargetAsync. That
 * method maps each entry to a path relative to the subfolder, rejects any that resolve outside the
 * target, and copies files, keeping existing configuration files. Progress is logged roughly every
 * ten percent of entries.
 */
using System.Linq;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Extensions;
using QuaraRel.Deploy.Domain.Models.Products;
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;

namespace QuaraRel.Deploy.Core.Services
{
    public class ZipExtractionService(
        ILogger<ZipExtractionService> logger,
        IFileSystem fileSystem
    ) : IZipExtractionService
    {
        public async Task Extract(
            string productName,
            ArtifactDeployment deployment,
            FileInfo artifactFile,
            DirectoryInfo targetDirectory,
            CancellationToken cancellationToken = default
        )
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The cancellation check runs before this null check, so a cancelled call throws
            // OperationCanceledException even when no path is given.
            if (targetDirectory is null)
                throw new SeldaDexException("Path not provided.");

            var targetPath = targetDirectory.FullName;
            // Created first so the file listing below works on a new directory; an empty new
            // directory means a first deploy.
            fileSystem.Directory.CreateDirectory(targetPath);

            // Only top-level, non-hidden files count; a target holding just subdirectories or
            // hidden files is treated as a fresh deploy.
            var isUpdate = fileSystem.DirectoryInfo
                .New(targetPath)
                .GetFiles()
                .Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden))
                .Any();

            if (isUpdate)
            {
                logger.LogInformation("Updating {DeployName}.", productName);

                if (deployment.AssemblyName != null)
                {
                    var assemblyPath = Path.Combine(targetPath, deployment.AssemblyName);

                    // A locked assembly only triggers a warning; extraction still goes ahead and
                    // may fail when that file is overwritten.
                    if (fileSystem.IsFileInUse(assemblyPath))
                    {
                        logger.LogWarning("Arquivo {DeployAssemblyName} está em uso!",
                            deployment.AssemblyName);
                    }
                }
            }
            else
            {
                logger.LogInformation("Deploying {DeployName}", productName);
            }

            logger.LogInformation("Extracting files to:\r\n{TargetPath}", targetPath);

            await ExtractToTargetAsync(artifactFile, deployment, targetPath, cancellationToken);
            logger.LogInformation("Files deployed successfully");

            logger.LogInformation("Deployment completed successfully!");

            // The configuration reminder appears only on a first deploy.
            if (!isUpdate)
                logger.LogWarning("Don't forget to configure your application's appsettings.json");
        }

        private async Task ExtractToTargetAsync(
            FileInfo artifactFile,
            ArtifactDeployment deployment,
            string targetPath,
            CancellationToken cancellationToken
        )
        {
            // FileShare.Read lets other readers open the artifact while it is extracted.
            await using var artifactStream = fileSystem.File.Open(
                artifactFile.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read
            );

            // leaveOpen keeps the archive from disposing the stream, which is released by its own
            // using above.
            await using var archive = new System.IO.Compression.ZipArchive(artifactStream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);

            // A null or blank UnzipArtefactPath normalizes to an empty root, which selects every
            // entry in the archive.
            var artifactRoot = NormalizeEntryPath(deployment.UnzipArtefactPath);
            // Configuration names are normalized like entry paths, so "config\app.json" matches
            // the entry "config/app.json", ignoring case.
            var configurationFiles = deployment.ConfigurationFiles
                .Select(NormalizeEntryPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Entries outside the artifact root get a null relative path and are dropped here.
            var entries = archive.Entries
                .Select(entry => new
                {
                    Entry = entry,
                    RelativePath = GetRelativePath(entry.FullName, artifactRoot)
                })
                .Where(item => item.RelativePath is not null)
                .ToList();

            // Also fires for an empty archive, since no entries remain.
            if (entries.Count == 0)
            {
                throw new SeldaDexException($"Artifact path '{deployment.UnzipArtefactPath}' not found.");
            }

            var totalEntries = entries.Count;
            var processedEntries = 0;
            var lastReportedProgress = 0;
            var skippedFiles = new List<string>();

            foreach (var item in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var entry = item.Entry;
                var relativePath = item.RelativePath!;
                // Validated before the directory check so directory entries cannot escape the
                // target either.
                var destinationPath = GetSafeDestinationPath(targetPath, relativePath);

                // Zip directory entries end in "/" and so have an empty Name.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    fileSystem.Directory.CreateDirectory(destinationPath);
                }
                else if (configurationFiles.Contains(relativePath) && fileSystem.File.Exists(destinationPath))
                {
                    // Only configuration files that already exist are skipped; on a fresh deploy
                    // they are written like any other file.
                    skippedFiles.Add(destinationPath);
                }
                else
                {
                    var destinationDirectory = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(destinationDirectory))
                    {
                        fileSystem.Directory.CreateDirectory(destinationDirectory);
                    }

                    // FileMode.Create truncates any existing file, so every other deployed file is
                    // overwritten.
                    await using var entryStream = await entry.OpenAsync(cancellationToken);
                    await using var destinationStream = fileSystem.File.Open(
                        destinationPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None
                    );
                    await entryStream.CopyToAsync(destinationStream, cancellationToken);
                }

                processedEntries++;
                // Integer division: with 25 entries, entry 3 gives 12% and is logged; the next log
                // needs 22% or more, first reached at entry 6 (24%).
                var progressPercentage = processedEntries * 100 / totalEntries;
                if (progressPercentage >= lastReportedProgress + 10)
                {
                    logger.Progress(processedEntries, totalEntries);
                    lastReportedProgress = progressPercentage;
                }
            }

            if (skippedFiles.Count > 0)
            {
                logger.LogInformation("Os seguintes arquivos foram ignorados:");
                foreach (var skippedFile in skippedFiles)
                {
                    logger.LogInformation("{File}", skippedFile);
                }
            }
        }

        /// <summary>
        /// Resolves the destination and throws if it falls outside the target, e.g. "../x" resolves
        /// to a sibling of the target. The trailing separator stops "/srv/app2/x" passing as inside
        /// "/srv/app"; the equality check admits the target itself for an empty relative path.
        /// </summary>
        private static string GetSafeDestinationPath(string targetPath, string relativePath)
        {
            var destinationPath = BuildDestinationPath(targetPath, relativePath);
            var targetFullPath = Path.GetFullPath(targetPath);
            var destinationFullPath = Path.GetFullPath(destinationPath);
            // Windows paths compare case-insensitively, other systems exactly.
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            var normalizedTargetPath = targetFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (!destinationFullPath.StartsWith(normalizedTargetPath, comparison) &&
                !string.Equals(destinationFullPath, targetFullPath, comparison))
            {
                throw new SeldaDexException($"Invalid artifact entry path '{relativePath}'.");
            }

            return destinationPath;
        }

        /// <summary>
        /// With root "bin/Release", entry "bin/Release/app.dll" gives "app.dll", "bin/Release"
        /// itself gives "", and "bin/ReleaseX/a" gives null because the prefix includes the slash.
        /// </summary>
        private static string? GetRelativePath(string entryPath, string artifactRoot)
        {
            var normalizedEntryPath = NormalizeEntryPath(entryPath);

            if (artifactRoot.Length == 0)
            {
                return normalizedEntryPath;
            }

            if (normalizedEntryPath.Equals(artifactRoot, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var rootPrefix = artifactRoot + "/";
            if (!normalizedEntryPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return normalizedEntryPath[rootPrefix.Length..];
        }

        /// <summary>
        /// Empty segments are dropped and segments trimmed, so "a//b /c" becomes target/a/b/c with
        /// the platform separator.
        /// </summary>
        private static string BuildDestinationPath(string targetPath, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return targetPath;
            }

            return relativePath
                .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Aggregate(targetPath, Path.Combine);
        }

        /// <summary>
        /// Converts backslashes and strips outer slashes, so "\bin\Release\" becomes "bin/Release";
        /// null or blank becomes an empty string.
        /// </summary>
        private static string NormalizeEntryPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            return path.Replace('\\', '/').Trim('/');
        }
    }
}
