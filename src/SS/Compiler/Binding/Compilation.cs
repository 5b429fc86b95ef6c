/*
 * The compiler's entry points. Compilation analyses one text; ProjectCompilation analyses an entry
 * document and, depth first, every document it imports (by module name: `module X`, else the file
 * name without extension). Each document is lexed with its path as source name, so every span,
 * bound statement and diagnostic names its document. Analysis never throws on user text and always
 * returns a BoundProgram.
 */
namespace SS.Compiler;

public sealed class Compilation(string text, CompilationOptions? options = null)
{
    public SemanticResult Analyze() => ProjectCompilation.Analyze([(null, text ?? "")], null, options);
}

public sealed class ProjectCompilation(IEnumerable<SourceDocument> documents, string entry, CompilationOptions? options = null)
{
    private readonly IReadOnlyList<SourceDocument> documents = documents?.Where(d => d is not null).ToArray() ?? [];

    public SemanticResult Analyze() => Analyze(documents.Select(d => ((string?)d.Path, d.Text?.Text ?? "")).ToArray(), entry, options);

    /// <summary>
    /// Analyses the documents reachable from the entry (the first document when entry is null).
    /// </summary>
    internal static SemanticResult Analyze(IReadOnlyList<(string? Path, string Text)> sources, string? entry, CompilationOptions? options)
    {
        options ??= new CompilationOptions(IdentifierCasePolicy.Sensitive);
        var diagnostics = new List<Diagnostic>();
        var binder = new Binder(options.Policy, diagnostics);
        var parsed = new List<(ModuleInfo Module, IReadOnlyList<Diagnostic> Diagnostics, string? Path)>();
        foreach (var (path, text) in sources)
        {
            var lexed = new Lexer(text, path).Lex();
            var result = new Parser(lexed).Parse();
            var name = result.Root.ModuleDeclaration?.Name.Text is { Length: > 0 } declared ? declared : ModuleName(path);
            parsed.Add((new ModuleInfo(name, result.Root, binder.Comparer), lexed.Diagnostics.Except(result.Diagnostics).Concat(result.Diagnostics).ToArray(), path));
        }
        int start = entry is null ? 0 : parsed.FindIndex(p => p.Path == entry);
        if (start < 0) start = parsed.FindIndex(p => string.Equals(p.Path, entry, StringComparison.OrdinalIgnoreCase));
        if (start < 0 || start >= parsed.Count)
        {
            var position = new SourcePosition(0, 1, 1, entry);
            diagnostics.Add(new Diagnostic("SS3015", DiagnosticSeverity.Error, $"The entry document '{entry}' is not among the project's documents.", new SourceSpan(position, position)));
            return new SemanticResult(diagnostics, new BoundProgram([], options.Gpu ?? GpuExecutionOptions.Default));
        }
        // Depth first from the entry: each imported module comes before its importer; cycles stop.
        var order = new List<int>();
        var visited = new HashSet<int>();
        void Visit(int index)
        {
            if (!visited.Add(index)) return;
            var (module, _, _) = parsed[index];
            foreach (var import in module.Root.Imports)
            {
                var name = import.Name.Text;
                if (name.Length == 0) continue;
                int target = parsed.FindIndex(p => binder.Comparer.Equals(p.Module.Name, name));
                if (target < 0)
                {
                    diagnostics.Add(new Diagnostic("SS3015", DiagnosticSeverity.Error, $"Unknown module '{name}'.", import.Name.Span));
                    continue;
                }
                if (target == index) continue;
                module.Imports.Add((import.BindingName, parsed[target].Module));
                Visit(target);
            }
            order.Add(index);
        }
        Visit(start);
        var lexical = order.SelectMany(i => parsed[i].Diagnostics).ToList();
        diagnostics.InsertRange(0, lexical);
        var statements = binder.Bind(order.Select(i => parsed[i].Module).ToArray());
        return new SemanticResult(diagnostics, new BoundProgram(statements, options.Gpu ?? GpuExecutionOptions.Default));
    }

    /// <summary>
    /// The file name without extension of a path such as `lib/a.ss` or `file:///c:/src/a.ss`.
    /// </summary>
    private static string ModuleName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "main";
        var name = path.Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        int dot = name.LastIndexOf('.');
        if (dot > 0) name = name[..dot];
        try { return Uri.UnescapeDataString(name); }
        catch (UriFormatException) { return name; }
    }
}
