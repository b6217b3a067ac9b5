/*
 * Builds chat and copilot request objects from user input and hands them to RumApiClient. A blank
 * context, tool, path, title or focus is replaced with a Revit plugin default. Every copilot
 * request carries copilotMode set to apply in its state.
 */
using BeldeVel.Models;

namespace BeldeVel.Services;

public class RumAssistantService
{
    private readonly RumApiClient _client;

    public RumAssistantService(RumApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// A blank context is sent as general.
    /// </summary>
    public Task<RumAiReply> SendChatAsync(string message, string context, CancellationToken cancellationToken)
    {
        var payload = new RumChatRequest
        {
            Message = message,
            Context = string.IsNullOrWhiteSpace(context) ? "general" : context
        };

        return _client.PostChatAsync(payload, cancellationToken);
    }

    public Task<RumAiReply> SendCopilotAsync(string message, CancellationToken cancellationToken)
    {
        // Short form that uses the default tool and page path with no extra state.
        return SendCopilotAsync(message, "revit_plugin", "/RUM_Tools/Productivity/rum_u_assistant.php", null, cancellationToken, null, null);
    }

    public Task<RumAiReply> SendCopilotAsync(
        string message,
        string tool,
        string path,
        IDictionary<string, object>? stateExtras,
        CancellationToken cancellationToken,
        string? pageTitle = null,
        string? pageFocus = null)
    {
        if (string.IsNullOrWhiteSpace(tool))
        {
            tool = "revit_plugin";
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            path = "/RUM_Tools/Productivity/rum_u_assistant.php";
        }

        var title = string.IsNullOrWhiteSpace(pageTitle) ? "Ü Assistant (Revit)" : pageTitle;
        // Focus falls back to the resolved tool, so a blank tool and a blank focus both end up as
        // revit_plugin.
        var focus = string.IsNullOrWhiteSpace(pageFocus) ? tool : pageFocus;

        var payload = new RumCopilotRequest
        {
            Message = message,
            Page = new RumCopilotPage
            {
                Tool = tool,
                Path = path,
                Title = title,
                Area = "revit_plugin",
                Focus = focus
            }
        };

        // Mantener estado mínimo útil para respuestas accionables.
        payload.State["copilotMode"] = "apply";

        if (stateExtras != null)
        {
            // Extras are written after copilotMode, so an extras key named copilotMode overrides
            // it; other keys are added or replaced.
            foreach (var kv in stateExtras)
            {
                payload.State[kv.Key] = kv.Value;
            }
        }

        return _client.PostCopilotAsync(payload, cancellationToken);
    }
}
