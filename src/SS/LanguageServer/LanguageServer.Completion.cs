/*
 * Builds completion suggestions for a cursor position. It resolves the document and offset, then
 * splits the text before the cursor into an optional qualifier and a typed prefix. It gathers
 * candidates, each tagged with a numeric priority, either from the qualifier's members or from
 * every unqualified source. Finally it filters, deduplicates, ranks and caps them, and emits them
 * as JSON items; lower priority numbers sort earlier.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    private JsonArray Completion(JsonNode parameters)
    {
        var document = GetDocument(parameters);
        // An unknown document yields an empty result rather than an error.
        if (document is null) return [];
        var offset = Offset(document.Text, parameters["position"]);
        var (qualifier, prefix) = CompletionContext(document.Text, offset);
        var items = new List<CompletionCandidate>();
        if (qualifier is not null)
        {
            // When the compiler recognises the qualifier, its members replace the standard-library
            // and import lookups entirely.
            var (isCompilerQualifier, compilerItems) = CompilerMembers(document, qualifier, offset);
            if (isCompilerQualifier)
                items.AddRange(compilerItems);
            else
            {
                foreach (var member in StandardLibrary.Members(qualifier))
                    items.Add(new(member.Name, ApiKind(member), member.Signature, Documentation(member), 0));
                // The full text is re-parsed to find an import whose binding name matches the
                // qualifier, so its module's exported symbols can be offered.
                var root = new Parser(new Lexer(document.Text).Lex()).Parse().Root;
                var import = root.Imports.FirstOrDefault(item => Equal(document, item.BindingName, qualifier));
                if (import is not null)
                    foreach (var module in ImportedDocuments(document).Where(item => Equal(document, ModuleName(item), import.Name.Text)))
                        items.AddRange(Symbols(module).Where(item => item.IsExported)
                            .Select(item => Candidate(item, 1)));
            }
        }
        else
        {
            // Locals and parameters get priority 0 and other visible symbols get 1, so locals lead
            // among equally ranked matches.
            items.AddRange(Symbols(document).Where(item => item.IsVisibleAt(offset)).Select(item => Candidate(item, item.IsParameterOrLocal ? 0 : 1)));
            foreach (var module in ImportedDocuments(document))
                items.AddRange(Symbols(module).Where(item => item.IsExported).Select(item => Candidate(item, 2)));
            items.AddRange(StandardLibrary.MathFunctions.Select(api => new CompletionCandidate(api.Name, ApiKind(api), api.Signature, Documentation(api), 3)));
            items.AddRange(StandardLibrary.PreludeFunctions.Select(api => new CompletionCandidate(api.Name, ApiKind(api), api.Signature, Documentation(api), 3)));
            // Only the Math namespace's constants are offered unqualified.
            items.AddRange(StandardConstants.All.Where(item => item.Namespace == "Math").Select(item =>
            {
                var api = StandardLibrary.ConstantApi(item);
                return new CompletionCandidate(item.Name, ApiKind(api), api.Signature, Documentation(api), 3);
            }));
            items.AddRange(StandardLibrary.Namespaces.Select(name => new CompletionCandidate(name, 9, "standard namespace", $"SS standard namespace `{name}`", 4)));
            // Keywords are checked at the start of the typed prefix, not at the cursor.
            if (KeywordContext(document.Text, offset - prefix.Length))
                items.AddRange(Keywords.Select(name => new CompletionCandidate(name, 14, "keyword", $"SS keyword `{name}`", 8)));
        }

        var completions = new JsonArray();
        // Duplicates are keyed by label and detail joined with a NUL separator, keeping the first
        // one added. Results are ordered by match rank, then priority, then ordinal label, and
        // capped at 150 with an empty prefix or 60 otherwise.
        foreach (var item in items
            .Where(item => PrefixMatches(item.Label, prefix))
            .GroupBy(item => $"{item.Label}\0{item.Detail}", StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(item => MatchRank(item.Label, prefix))
            .ThenBy(item => item.Priority)
            .ThenBy(item => item.Label, StringComparer.Ordinal)
            .Take(prefix.Length == 0 ? 150 : 60))
        {
            // The sortText value repeats that order with zero-padding, so rank 1, priority 3 and
            // label "sin" give "0103_sin".
            completions.Add(new JsonObject
            {
                ["label"] = item.Label,
                ["kind"] = item.Kind,
                ["detail"] = item.Detail,
                ["documentation"] = new JsonObject { ["kind"] = "markdown", ["value"] = item.Documentation },
                ["sortText"] = $"{MatchRank(item.Label, prefix):D2}{item.Priority:D2}_{item.Label}"
            });
        }
        return completions;
    }
}
