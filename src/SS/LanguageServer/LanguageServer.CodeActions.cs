/*
 * Builds the list of code actions for a code-action request in the Language Server Protocol (LSP)
 * shape. First it turns each diagnostic in the request context into at most one quick fix by
 * matching the diagnostic's code and message text. Then, only if the whole document analyzes
 * without errors, it offers refactorings for each type declaration that contains the start of the
 * requested range. Every action carries a workspace edit keyed by the document URI, and its ranges
 * and offsets all refer to the unchanged document text.
 */
using System.Text.Json.Nodes;
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    /// <summary>
    /// Returns an empty array when the document is unknown or nothing applies; each action is added
    /// independently, so one request can yield several fixes and refactorings.
    /// </summary>
    private JsonArray CodeActions(JsonNode? parameters)
    {
        var actions = new JsonArray();
        var document = GetDocument(parameters);
        if (document is null)
            return actions;

        // A missing context or diagnostics list becomes an empty collection, so the quick-fix loop
        // is skipped and only refactorings are considered.
        var diagnosticsForContext = parameters?["context"]?["diagnostics"]?.AsArray() ?? [];

        foreach (var diagnosticNode in diagnosticsForContext)
        {
            // JSON null entries in the array come through as null nodes and are skipped.
            if (diagnosticNode is not JsonNode diagnostic)
                continue;

            string? code = diagnostic["code"]?.GetValue<string>();
            string message = diagnostic["message"]?.GetValue<string>() ?? string.Empty;
            // Cloned because a JsonNode can belong to only one parent, and this range is attached
            // to a new edit object.
            JsonNode range = diagnostic["range"]!.DeepClone();
            // Replaces exactly the diagnostic's range, which is expected to cover the arrow, with
            // the expression-body arrow.
            if (code == "SS2006" && message.StartsWith("'->' introduces", StringComparison.Ordinal))
            {
                actions.Add(new JsonObject
                {
                    ["title"] = "Use '=>' for an expression body",
                    ["kind"] = "quickfix",
                    ["diagnostics"] = new JsonArray(diagnostic.DeepClone()),
                    ["isPreferred"] = true,
                    ["edit"] = new JsonObject
                    {
                        ["changes"] = new JsonObject
                        {
                            [document.Uri] = new JsonArray(new JsonObject
                            {
                                ["range"] = range,
                                ["newText"] = "=>"
                            })
                        }
                    }
                });
            }
            else if (code is "SS3002" or "SS3009")
            {
                // The suggestion is read from the message text: the name sits between the marker
                // and the next single quote.
                const string marker = "Did you mean '";
                int start = message.IndexOf(marker, StringComparison.Ordinal);
                int end = start < 0 ? -1 : message.IndexOf('\'', start + marker.Length);
                if (start >= 0 && end > start)
                {
                    // Only the last dotted segment is kept: for "... Did you mean 'Math.Max'?" the
                    // text between the quotes is "Math.Max" and the replacement becomes "Max".
                    string replacement = message[(start + marker.Length)..end];
                    if (replacement.Contains('.')) replacement = replacement[(replacement.LastIndexOf('.') + 1)..];
                    actions.Add(new JsonObject
                    {
                        ["title"] = $"Change to '{replacement}'",
                        ["kind"] = "quickfix",
                        ["diagnostics"] = new JsonArray(diagnostic.DeepClone()),
                        ["isPreferred"] = true,
                        ["edit"] = new JsonObject
                        {
                            ["changes"] = new JsonObject
                            {
                                [document.Uri] = new JsonArray(new JsonObject
                                {
                                    ["range"] = range,
                                    ["newText"] = replacement
                                })
                            }
                        }
                    });
                }
            }
            else if (code == "SS3062" && message.Contains("hides an inherited member", StringComparison.Ordinal))
            {
                // Uses a zero-length range at the diagnostic start, so "override " is inserted
                // before the member rather than replacing it.
                actions.Add(new JsonObject
                {
                    ["title"] = "Mark member as override",
                    ["kind"] = "quickfix",
                    ["diagnostics"] = new JsonArray(diagnostic.DeepClone()),
                    ["isPreferred"] = true,
                    ["edit"] = new JsonObject
                    {
                        ["changes"] = new JsonObject
                        {
                            [document.Uri] = new JsonArray(new JsonObject
                            {
                                ["range"] = new JsonObject { ["start"] = range["start"]!.DeepClone(), ["end"] = range["start"]!.DeepClone() },
                                ["newText"] = "override "
                            })
                        }
                    }
                });
            }
            else if (code == "SS3049" && message.Contains("does not implement interface member '", StringComparison.Ordinal))
            {
                // Pulls the quoted member identity out of the message and splits it at the first
                // dot only; "IShape.Area" gives ["IShape", "Area"]. If no closing quote follows,
                // the identity is empty.
                int start = message.IndexOf("does not implement interface member '", StringComparison.Ordinal) + "does not implement interface member '".Length;
                int end = message.IndexOf('\'', start);
                var identity = end <= start ? Array.Empty<string>() : message[start..end].Split('.', 2);
                // Reparses the current text so that spans match the document being edited.
                var root = new Parser(new Lexer(document.Text).Lex()).Parse().Root;
                int diagnosticOffset = Offset(document.Text, range["start"]);
                // Picks the first declared type that lists the named interface (compared
                // case-insensitively) where the interface entry's span covers the diagnostic
                // start, so the fix targets the type the diagnostic points at. Compilations from
                // all open documents are passed so interfaces declared elsewhere resolve.
                var type = root.Statements.OfType<TypeDeclarationSyntax>().FirstOrDefault(item => item.GetAllInterfaces(documents.Values.Select(static item => item.Compilation), null).Any(entry => entry.TypeInfo.QualifiedName.Equals(identity[0], StringComparison.OrdinalIgnoreCase) && entry.Syntax.Span.Contains(diagnosticOffset)));
                // The cast to a nullable tuple lets FirstOrDefault give null when no open document
                // declares the method; a one-part identity also gives null, and either null skips
                // the fix.
                var found = identity.Length == 2 ? documents.Values.SelectMany(item => item.Compilation.GetMethodsExact(identity[0] + '.' + identity[1])).Cast<(DocumentState Document, InterfaceMemberSyntax Member)?>().FirstOrDefault() : null;
                if (type is not null && found is not null)
                {
                    // Searches backward from just before the type's end for the closing brace, so
                    // the stub is inserted inside the type body.
                    int insert = document.Text.LastIndexOf('}', Math.Max(type.Span.Start.Offset, type.Span.End.Offset - 1));
                    // A brace found before the type start would lie outside the type, so no edit
                    // is made then.
                    if (insert >= type.Span.Start.Offset)
                    {
                        // Return type and parameters are copied as source text from the document
                        // that declares the interface, not from the current one.
                        string returnType = found.Value.Document.Text[found.Value.Member.ReturnType.Span.Start.Offset..found.Value.Member.ReturnType.Span.End.Offset];
                        // Each parameter's ": " becomes a space, so a parameter written "x: int"
                        // is emitted as "x int".
                        string parameterList = string.Join(", ", found.Value.Member.Parameters.Select(parameter => found.Value.Document.Text[parameter.Span.Start.Offset..parameter.Span.End.Offset].Replace(": ", " ", StringComparison.Ordinal)));
                        string source = $"{Environment.NewLine}public {returnType} {found.Value.Member.Name.Text}({parameterList}) {{ throw \"NotImplemented\",\"Implement {found.Value.Member.Name.Text}\" }}{Environment.NewLine}";
                        // Position gives a Line and Column that are each reduced by one before the
                        // LSP point is built; start and end are equal, making a pure insertion.
                        var position = Position(document.Text, insert);
                        var action = new JsonObject
                        {
                            ["title"] = $"Implement interface member {identity[0]}.{identity[1]}",
                            ["kind"] = "quickfix",
                            ["diagnostics"] = new JsonArray(diagnostic.DeepClone()),
                            ["edit"] = new JsonObject
                            {
                                ["changes"] = new JsonObject
                                {
                                    [document.Uri] = new JsonArray(new JsonObject
                                    {
                                        ["range"] = new JsonObject
                                        {
                                            ["start"] = Point(position.Line - 1, position.Column - 1),
                                            ["end"] = Point(position.Line - 1, position.Column - 1)
                                        },
                                        ["newText"] = source
                                    })
                                }
                            }
                        };
                        actions.Add(action);
                    }
                }
            }
        }

        // Refactorings are anchored at the start of the requested range, converted to a text
        // offset.
        int selection = Offset(document.Text, parameters!["range"]!["start"]);
        var ast = new Parser(new Lexer(document.Text).Lex()).Parse().Root;
        var options = new CompilationOptions(caseInsensitive ? IdentifierCasePolicy.CaseInsensitive : IdentifierCasePolicy.CaseSensitive, gpuOptions);
        // Refactorings are offered only when a fresh analysis with the current case policy and
        // gpuOptions reports no error-severity diagnostics.
        if (new Compilation(document.Text, options).Analyze().Diagnostics.All(item => item.Severity != DiagnosticSeverity.Error))
        {
            // Every type whose span contains the selection is processed, and each can contribute
            // its own actions.
            foreach (var type in ast.Statements.OfType<TypeDeclarationSyntax>().Where(item => item.Span.Contains(selection)))
            {
                // Closing brace of the type, used as the insertion point for new members; -1 when
                // none is found, which the later guards check.
                int insert = document.Text.LastIndexOf('}', Math.Max(type.Span.Start.Offset, type.Span.End.Offset - 1));
                var field = type.Fields.FirstOrDefault(item => item.Kind == SyntaxKind.FieldDeclaration && item.Span.Contains(selection));
                if (field is not null)
                {
                    string fieldType = document.Text[field.Type.Span.Start.Offset..field.Type.Span.End.Offset];
                    // Replaces the whole field with an auto-property and keeps any initializer:
                    // type "int", name "count" and initializer "0" give "public int count { get;
                    // set; } = 0".
                    actions.Add(CreatePropertyAction("Encapsulate field as an auto-property", document.Uri, field.Span, $"public {fieldType} {field.Name.Text} {{ get; set; }}" + (field.Initializer is null ? string.Empty : " = " + document.Text[field.Initializer.Span.Start.Offset..field.Initializer.Span.End.Offset])));
                }

                var dependencyField = type.Fields.FirstOrDefault(item => item.Kind == SyntaxKind.FieldDeclaration && item.Span.Contains(selection));
                // Offered only when the type has no method named like the type and the text
                // nowhere contains "new TypeName(", so the refactoring is withheld once any such
                // construction appears.
                if (dependencyField is not null && insert >= 0 && !type.Methods.Any(item => item.Name.Text.Equals(type.Name.Text, StringComparison.OrdinalIgnoreCase)) && !document.Text.Contains("new " + type.Name.Text + "(", StringComparison.Ordinal))
                {
                    string typeText = SpanText(dependencyField.Type.Span);
                    var edits = new JsonArray();
                    // Two edits: the field is rewritten as private readonly, and a one-parameter
                    // constructor assigning it is inserted before the closing brace; field "log"
                    // of type "Logger" in "Service" yields "public Service(Logger log) {
                    // this.log=log }".
                    edits.Add(CreateEdit(dependencyField.Span.Start.Offset, dependencyField.Span.End.Offset, "private readonly " + typeText + " " + dependencyField.Name.Text));
                    edits.Add(CreateEdit(insert, insert, $"{Environment.NewLine}public {type.Name.Text}({typeText} {dependencyField.Name.Text}) {{ this.{dependencyField.Name.Text}={dependencyField.Name.Text} }}{Environment.NewLine}"));
                    actions.Add(new JsonObject
                    {
                        ["title"] = "Introduce constructor dependency for " + dependencyField.Name.Text,
                        ["kind"] = "refactor.rewrite",
                        ["edit"] = new JsonObject
                        {
                            ["changes"] = new JsonObject
                            {
                                [document.Uri] = edits
                            }
                        }
                    });
                }

                // Only a method (not a constructor, which has no return type) with a body that
                // contains the selection can have its body moved out.
                var method = type.Methods.FirstOrDefault(item => item.Span.Contains(selection) && item.Function.Body is not null && !item.IsConstructor);
                if (method is not null && insert >= 0)
                {
                    string implementation = method.SourceName.Text + "Core";
                    string returnType = SpanText(method.Function.ReturnType.Span);
                    // The first parameter is left out of both the new signature and the forwarding
                    // call's arguments.
                    string parameterList = string.Join(", ", method.Function.Parameters.Skip(1).Select(ParameterText));
                    string values = string.Join(", ", method.Function.Parameters.Skip(1).Select(parameter => parameter.Identifier.Text));
                    // For "unit" or "void" results the forwarding body is a plain call; otherwise
                    // the call's value is returned.
                    string source = returnType is "unit" or "void" ? $"{{ {implementation}({values}) }}" : $"{{ return {implementation}({values}) }}";
                    string body = SpanText(method.Function.Body.Span);
                    var edits = new JsonArray();
                    // The original body becomes a call to the new method, and the copied body goes
                    // into a private method named with a "Core" suffix ("Run" becomes "RunCore")
                    // inserted before the type's closing brace.
                    edits.Add(CreateEdit(method.Function.Body.Span.Start.Offset, method.Function.Body.Span.End.Offset, source));
                    edits.Add(CreateEdit(insert, insert, $"{Environment.NewLine}private {returnType} {implementation}({parameterList}) {body}{Environment.NewLine}"));
                    actions.Add(new JsonObject
                    {
                        ["title"] = "Extract method body to " + implementation,
                        ["kind"] = "refactor.extract",
                        ["edit"] = new JsonObject
                        {
                            ["changes"] = new JsonObject
                            {
                                [document.Uri] = edits
                            }
                        }
                    });
                }

                // Interface extraction is offered only for types without type parameters.
                if (type.TypeParameters.Count == 0)
                {
                    // Methods named like the type and those marked private or static are left out
                    // of the interface.
                    var methods = type.Methods.Where(item => !item.Name.Text.Equals(type.Name.Text, StringComparison.OrdinalIgnoreCase) && !item.Modifiers.Any(item => item.Kind.IsAny(SyntaxKind.PrivateKeyword, SyntaxKind.StaticKeyword))).ToArray();
                    if (methods.Length != 0)
                    {
                        // The interface name is "I" plus the type name, so "Shape" gives "IShape".
                        string interfaceName = "I" + type.Name.Text;
                        string members = string.Join(Environment.NewLine, methods.Select(ExtractInterfaceMember));
                        // Finds the type body's opening brace, searching only from after the type
                        // name to the end of the type.
                        int brace = document.Text.IndexOf('{', type.Name.Span.End.Offset, type.Span.End.Offset - type.Name.Span.End.Offset);
                        if (brace >= 0)
                        {
                            // A colon between the name and the brace means a base list already
                            // exists, so the interface is appended after a comma; otherwise a new
                            // ": IShape " list is started.
                            string separator = document.Text[type.Name.Span.End.Offset..brace].Contains(':', StringComparison.Ordinal) ? ", " + interfaceName + " " : ": " + interfaceName + " ";
                            var edits = new JsonArray();
                            // The interface declaration goes right before the type declaration,
                            // and the base-list text right before the type's opening brace; these
                            // two insertion points are different.
                            edits.Add(CreateEdit(type.Span.Start.Offset, type.Span.Start.Offset, $"interface {interfaceName} {{{Environment.NewLine}{members}{Environment.NewLine}}}{Environment.NewLine}{Environment.NewLine}"));
                            edits.Add(CreateEdit(brace, brace, separator));
                            actions.Add(new JsonObject
                            {
                                ["title"] = "Extract interface " + interfaceName,
                                ["kind"] = "refactor.extract",
                                ["edit"] = new JsonObject
                                {
                                    ["changes"] = new JsonObject
                                    {
                                        [document.Uri] = edits
                                    }
                                }
                            });
                        }
                    }
                }
            }
        }

        return actions;

        // The document text under a span, and an edit of the unchanged text from start to end.
        string SpanText(SourceSpan span) => document!.Text[span.Start.Offset..span.End.Offset];
        JsonObject CreateEdit(int start, int end, string newText)
        {
            SourcePosition from = Position(document!.Text, start), to = Position(document.Text, end);
            return new JsonObject { ["range"] = new JsonObject { ["start"] = Point(from.Line - 1, from.Column - 1), ["end"] = Point(to.Line - 1, to.Column - 1) }, ["newText"] = newText };
        }
    }
}
