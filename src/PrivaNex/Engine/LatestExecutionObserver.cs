/*
 * Before each statement runs, builds a display tree of the variables in the innermost call frame
 * and replaces the previous Inspection with it. The constructor maps declared variable names to
 * their resolved types. BeforeStatement then walks each variable through Convert, which uses
 * ChildType to pass element types down and Format to show reals in their preferred unit. The
 * retainedValues counter is shared across one whole walk, so the 1,000-value cap covers a snapshot
 * in total, not each variable.
 */
using System.Globalization;
using SS.Execution;
using SS.Compiler;

namespace PrivaNex.Engine;

internal sealed class LatestExecutionObserver : IExecutionObserver
{
    private const int MaximumDepth = 16;
    private const int MaximumValues = 1_000;
    private int retainedValues;
    private readonly IReadOnlyDictionary<string, TypeSymbol> projectTypes;

    /// <summary>
    /// Only top-level declarations are read and names starting with '&lt;' are skipped. If a name
    /// is declared twice, the last declaration's type wins.
    /// </summary>
    public LatestExecutionObserver(BoundProgram program) => projectTypes = program.Statements
        .OfType<BoundVariableDeclaration>()
        .Where(static declaration => !declaration.Variable.Name.StartsWith('<'))
        .GroupBy(static declaration => declaration.Variable.Name, StringComparer.Ordinal)
        .ToDictionary(static group => group.Key, group => group.Last().Variable.ResolvedType, StringComparer.Ordinal);

    public ExecutionInspectionDto? Inspection { get; private set; }

    public void BeforeStatement(ExecutionSnapshot snapshot)
    {
        // The budget resets here because it limits a single snapshot.
        retainedValues = 0;
        var frame = snapshot.Frames.LastOrDefault();
        var variables = new Dictionary<string, ExecutionVariableDto>(StringComparer.Ordinal);
        if (frame is not null)
            foreach (var (name, value) in frame.Variables.OrderBy(static item => item.Key, StringComparer.Ordinal))
            {
                if (retainedValues >= MaximumValues) break;
                // A name with no recorded type gets null, so Convert falls back to the runtime
                // type text.
                variables[name] = Convert(value, projectTypes.GetValueOrDefault(name), 0);
            }
        Inspection = new ExecutionInspectionDto(snapshot.SourceName, ToDto(snapshot.Span), snapshot.FunctionName, variables);
    }

    private ExecutionVariableDto Convert(ExecutionValueSnapshot value, TypeSymbol? expectedType, int depth)
    {
        // Every node counts, leaves included, so a value that reaches the cap is still kept but
        // gets no children.
        retainedValues++;
        var type = expectedType?.ToString() ?? value.Type;
        var display = Format(value, expectedType);
        if (depth >= MaximumDepth || value.Children is null || retainedValues >= MaximumValues)
            return new ExecutionVariableDto(type, display, null);

        var children = new Dictionary<string, ExecutionVariableDto>(StringComparer.Ordinal);
        foreach (var (name, child) in value.Children.OrderBy(static item => item.Key, StringComparer.Ordinal))
        {
            if (retainedValues >= MaximumValues) break;
            children[name] = Convert(child, ChildType(expectedType, name), depth + 1);
        }

        // The collection summary is rebuilt from the children's already formatted text, so nested
        // reals show their units. If the budget cut the children short, only the retained ones are
        // listed.
        display = expectedType?.Kind switch
        {
            SemanticType.Set or SemanticType.List => "[" + string.Join(", ", children.Values.Select(static child => child.DisplayValue)) + "]",
            SemanticType.Tuple => "(" + string.Join(", ", children.Values.Select(static child => child.DisplayValue)) + ")",
            _ => display,
        };
        return new ExecutionVariableDto(type, display, children);
    }

    private static TypeSymbol? ChildType(TypeSymbol? parent, string childName)
    {
        if (parent?.Kind is SemanticType.Set or SemanticType.List)
            return parent.ElementType;
        // For a tuple of three types, "Item2" maps to ElementTypes[1]. "Item0", "Item4" or
        // "Item+1" give null, because NumberStyles.None rejects signs.
        if (parent?.Kind != SemanticType.Tuple || !childName.StartsWith("Item", StringComparison.Ordinal) ||
            !int.TryParse(childName.AsSpan(4), NumberStyles.None, CultureInfo.InvariantCulture, out var index) ||
            index < 1 || index > parent.ElementTypes.Count)
            return null;
        return parent.ElementTypes[index - 1];
    }

    private static string Format(ExecutionValueSnapshot value, TypeSymbol? expectedType)
    {
        // The parsed number is treated as the coherent magnitude. Non-real values and unparseable
        // text pass through unchanged.
        if (expectedType?.Kind != SemanticType.Real || !double.TryParse(value.DisplayValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var coherent))
            return value.DisplayValue;
        var unit = expectedType.PreferredUnit;
        var magnitude = unit?.FromCoherent(coherent) ?? coherent;
        // With no preferred unit, the dimension's text stands in as the symbol.
        var symbol = unit?.Symbol ?? expectedType.Dimension.ToString();
        return magnitude.ToString("R", CultureInfo.InvariantCulture) + " " + symbol;
    }

    private static SourceSpanDto ToDto(SourceSpan span) => new(new SourcePointDto(span.Start.Offset, span.Start.Line, span.Start.Column), new SourcePointDto(span.End.Offset, span.End.Line, span.End.Column));
}
