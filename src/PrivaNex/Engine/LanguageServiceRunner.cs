/*
 * Answers one editor request by scripting a complete language-server session in memory.
 * ExecuteJson deserialises and validates the request, then writes into a single stream an
 * initialize request, one didOpen per document, the user's request with id 999 and an exit
 * notification, all in Content-Length framing. The server runs over that stream to completion. Its
 * output frames are then parsed back, and the result carrying id 999 is wrapped together with the
 * contract version and request id. The documents must be opened before the request, and exit must
 * come last so that RunAsync returns.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SS.Compiler;
using SS.LanguageServer;

namespace PrivaNex.Engine;

/// <summary>
/// Executes bounded, in-memory language-server requests without arbitrary user code.
/// </summary>
public static class LanguageServiceRunner
{
    /// <summary>
    /// Requests must carry exactly this version string, and responses echo it back.
    /// </summary>
    private const string ContractVersion = "1.0.0";
    /// <summary>
    /// Allow-list enforced by Validate; Parameters adds extra fields for several of these methods.
    /// </summary>
    private static readonly HashSet<string> Methods = new(StringComparer.Ordinal)
    {
        "textDocument/completion",
        "textDocument/hover",
        "textDocument/signatureHelp",
        "textDocument/definition",
        "textDocument/references",
        "textDocument/rename",
        "textDocument/documentSymbol",
        "workspace/symbol",
        "textDocument/formatting",
        "textDocument/rangeFormatting",
        "textDocument/codeAction",
    };

    /// <summary>
    /// Executes one complete workspace feature round trip over an in-memory
    /// language-server instance and returns its JSON-RPC result.
    /// </summary>
    public static string ExecuteJson(string requestJson)
    {
        LanguageServiceRequestDto request = JsonSerializer.Deserialize(requestJson, BridgeJsonContext.Default.LanguageServiceRequestDto)
            ?? throw new JsonException("The language-service request is empty.");
        Validate(request);

        // Validate has already rejected duplicate paths, which would otherwise make ToDictionary
        // throw.
        Dictionary<string, string> uriByPath = request.Documents.ToDictionary(
            static document => document.Path,
            static document => UriFor(document.Path),
            StringComparer.Ordinal);
        // Because paths are distinct and Validate confirmed that ActivePath is present, exactly
        // one document matches.
        string activeText = request.Documents.Single(document => document.Path == request.ActivePath).Text;
        JsonObject requestParameters = Parameters(request, uriByPath[request.ActivePath], activeText);

        using MemoryStream incoming = new();
        // The initialize request uses id 1, which is why the user request uses a different id.
        Write(incoming, Message(1, "initialize", new JsonObject { ["rootUri"] = null }));
        // Document versions start at 1 and increase in request order.
        int version = 1;
        foreach (LanguageServiceDocumentDto document in request.Documents)
        {
            Write(incoming, Notification("textDocument/didOpen", new JsonObject
            {
                ["textDocument"] = new JsonObject
                {
                    ["uri"] = uriByPath[document.Path],
                    ["languageId"] = "ss",
                    ["version"] = version++,
                    ["text"] = document.Text,
                },
            }));
        }
        // Id 999 is how the matching response is picked out of the output afterwards.
        Write(incoming, Message(999, request.Method, requestParameters));
        Write(incoming, Notification("exit", new JsonObject()));
        // Rewinds the stream so the server reads from its start.
        incoming.Position = 0;
        using MemoryStream outgoing = new();
        // Blocks until the server has processed the exit notification.
        new LanguageServer(incoming, outgoing).RunAsync().GetAwaiter().GetResult();
        // Notifications in the output have no id and are passed over. If no response has id 999,
        // First throws; an error response throws with the server's message, and a missing result
        // becomes JSON null.
        JsonObject response = ReadMessages(outgoing.ToArray()).First(message => message["id"]?.GetValue<int>() == 999);
        if (response["error"] is JsonNode error)
        {
            throw new InvalidOperationException(error["message"]?.GetValue<string>());
        }
        using JsonDocument result = JsonDocument.Parse(response["result"]?.ToJsonString() ?? "null");
        // Clone detaches the element from the JsonDocument that is disposed when the method ends.
        JsonElement resultClone = result.RootElement.Clone();
        return JsonSerializer.Serialize(new LanguageServiceResultDto(ContractVersion, request.RequestId, resultClone), BridgeJsonContext.Default.LanguageServiceResultDto);
    }

    private static JsonObject Parameters(LanguageServiceRequestDto request, string uri, string text)
    {
        // The position is computed for every method, but workspace/symbol ignores it.
        JsonObject position = Position(text, request.Offset);
        if (request.Method == "workspace/symbol")
        {
            return new JsonObject { ["query"] = request.Query ?? string.Empty };
        }

        JsonObject value = new()
        {
            ["textDocument"] = new JsonObject { ["uri"] = uri },
            ["position"] = position,
        };
        if (request.Method == "textDocument/rename")
        {
            value["newName"] = request.NewName;
        }
        if (request.Method == "textDocument/references")
        {
            value["context"] = new JsonObject { ["includeDeclaration"] = true };
        }
        if (request.Method is "textDocument/formatting" or "textDocument/rangeFormatting")
        {
            value["options"] = new JsonObject { ["tabSize"] = 4, ["insertSpaces"] = true };
        }
        if (request.Method == "textDocument/rangeFormatting")
        {
            // Range formatting gets an empty range at the cursor, which the server widens to the
            // cursor's whole line.
            value["range"] = new JsonObject { ["start"] = position.DeepClone(), ["end"] = position.DeepClone() };
        }
        if (request.Method == "textDocument/codeAction")
        {
            // Code actions get an empty range at the cursor. DeepClone is needed because a
            // JsonNode can have only one parent.
            value["range"] = new JsonObject { ["start"] = position.DeepClone(), ["end"] = position.DeepClone() };
            // Like an editor, the request carries the diagnostics shown at the cursor, so that
            // the quick fixes can answer them.
            value["context"] = new JsonObject { ["diagnostics"] = Diagnostics(request, uri) };
        }
        return value;
    }

    /// <summary>
    /// The active document's diagnostics whose span contains the offset, compiled with every
    /// document of the request as the server does, in the shape the server publishes them.
    /// </summary>
    private static JsonArray Diagnostics(LanguageServiceRequestDto request, string uri)
    {
        SemanticResult result = new ProjectCompilation(request.Documents.Select(document => new SourceDocument(UriFor(document.Path), document.Text)), uri).Analyze();
        JsonArray diagnostics = new();
        foreach (Diagnostic diagnostic in result.Diagnostics.Where(item => item.SourceName == uri && item.Span.Contains(request.Offset)))
        {
            diagnostics.Add(new JsonObject
            {
                ["range"] = new JsonObject
                {
                    ["start"] = new JsonObject { ["line"] = diagnostic.Span.Start.Line - 1, ["character"] = diagnostic.Span.Start.Column - 1 },
                    ["end"] = new JsonObject { ["line"] = diagnostic.Span.End.Line - 1, ["character"] = diagnostic.Span.End.Column - 1 },
                },
                ["severity"] = diagnostic.Severity == DiagnosticSeverity.Error ? 1 : 4,
                ["code"] = diagnostic.Code,
                ["source"] = "ss",
                ["message"] = diagnostic.Message,
            });
        }
        return diagnostics;
    }

    private static JsonObject Position(string text, int offset)
    {
        int clamped = Math.Clamp(offset, 0, text.Length);
        int line = 0;
        int lineStart = 0;
        for (int index = 0; index < clamped; index++)
        {
            if (text[index] == '\n')
            {
                line++;
                lineStart = index + 1;
            }
        }
        return new JsonObject { ["line"] = line, ["character"] = clamped - lineStart };
    }

    private static void Validate(LanguageServiceRequestDto request)
    {
        // Rejects a wrong contract version, a blank request id or a method outside the allow-list.
        if (request.ContractVersion != ContractVersion || string.IsNullOrWhiteSpace(request.RequestId) || !Methods.Contains(request.Method))
        {
            throw new InvalidOperationException("The language-service contract or method is unsupported.");
        }
        // Limits: 1 to 100 documents, paths of at most 240 characters, texts of at most 4,194,304
        // UTF-16 characters, ordinally distinct paths, and an ActivePath that names one of the
        // documents.
        if (request.Documents.Count is < 1 or > 100
            || request.Documents.Any(document => string.IsNullOrWhiteSpace(document.Path) || document.Path.Length > 240 || document.Text.Length > 4_194_304 || !SafePath(document.Path))
            || request.Documents.Select(static document => document.Path).Distinct(StringComparer.Ordinal).Count() != request.Documents.Count
            || !request.Documents.Any(document => document.Path == request.ActivePath))
        {
            throw new InvalidOperationException("The language-service workspace is invalid.");
        }
        string activeText = request.Documents.Single(document => document.Path == request.ActivePath).Text;
        // An offset equal to the text length is accepted, meaning the cursor is at the end.
        if (request.Offset < 0 || request.Offset > activeText.Length)
        {
            throw new InvalidOperationException("The language-service offset is invalid.");
        }
        if (request.Method == "textDocument/rename" && string.IsNullOrWhiteSpace(request.NewName))
        {
            throw new InvalidOperationException("Rename requires a new identifier.");
        }
    }

    /// <summary>
    /// Rejects rooted paths and any empty, "." or ".." segment under either separator. "a//b" and
    /// "../x" fail, while "src/main.ss" passes.
    /// </summary>
    private static bool SafePath(string path) => !Path.IsPathRooted(path) && path.Split('/', '\\').All(static part => part is not ("" or "." or ".."));

    private static string UriFor(string path) => "file:///workspace/" + string.Join('/', path.Split('/', '\\').Select(Uri.EscapeDataString));

    private static JsonObject Message(int id, string method, JsonObject parameters) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["method"] = method,
        ["params"] = parameters,
    };

    /// <summary>
    /// Having no id, a notification gets no response from the server.
    /// </summary>
    private static JsonObject Notification(string method, JsonObject parameters) => new()
    {
        ["jsonrpc"] = "2.0",
        ["method"] = method,
        ["params"] = parameters,
    };

    /// <summary>
    /// Content-Length counts UTF-8 bytes, not characters: "é" counts as 2.
    /// </summary>
    private static void Write(Stream stream, JsonObject message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        byte[] header = Encoding.ASCII.GetBytes($"Content-Length: {bytes.Length}\r\n\r\n");
        stream.Write(header);
        stream.Write(bytes);
    }

    /// <summary>
    /// Reads frames back to back until the bytes run out. The header must contain exactly one
    /// Content-Length line, matched case-insensitively, or Single throws.
    /// </summary>
    private static IReadOnlyList<JsonObject> ReadMessages(byte[] bytes)
    {
        List<JsonObject> result = [];
        int offset = 0;
        while (offset < bytes.Length)
        {
            int separator = Find(bytes, offset, "\r\n\r\n"u8);
            if (separator < 0)
            {
                throw new InvalidDataException("The SS language server returned a malformed frame.");
            }
            string header = Encoding.ASCII.GetString(bytes, offset, separator - offset);
            int length = int.Parse(header.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Single(static line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Split(':', 2)[1].Trim(), CultureInfo.InvariantCulture);
            int payloadOffset = separator + 4;
            // Slicing throws if the declared length runs past the remaining bytes.
            result.Add(JsonNode.Parse(bytes.AsSpan(payloadOffset, length))!.AsObject());
            offset = payloadOffset + length;
        }
        return result;
    }

    /// <summary>
    /// Plain linear search that returns -1 when the pattern does not occur at or after start.
    /// </summary>
    private static int Find(byte[] bytes, int start, ReadOnlySpan<byte> pattern)
    {
        for (int index = start; index <= bytes.Length - pattern.Length; index++)
        {
            if (bytes.AsSpan(index, pattern.Length).SequenceEqual(pattern))
            {
                return index;
            }
        }
        return -1;
    }
}
