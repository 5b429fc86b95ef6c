/*
 * Runs the server's message loop: it reads protocol messages, dispatches them by method name and
 * replies with a result or an error when the message carries an id. The document texts are kept in
 * memory, keyed case-insensitively by URI. They are seeded from the workspace's project and
 * package sources during initialize and updated by the open, change, save and close notifications.
 * After each text update it compiles either that one document or every known document together,
 * then publishes only the diagnostics that belong to the updated document. Project settings read
 * during initialize apply to every later compilation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    private readonly ProtocolConnection connection;
    /// <summary>
    /// Holds workspace-loaded sources as well as editor-opened files, and every entry takes part in
    /// the project compilation.
    /// </summary>
    private readonly Dictionary<string, DocumentState> documents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gets a URI when the editor opens it and loses it on close, unlike documents, which also
    /// holds workspace files.
    /// </summary>
    private readonly HashSet<string> synchronizedDocuments = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The URIs loaded from the workspace during initialize, which stay in documents when the
    /// editor closes them.
    /// </summary>
    private readonly HashSet<string> workspaceDocuments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SemanticCacheEntry> semanticCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set from the project's identifierCase setting and turned into the case policy for each
    /// compilation.
    /// </summary>
    private bool caseInsensitive;
    /// <summary>
    /// These defaults stay in effect when initialize finds no project file.
    /// </summary>
    private GpuExecutionOptions gpuOptions = new("advise", "auto", "auto", "cpu", 0, "strict", "auto");

    internal LanguageServer(Stream input, Stream output) => connection = new ProtocolConnection(input, output);

    internal async Task RunAsync()
    {
        for (; ; )
        {
            // A null message means the input has ended, so the loop finishes without waiting for
            // exit.
            JsonObject? message = await connection.ReadAsync().ConfigureAwait(false);
            if (message is null) return;
            string method = message["method"]?.GetValue<string>() ?? "";
            // Exit stops the loop before dispatch and sends no reply.
            if (method == "exit") return;
            try
            {
                JsonNode? response = await DispatchAsync(method, message["params"]).ConfigureAwait(false);
                // Only requests carry an id, so notifications get no response; a null handler
                // result is sent as a null result.
                if (message["id"] is not null)
                    await connection.WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"]!.DeepClone(), ["result"] = response }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any handler failure becomes an error with code -32603 for requests, while a
                // failed notification is dropped and the loop keeps reading.
                if (message["id"] is not null)
                    await connection.WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"]!.DeepClone(), ["error"] = new JsonObject { ["code"] = -32603, ["message"] = ex.Message } }).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Unknown methods fall through to null, so a request for one gets a null result rather than an
    /// error.
    /// </summary>
    private async Task<JsonNode?> DispatchAsync(string method, JsonNode? parameters) => method switch
    {
        "initialize" => Initialize(parameters),
        "initialized" => null,
        "shutdown" => Shutdown(),
        "textDocument/didOpen" => await OpenAsync(parameters!).ConfigureAwait(false),
        "textDocument/didChange" => await ChangeAsync(parameters!).ConfigureAwait(false),
        "textDocument/didSave" => await SaveAsync(parameters!).ConfigureAwait(false),
        "textDocument/didClose" => await CloseAsync(parameters!).ConfigureAwait(false),
        "textDocument/completion" => Completion(parameters!),
        "textDocument/hover" => Hover(parameters!),
        "textDocument/signatureHelp" => SignatureHelp(parameters!),
        "textDocument/definition" => Definition(parameters!),
        "textDocument/references" => References(parameters!),
        "textDocument/rename" => Rename(parameters!),
        "textDocument/documentSymbol" => DocumentSymbols(parameters!),
        "workspace/symbol" => WorkspaceSymbols(parameters!),
        "textDocument/formatting" => Formatting(parameters!, null),
        "textDocument/rangeFormatting" => Formatting(parameters!, parameters?["range"]),
        "textDocument/codeAction" => CodeActions(parameters!),
        _ => null
    };

    private JsonObject Initialize(JsonNode? parameters)
    {
        string? rootUri = parameters?["rootUri"]?.GetValue<string>();
        // Only an absolute file URI leads to reading a project; otherwise the defaults remain.
        if (rootUri is not null && Uri.TryCreate(rootUri, UriKind.Absolute, out Uri? root) && root.IsFile)
        {
            string project = Path.Combine(root.LocalPath, "ss.json");
            if (File.Exists(project))
            {
                // A malformed project file throws here before any setting changes, and the caller
                // turns that into an error reply.
                JsonNode? config = JsonNode.Parse(File.ReadAllText(project));
                // A missing key or any value other than insensitive (in any letter case) leaves
                // identifiers case-sensitive.
                caseInsensitive = string.Equals(config?["identifierCase"]?.GetValue<string>(), "insensitive", StringComparison.OrdinalIgnoreCase);
                JsonNode? gpu = config?["gpu"];
                // The device is read with ToString, so a number or a string is accepted and its
                // case is kept, while the other three values are lower-cased and fall back to
                // their defaults.
                gpuOptions = new((gpu?["optimization"]?.GetValue<string>() ?? "advise").ToLowerInvariant(), (gpu?["backend"]?.GetValue<string>() ?? "auto").ToLowerInvariant(), gpu?["device"]?.ToString() ?? "auto", (gpu?["fallback"]?.GetValue<string>() ?? "cpu").ToLowerInvariant(), 0, "strict", "auto");
                LoadWorkspaceSources(root.LocalPath, config);
            }
        }
        // A change value of 2 asks for incremental edits, which ChangeAsync applies by range, and
        // includeText lets SaveAsync take the saved text from the message.
        return new JsonObject
        {
            ["capabilities"] = new JsonObject
            {
                ["textDocumentSync"] = new JsonObject
                {
                    ["openClose"] = true,
                    ["change"] = 2,
                    ["save"] = new JsonObject { ["includeText"] = true }
                },
                ["completionProvider"] = new JsonObject { ["resolveProvider"] = false, ["triggerCharacters"] = new JsonArray(".") },
                ["hoverProvider"] = true,
                ["signatureHelpProvider"] = new JsonObject { ["triggerCharacters"] = new JsonArray("(", ",") },
                ["definitionProvider"] = true,
                ["referencesProvider"] = true,
                ["renameProvider"] = new JsonObject { ["prepareProvider"] = false },
                ["documentSymbolProvider"] = true,
                ["workspaceSymbolProvider"] = true,
                ["documentFormattingProvider"] = true,
                ["documentRangeFormattingProvider"] = true,
                ["codeActionProvider"] = true
            },
            ["serverInfo"] = new JsonObject { ["name"] = "SS Language Server", ["version"] = "1.0.0" }
        };
    }

    private void LoadWorkspaceSources(string root, JsonNode? project)
    {
        // Deduplicates files by full path, ignoring case, across the project's sources and all
        // packages.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        void AddSource(string path)
        {
            // Missing files are skipped silently.
            if (!File.Exists(path) || !paths.Add(path)) return;
            string uri = new Uri(path).AbsoluteUri;
            // Workspace files start at version 0 and replace any entry with the same URI.
            documents[uri] = new DocumentState(uri, File.ReadAllText(path), 0);
            workspaceDocuments.Add(uri);
        }
        foreach (JsonNode? source in project?["sources"]?.AsArray() ?? [])
            AddSource(Path.GetFullPath(source?.GetValue<string>() ?? "", root));
        foreach (JsonNode? dependency in project?["packages"]?.AsArray() ?? [])
        {
            string packageRoot = Path.GetFullPath(dependency?.GetValue<string>() ?? "", root);
            string package = Path.Combine(packageRoot, "ss-package.json");
            if (!File.Exists(package)) continue;
            JsonArray? sources = JsonNode.Parse(File.ReadAllText(package))?["sources"]?.AsArray();
            foreach (JsonNode? source in sources ?? [])
            {
                string full = Path.GetFullPath(source?.GetValue<string>() ?? "", packageRoot);
                // Package sources count only if they resolve below the package root, and the
                // separator in the prefix check matters: with root /w/lib, /w/lib2/a.ss is
                // rejected.
                if (full.StartsWith(packageRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) AddSource(full);
            }
        }
    }
    private static JsonNode? Shutdown() => null;

    private async Task<JsonNode?> OpenAsync(JsonNode parameters)
    {
        JsonNode document = parameters["textDocument"]!;
        string uri = document["uri"]!.GetValue<string>();
        // Replaces any workspace-loaded copy with the editor's text; a missing version becomes 0.
        documents[uri] = new DocumentState(uri, document["text"]!.GetValue<string>(), document["version"]?.GetValue<int>() ?? 0);
        synchronizedDocuments.Add(uri);
        await PublishDiagnosticsAsync(documents[uri]).ConfigureAwait(false);
        return null;
    }

    private async Task<JsonNode?> ChangeAsync(JsonNode parameters)
    {
        string uri = parameters["textDocument"]!["uri"]!.GetValue<string>();
        // Changes for a URI that is not tracked are ignored.
        if (!documents.TryGetValue(uri, out DocumentState? document)) return null;
        string text = document.Text;
        foreach (JsonNode? change in parameters["contentChanges"]!.AsArray())
        {
            // A change without a range replaces the whole text.
            if (change!["range"] is null)
            {
                text = change["text"]!.GetValue<string>();
                continue;
            }
            // Each range is resolved against the text as already changed by the earlier entries,
            // so the entries must be applied in order.
            int start = Offset(text, change["range"]!["start"]!);
            int end = Offset(text, change["range"]!["end"]!);
            text = text[..start] + change["text"]!.GetValue<string>() + text[end..];
        }
        // If the client sends no version, the previous version plus one is used.
        document = new DocumentState(uri, text, parameters["textDocument"]!["version"]?.GetValue<int>() ?? document.Version + 1);
        documents[uri] = document;
        await PublishDiagnosticsAsync(document).ConfigureAwait(false);
        return null;
    }

    private async Task<JsonNode?> SaveAsync(JsonNode parameters)
    {
        string uri = parameters["textDocument"]!["uri"]!.GetValue<string>();
        string? text = parameters["text"]?.GetValue<string>();
        // When the save carries no text, the file is read from disk if the URI maps to an existing
        // path.
        if (text is null && TryGetFilePath(uri, out string path) && File.Exists(path)) text = File.ReadAllText(path);
        if (text is null) return null;
        // A tracked document moves up one from its stored version, and an untracked one starts at
        // 0.
        int version = documents.TryGetValue(uri, out DocumentState? current) ? current.Version + 1 : 0;
        documents[uri] = new DocumentState(uri, text, version);
        await PublishDiagnosticsAsync(documents[uri]).ConfigureAwait(false);
        return null;
    }

    private async Task<JsonNode?> CloseAsync(JsonNode parameters)
    {
        string uri = parameters["textDocument"]!["uri"]!.GetValue<string>();
        synchronizedDocuments.Remove(uri);
        // A workspace-loaded file still on disk is read again, as GetDocument does for every file
        // the editor no longer synchronizes, and stays in later project compilations; any other
        // file is dropped.
        if (workspaceDocuments.Contains(uri) && TryGetFilePath(uri, out string? path) && File.Exists(path))
            GetDocument(parameters);
        else
            documents.Remove(uri);
        // An empty list clears the editor's markers for the closed file.
        await connection.WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "textDocument/publishDiagnostics", ["params"] = new JsonObject { ["uri"] = uri, ["diagnostics"] = new JsonArray() } }).ConfigureAwait(false);
        return null;
    }

    private async Task PublishDiagnosticsAsync(DocumentState document)
    {
        CompilationOptions options = new(caseInsensitive ? IdentifierCasePolicy.Insensitive : IdentifierCasePolicy.Sensitive, gpuOptions);
        // With one known document it is compiled alone; otherwise all documents are compiled
        // together, focused on this URI.
        SemanticResult result = documents.Count == 1
            ? new Compilation(document.Text, options).Analyze()
            : new ProjectCompilation([.. documents.Values.Select(item => new SourceDocument(item.Uri, item.Text))], document.Uri, options).Analyze();
        JsonArray diagnostics = new();
        // Diagnostics from other files are left out here and only appear when those files are
        // updated themselves.
        foreach (Diagnostic diagnostic in result.Diagnostics.Where(item => item.SourceName is null || item.SourceName == document.Uri))
            diagnostics.Add(new JsonObject { ["range"] = Range(diagnostic.Span), ["severity"] = diagnostic.Severity == DiagnosticSeverity.Error ? 1 : 4, ["code"] = diagnostic.Code, ["source"] = "ss", ["message"] = diagnostic.Message });
        await connection.WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "textDocument/publishDiagnostics", ["params"] = new JsonObject { ["uri"] = document.Uri, ["version"] = document.Version, ["diagnostics"] = diagnostics } }).ConfigureAwait(false);
    }
}
