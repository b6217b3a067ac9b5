/*
 * Models the calls to the assistant's chat and copilot endpoints. Options build each endpoint URI
 * from a base URL and a relative path, and request classes are serialized with Newtonsoft property
 * names. RumAiReply turns a raw response body and status code into either a success with reply
 * text or an error. Reply parsing accepts several JSON shapes and catches every exception it
 * meets.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldeVel.Models
{
    public class RumApiOptions
    {
        public string BaseUrl { get; set; } = RumEndpoints.BaseUrl;
        public string ChatPath { get; set; } = "/AI/u_chat.php";
        public string CopilotPath { get; set; } = "/AI/u_backend.php";
        public int TimeoutSeconds { get; set; } = 20;

        public System.Uri BuildChatUri() => BuildUri(ChatPath);
        public System.Uri BuildCopilotUri() => BuildUri(CopilotPath);

        private System.Uri BuildUri(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(BaseUrl))
                throw new System.InvalidOperationException("BaseUrl no está configurado.");

            // One trailing slash is forced on the base and leading slashes are removed from the
            // path, so the path resolves below the base. Example: base ".../api//" and path
            // "/AI/u_chat.php" give ".../api/AI/u_chat.php". Without the trailing slash, the last
            // base segment would be replaced; with a leading slash, the path would resolve from
            // the host root. A blank path yields the base itself.
            var normalizedBase = BaseUrl.Trim().TrimEnd('/') + "/";
            var normalizedPath = string.IsNullOrWhiteSpace(relativePath)
                ? string.Empty
                : relativePath.TrimStart('/');

            return new System.Uri(new System.Uri(normalizedBase), normalizedPath);
        }
    }

    public class RumChatRequest
    {
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("context")] public string Context { get; set; }
    }

    public class RumCopilotRequest
    {
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("version")] public string Version { get; set; } = "u-copilot-v1";
        [JsonProperty("page")] public RumCopilotPage Page { get; set; }
        /// <summary>
        /// These collections start empty, so they serialize as [] and {} rather than null.
        /// </summary>
        [JsonProperty("selection")] public System.Collections.Generic.List<object> Selection { get; set; } = new();
        [JsonProperty("state")] public System.Collections.Generic.Dictionary<string, object> State { get; set; } = new();
        [JsonProperty("events")] public System.Collections.Generic.List<object> Events { get; set; } = new();
    }

    public class RumCopilotPage
    {
        [JsonProperty("tool")] public string Tool { get; set; }
        [JsonProperty("path")] public string Path { get; set; }
        /// <summary>
        /// Title, Area and Focus are left out of the JSON when null, while Tool and Path are
        /// written even when null.
        /// </summary>
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)] public string Title { get; set; }
        [JsonProperty("area", NullValueHandling = NullValueHandling.Ignore)] public string Area { get; set; }
        [JsonProperty("focus", NullValueHandling = NullValueHandling.Ignore)] public string Focus { get; set; }
    }

    public class RumAiReply
    {
        public string Reply { get; set; }
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string ErrorMessage { get; set; }

        public static RumAiReply FromError(string error, int statusCode = 0)
        {
            return new RumAiReply
            {
                IsSuccess = false,
                ErrorMessage = error,
                StatusCode = statusCode
            };
        }

        public static RumAiReply FromResponseBody(string body, int statusCode)
        {
            if (string.IsNullOrWhiteSpace(body))
                return FromError("La respuesta del servidor llegó vacía.", statusCode);

            try
            {
                var token = JToken.Parse(body);
                // Takes the first field present, in this order: reply, message, data.reply,
                // data.message, result.reply, result.message. A field that is present but empty
                // still stops the search, so {"reply":"","message":"hi"} ends in the missing-field
                // error below.
                var reply = token["reply"]?.ToString()
                            ?? token["message"]?.ToString()
                            ?? token.SelectToken("data.reply")?.ToString()
                            ?? token.SelectToken("data.message")?.ToString()
                            ?? token.SelectToken("result.reply")?.ToString()
                            ?? token.SelectToken("result.message")?.ToString();

                if (string.IsNullOrWhiteSpace(reply))
                    return FromError("JSON válido pero sin campo de respuesta (reply/message).", statusCode);

                return new RumAiReply
                {
                    IsSuccess = true,
                    Reply = reply.Trim(),
                    StatusCode = statusCode
                };
            }
            catch
            {
                // Any exception from parsing or lookup, not only malformed text, yields this
                // error, and the status code is kept.
                return FromError("La respuesta no contiene JSON válido.", statusCode);
            }
        }
    }
}
