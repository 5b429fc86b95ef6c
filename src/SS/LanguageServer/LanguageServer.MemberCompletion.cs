/*
 * Suggests members after a dot by running the compiler's analysis over the document, finding the
 * receiver's resolved type, and building candidates from standard library collection members,
 * built-in properties, extension members and the public members of user types. A qualifier that is
 * not an identifier is handled by rewriting the source so the receiver becomes a synthetic
 * variable declaration whose type the analyzer infers. A name bound only in a switch arm pattern
 * gets a second analysis with the dot removed. FindCompilerMember gives the first match from
 * FindCompilerMembers, or null when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SS.Compiler;

namespace SS.LanguageServer
{
    sealed partial class LanguageServer
    {
        /// <summary>
        /// Resolved is false when no receiver could be found. It is true with an empty list when
        /// the receiver resolved but nothing applies, as for conditional access on a type that is
        /// neither Optional nor Result.
        /// </summary>
        private (bool Resolved, IReadOnlyList<CompletionCandidate> Candidates) CompilerMembers(DocumentState document, string qualifier, int offset)
        {
            // A trailing "?" marks conditional access such as `x?.`. It is stripped so the lookup
            // uses the bare name, and the receiver type is unwrapped further down.
            bool conditionalAccess = qualifier.EndsWith("?", StringComparison.Ordinal);
            if (conditionalAccess)
                qualifier = qualifier[..^1];
            // When IsIdentifier rejects the qualifier, it is treated as an expression receiver
            // whose type must come from analysis instead of a variable lookup.
            bool expressionReceiver = !IsIdentifier(qualifier);
            var completionSource = document.Text;
            if (expressionReceiver)
            {
                // The start index is clamped into the text, so offset 0 or an offset past the end
                // cannot throw. For "a.b(x)." with offset 7, the search starts at 6 and finds the
                // dot at 6; qualifier "a.b(x)" has length 6, so the receiver starts at 0.
                int receiverDot = document.Text.LastIndexOf('.', Math.Min(document.Text.Length - 1, Math.Max(0, offset - 1)));
                int receiverStart = receiverDot - qualifier.Length;
                // Gives up unless the qualifier text sits directly before that dot.
                if (receiverDot < 0 || receiverStart < 0 || !document.Text.AsSpan(receiverStart, qualifier.Length).SequenceEqual(qualifier.AsSpan()))
                    return (false, Array.Empty<CompletionCandidate>());
                // Replaces the receiver and the dot with a synthetic let declaration of the
                // receiver expression, keeping the text before it and from offset onward, so the
                // analyzer infers the receiver's type as a variable.
                completionSource = document.Text[..receiverStart] + "let __ssCompletionReceiver=" + qualifier + document.Text[offset..];
            }
            // The possibly rewritten source is analyzed, and both declaration lists come from that
            // result, so they reflect the synthetic declaration when one was added.
            var semanticResult = AnalyzeDocument(document, completionSource);
            var declarations = Statements(semanticResult.Program.Statements).OfType<BoundUserTypeDeclaration>().ToArray();
            var functions = Statements(semanticResult.Program.Statements).OfType<BoundFunctionDeclaration>().ToArray();
            // An identifier that names a user type yields static members at once. Type names take
            // precedence over variables with the same name.
            var directTypeSymbol = expressionReceiver ? null
                : declarations.Select(item => item.Type).FirstOrDefault(candidate => candidate.Name == qualifier);
            if (directTypeSymbol is not null)
                return (true, StaticMembers(directTypeSymbol));
            var directExtensions = functions.Where(function => function.ExtensionMemberKind != ExtensionMemberKind.None).Select(item => item.Function).ToArray();
            if (!expressionReceiver)
            {
                var directStandardExtensions = new List<CompletionCandidate>();
                foreach (var function in directExtensions.Where(method =>
                    method.ExtensionMemberKind is ExtensionMemberKind.StaticMethod or ExtensionMemberKind.StaticProperty
                    && Equal(document, method.Name.Split('.')[0], qualifier)
                    && StandardLibrary.IsLibraryMember(method, out _)))
                {
                    // Each standard library static extension declared on the qualifier is labelled
                    // with the qualifier as its receiver name, with no inferred types.
                    directStandardExtensions.Add(ExtensionCompletion(function, qualifier, new Dictionary<string, TypeSymbol>(), true, null));
                }
                // If any such member exists, those are returned alone and the receiver lookup is
                // skipped.
                if (directStandardExtensions.Count != 0)
                    return (true, DistinctMembers(directStandardExtensions));
            }

            // For an expression receiver, the synthetic variable is used. Otherwise the variables
            // visible from this document's statements starting at or before offset are filtered by
            // name, and the latest declaration wins, so an inner shadowing declaration is
            // preferred: with `x` declared at offsets 10 and 40, completion at 60 picks 40.
            VariableSymbol? receiver = expressionReceiver
                ? Statements(semanticResult.Program.Statements).OfType<BoundVariableDeclaration>().Select(item => item.Variable).FirstOrDefault(variable => variable.Name == "__ssCompletionReceiver")
                : VisibleVariables(semanticResult.Program.Statements.Where(statement => statement.Span.Start.SourceName == document.Uri && statement.Span.Start.Offset <= offset), offset)
                    .Where(variable => variable.Name == qualifier)
                    .OrderByDescending(variable => variable.DeclarationSpan.Start.Offset)
                    .FirstOrDefault();
            // Fallback for a name bound by a switch arm pattern, which is not found among the
            // visible variables. The text is re-analyzed with the dot removed so the arm parses,
            // and declaration variables are searched in statements and nested expressions.
            if (receiver is null && !expressionReceiver && offset > 0 && document.Text[offset - 1] == '.' && IsDeclarationPatternCompletion(document.Text, offset - 1, qualifier))
            {
                var patternSource = document.Text.Remove(offset - 1, 1);
                var patternResult = AnalyzeDocument(document, patternSource);
                receiver = Statements(patternResult.Program.Statements)
                    .SelectMany(statement => VisiblePatternVariables(statement, offset - 1).Concat(BoundExpressions([statement]).SelectMany(DescendantExpressions).SelectMany(expression => VisiblePatternVariables(expression, offset - 1))))
                    .Where(variable => variable.Name == qualifier)
                    .OrderByDescending(variable => variable.DeclarationSpan.Start.Offset)
                    .FirstOrDefault();
            }
            if (receiver is null)
                return (false, Array.Empty<CompletionCandidate>());
            // Conditional access completes on the wrapped value: the element type for Optional,
            // and the first element type for Result.
            TypeSymbol receiverTypeSymbol = conditionalAccess ? receiver.ResolvedType.Kind switch
            {
                SemanticType.Optional => receiver.ResolvedType.ElementType,
                SemanticType.Result => receiver.ResolvedType.ElementTypes[0],
                _ => receiver.ResolvedType
            } : receiver.ResolvedType;
            if (conditionalAccess && receiver.ResolvedType.Kind is not SemanticType.Optional and not SemanticType.Result)
                return (true, Array.Empty<CompletionCandidate>());
            // Standard collection members come first, using ApiKind for their kind. The built-in
            // properties below all use kind 10.
            var candidates = StandardLibrary.CollectionMembers(receiverTypeSymbol)
                .Select(api => new CompletionCandidate(
                    api.Name, ApiKind(api), api.Signature,
                    Documentation(api), 0, null, null)).ToList();
            if (receiverTypeSymbol.Kind is SemanticType.Array or SemanticType.List)
                candidates.Add(new CompletionCandidate(
                    "Count", 10, "int Count (read-only property)",
                    "Number of elements in the resolved collection receiver.",
                    0, null, null));
            // Strings get Length but not Count. Arrays and lists get both.
            if (receiverTypeSymbol.Kind is SemanticType.Array or SemanticType.List or SemanticType.String)
                candidates.Add(new CompletionCandidate(
                    "Length", 10, "int Length (read-only property)",
                    "Number of elements, or Unicode scalar values for a string receiver.",
                    0, null, null));
            // Scientific container member completions.
            if (receiverTypeSymbol.IsScientificContainer)
            {
                candidates.Add(new CompletionCandidate(
                    "Rank", 10, "int Rank (read-only property)",
                    "Compile-time rank of the resolved scientific container.",
                    0, null, null));
                candidates.Add(new CompletionCandidate(
                    "Shape", 10, "int[] Shape (read-only property)",
                    "Detached compile-time extent vector of the resolved scientific container.",
                    0, null, null));
            }
            // Matrices additionally expose Rows and Columns, on top of the Rank and Shape every
            // scientific container gets.
            if (receiverTypeSymbol.ScientificContainer == ScientificContainerKind.Matrix)
            {
                candidates.Add(new CompletionCandidate(
                    "Rows", 10, "int Rows (read-only property)",
                    "Resolved row extent of the matrix.", 0, null, null));
                candidates.Add(new CompletionCandidate(
                    "Columns", 10, "int Columns (read-only property)",
                    "Resolved column extent of the matrix.", 0, null, null));
            }
            // Type member completions.
            if (receiverTypeSymbol.Kind == SemanticType.Type)
            {
                candidates.Add(new CompletionCandidate(
                    "Name", 10, "string Name (read-only property)",
                    "Canonical SS type name.", 0, null, null));
                candidates.Add(new CompletionCandidate(
                    "FullName", 10, "string FullName (read-only property)",
                    "Fully qualified canonical SS type identity.", 0, null, null));
            }
            var extensionCandidates = directExtensions.Where(function =>
                    function.ExtensionMemberKind is
                    ExtensionMemberKind.ExtensionMethod
                    or ExtensionMemberKind.ExtensionIndexer
                    or ExtensionMemberKind.ExtensionProperty);
            // An extension is kept only when InferTypeArguments finds type arguments for this
            // receiver. Those inferred types are then used to print its signature.
            foreach (var (extension, inferredTypes) in extensionCandidates.Select(function =>
                (Function: function, TypeArguments:
                    InferTypeArguments(function, receiverTypeSymbol)))
                    .Where(item => item.TypeArguments is not null))
            {
                if (extension.ExtensionMemberKind == ExtensionMemberKind.ExtensionIndexer)
                {
                    // The extension indexer is listed only when the receiver has no indexers of
                    // its own, or is not a user type, so a type's own indexer is not shadowed.
                    if (receiverTypeSymbol.UserType?.AllIndexers.Any() != true)
                    {
                        // The indexer is read/write when a setter exists whose parameters are the
                        // getter's plus one value parameter, with matching leading types. For
                        // example, getter (List<T>, int) pairs with setter (List<T>, int, T),
                        // since 3 equals 2 + 1.
                        var access = directExtensions.Any(candidate =>
                            candidate.ExtensionMemberKind == ExtensionMemberKind.ExtensionIndexerSetter
                            && candidate.Parameters.Count == extension.Parameters.Count + 1
                            && candidate.Parameters.Take(extension.Parameters.Count)
                                .Select(item => item.ResolvedType)
                                .SequenceEqual(extension.Parameters.Select(item => item.ResolvedType)))
                            ? "read/write" : "read-only";
                        // Skip(1) drops the receiver parameter, so only the index parameters
                        // appear between the brackets.
                        candidates.Add(new CompletionCandidate("this[]", 10,
                            $"this[{string.Join(", ", extension.Parameters.Skip(1).Select(item => $"{SubstitutedTypeName(item.ResolvedType, inferredTypes!)} {item.Name}"))}] -> {SubstitutedTypeName(extension.ReturnType, inferredTypes!)} ({access} extension indexer)",
                            $"Compiler-resolved {access} extension indexer on `{receiverTypeSymbol}` with safe propagation.",
                            0, extension.DeclarationSpan, SemanticId(extension)));
                    }
                    continue;
                }
                if (extension.ExtensionMemberKind == ExtensionMemberKind.ExtensionProperty)
                {
                    // The property is read/write only when a setter with the same member name
                    // takes exactly the receiver and a value, and its receiver type equals the
                    // getter's.
                    var access = directExtensions.Any(candidate =>
                        candidate.ExtensionMemberKind == ExtensionMemberKind.ExtensionPropertySetter
                        && candidate.ExtensionMemberName == extension.ExtensionMemberName
                        && candidate.Parameters.Count == 2
                        && extension.Parameters.Count == 1
                        && candidate.Parameters[0].ResolvedType.Equals(extension.Parameters[0].ResolvedType))
                        ? "read/write" : "read-only";
                    candidates.Add(new CompletionCandidate(
                        extension.ExtensionMemberName!, 10,
                        $"{SubstitutedTypeName(extension.ReturnType, inferredTypes!)} {extension.ExtensionMemberName} ({access} extension property)",
                        $"Compiler-resolved {access} extension property `{receiverTypeSymbol}.{extension.ExtensionMemberName}` with safe propagation.",
                        0, extension.DeclarationSpan, SemanticId(extension)));
                    continue;
                }
                // Plain extension methods are labelled with the receiver's type text.
                candidates.Add(ExtensionCompletion(extension, receiverTypeSymbol.ToString()!, inferredTypes!, true, null));
            }
            // Receivers that are not user types end here. Candidates are deduplicated by
            // DistinctMembers and then Distinct.
            if (receiverTypeSymbol.UserType is null)
                return (true, Distinct(DistinctMembers(candidates)));
            var userType = receiverTypeSymbol.UserType;
            if (userType is null)
                return (false, Array.Empty<CompletionCandidate>());
            // Type parameters are paired by position with the receiver's type arguments, so Box<T>
            // used as Box<int> maps T to int. Zip stops at the shorter sequence, which leaves any
            // unmatched parameter unsubstituted.
            Dictionary<string, TypeSymbol> substitutions = userType.TypeParameters.Keys.Zip(
                receiverTypeSymbol.TypeArguments, (name, type) => (name, type))
                .ToDictionary(pair => pair.name, pair => pair.type, StringComparer.Ordinal);
            // Only public instance fields are offered, with "mutable " prefixed when the field is
            // mutable.
            foreach (var field in userType.AllFields.Where(item => !item.IsStatic && item.Access == AccessModifier.Public))
                candidates.Add(ResolvedMemberCandidate(
                    userType.Name, field.Name,
                    $"{(field.IsMutable ? "mutable " : "")}{SubstitutedTypeName(field.Type, substitutions)} {field.Name}",
                    "field", field.DeclarationSpan, SemanticId(field)));
            // A property appears when its getter is public. It is labelled read/write only if its
            // setter is public too.
            foreach (var property in userType.AllProperties.Where(item => item.GetterAccess == AccessModifier.Public))
                candidates.Add(ResolvedMemberCandidate(
                    userType.Name, property.Name,
                    $"{SubstitutedTypeName(property.Type, substitutions)} {property.Name}",
                    property.SetterAccess == AccessModifier.Public ? "read/write property" : "read-only property",
                    property.DeclarationSpan, SemanticId(property)));
            // The semantic id of an event points at its declaring type rather than at the event
            // itself.
            foreach (var userEvent in userType.AllEvents.Where(item => item.Access == AccessModifier.Public))
                candidates.Add(ResolvedMemberCandidate(
                    userType.Name, userEvent.Name,
                    $"event {SubstitutedTypeName(userEvent.Type, substitutions)} {userEvent.Name}", "event",
                    userEvent.DeclarationSpan,
                    SemanticId(userEvent.DeclaringType)));
            // An indexer without a setter is read-only. Its id is taken from the getter.
            foreach (var indexer in userType.AllIndexers.Where(item => item.Access == AccessModifier.Public))
            {
                var access = indexer.Setter is null ? "read-only" : "read/write";
                candidates.Add(new CompletionCandidate("this[]", 10,
                    $"this[{SubstitutedTypeName(indexer.IndexType, substitutions)} index] -> {SubstitutedTypeName(indexer.ValueType, substitutions)} ({access} indexer)",
                    $"Compiler-resolved {access} indexer on `{userType.Name}`.",
                    0, indexer.DeclarationSpan, SemanticId(indexer.Getter)));
            }
            // Constructors and static methods are excluded, and methods are printed as
            // non-extension members.
            foreach (var method in userType.AllMethods.Where(item => !item.IsConstructor && !item.IsStatic && item.Access == AccessModifier.Public))
                candidates.Add(ExtensionCompletion(method, userType.Name, substitutions, false, null));
            // An interface receiver contributes its own members. Every user type also adds the
            // members of the interfaces it lists.
            var interfaceMembers = userType.Kind == UserTypeKind.Interface
                ? userType.Members
                : Array.Empty<InterfaceMemberSymbol>();
            foreach (var member in interfaceMembers.Concat(userType.Interfaces.SelectMany(InterfaceMembers))
                .Where(item => item.Access == AccessModifier.Public))
            {
                // Interface members use kind 2, and their parameters are printed as type names
                // only.
                candidates.Add(new CompletionCandidate(member.Name, 2,
                    $"{member.Name}({string.Join(", ", member.ParameterTypes.Select(TypeName))}) -> {SubstitutedTypeName(member.ReturnType, substitutions)}",
                    $"Compiler-resolved interface member `{member.Name}`.",
                    0, member.DeclarationSpan, SemanticId(member)));
            }
            return (true, Distinct(DistinctMembers(candidates)));
        }

        /// <summary>
        /// Text heuristic that tells whether the dot follows a name bound in the current switch arm
        /// pattern, such as `v switch { Circle c =&gt; c.` with qualifier "c".
        /// </summary>
        private static bool IsDeclarationPatternCompletion(string source, int dotOffset, string qualifier)
        {
            int switchOffset = source.LastIndexOf("switch", dotOffset, StringComparison.Ordinal);
            if (switchOffset < 0)
                return false;
            // With no arrow, arrowOffset is -1, which is below any found switchOffset, so the
            // check that follows also rejects that case.
            int arrowOffset = source.LastIndexOf("=>", dotOffset, StringComparison.Ordinal);
            if (arrowOffset < switchOffset)
                return false;
            int braceOffset = source.LastIndexOf('{', arrowOffset);
            int commaOffset = source.LastIndexOf(',', arrowOffset);
            // The arm starts just after the last '{' or ',' before the arrow.
            int armStart = Math.Max(braceOffset, commaOffset) + 1;
            // The arm must lie strictly between the switch keyword and the arrow.
            if (armStart <= switchOffset || armStart >= arrowOffset)
                return false;
            // A null separator splits on whitespace. The arm " Circle c " becomes ["Circle", "c"],
            // and a match needs a type token followed by the qualifier as the last token.
            var parts = source[armStart..arrowOffset].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return parts.Length >= 2 && string.Equals(parts[^1], qualifier, StringComparison.Ordinal);
        }

        private CompletionCandidate? FindCompilerMember(DocumentState document, string qualifiedName, int offset)
        {
            return FindCompilerMembers(document, qualifiedName, offset).FirstOrDefault();
        }
    }
}
