/*
 * Merges key/value pairs into the appsettings.json in a target directory and rewrites the file as
 * indented JSON. Each key becomes a path of property names that is walked from the root object,
 * with missing or non-object steps replaced by new objects. The last name in the path receives the
 * value as a JSON string. The file is left untouched when the dictionary is null or empty, the
 * file does not exist, or no key yields a segment.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraRel.Deploy.Core.Exceptions;
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.Services;

public sealed class AppSettingsService(IFileSystem fileSystem, ILogger<AppSettingsService> logger)
{
    public void MergeEnvironmentVariables(
        IReadOnlyDictionary<string, string>? environmentVariables,
        string targetPath)
    {
        if (environmentVariables is not { Count: > 0 })
        {
            return;
        }

        var appSettingsPath = Path.Combine(targetPath, "appsettings.json");
        if (!fileSystem.File.Exists(appSettingsPath))
        {
            return;
        }

        var rootObject = ReadRootObject(appSettingsPath);
        var mergedCount = 0;

        foreach (var environmentVariable in environmentVariables)
        {
            // Both "__" and ":" act as nesting separators and blank pieces are dropped, so
            // "Logging__LogLevel: :Default" becomes ["Logging", "LogLevel", "Default"].
            var segments = environmentVariable.Key
                .Replace("__", ":", System.StringComparison.Ordinal)
                .Split(
                    ':',
                    System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);

            // A key made only of separators or whitespace is skipped and not counted, so keys like
            // that alone never cause a write.
            if (segments.Length == 0)
            {
                continue;
            }

            ApplyEnvironmentVariable(rootObject, segments, environmentVariable.Value);
            mergedCount++;
        }

        if (mergedCount == 0)
        {
            return;
        }

        fileSystem.File.WriteAllText(
            appSettingsPath,
            rootObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        logger.LogInformation(
            "Merged {EnvironmentVariableCount} environment variables into appsettings.json",
            mergedCount);
    }

    /// <summary>
    /// Throws SeldaDexException when the text is not valid JSON or its root is not an object.
    /// </summary>
    private JsonObject ReadRootObject(string appSettingsPath)
    {
        try
        {
            // A literal null document parses to null and an array or scalar fails the cast, so
            // both reach the root-object error; that error is not a JsonException, so it passes
            // the catch below unchanged.
            return JsonNode.Parse(fileSystem.File.ReadAllText(appSettingsPath)) as JsonObject
                ?? throw new SeldaDexException("appsettings.json must contain a JSON object at the root.");
        }
        catch (JsonException exception)
        {
            throw new SeldaDexException(
                "Could not parse appsettings.json to merge environment variables.",
                exception);
        }
    }

    private static void ApplyEnvironmentVariable(JsonObject root, string[] segments, string value)
    {
        var currentObject = root;

        for (var index = 0; index < segments.Length - 1; index++)
        {
            var segment = segments[index];
            // An intermediate property holding a string, number, array or null is overwritten by
            // an empty object, and its old value is lost.
            if (currentObject[segment] is not JsonObject nestedObject)
            {
                nestedObject = [];
                currentObject[segment] = nestedObject;
            }

            currentObject = nestedObject;
        }

        // Values are always stored as strings, so "5" is written as "5", not 5. When two keys map
        // to the same path, the later one in enumeration order wins.
        currentObject[segments[^1]] = JsonValue.Create(value);
    }
}
