/*
 * Keeps the translator's methods but does no translation: it reports no configured API key and
 * describes the key source as disabled. Each async method completes at once with its input text
 * unchanged.
 */
using BeldeVel.Models;

namespace BeldeVel.Services;

public static class OpenAiCommandTranslator
{
    public static bool HasConfiguredApiKey()
    {
        return false;
    }

    public static string DescribeApiKeySource()
    {
        return "deshabilitado";
    }

    public static Task<string> TranslateToSupportedCommandAsync(string userPrompt)
    {
        return Task.FromResult(userPrompt);
    }

    /// <summary>
    /// The project argument is ignored.
    /// </summary>
    public static Task<string> TranslateToSupportedCommandAsync(string userPrompt, RumProjectInfo? project)
    {
        return Task.FromResult(userPrompt);
    }

    public static Task<string> GenerateDocumentationAsync(string localSummary)
    {
        return Task.FromResult(localSummary);
    }

    public static Task<string> GenerateProjectKnowledgeBriefAsync(string projectPrompt)
    {
        return Task.FromResult(projectPrompt);
    }
}
