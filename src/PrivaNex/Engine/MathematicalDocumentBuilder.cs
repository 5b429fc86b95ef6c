/*
 * Turns the statements of a checked program, in order, into one flat list of display nodes and
 * wraps that list with a fixed format version and the given revision. Add walks each statement and
 * flattens nested bodies into the same list. Create turns each expression into a leaf or a
 * composite node, and every node is built by BuildNode, which takes its id from a counter. After
 * all statements are done, error diagnostics whose spans no node covers become "invalid" quantity
 * nodes, so Build must finish the statements before it checks the errors.
 */
using System.Globalization;
using SS.Compiler;

namespace PrivaNex.Engine;

/// <summary>
/// One instance is tied to one source text, and the id counter is never reset. Calling Build twice
/// on the same instance therefore continues the numbering rather than starting again.
/// </summary>
internal sealed class MathematicalDocumentBuilder
{
    /// <summary>
    /// Span offsets index into this text to get each node's display string.
    /// </summary>
    private readonly string source;
    private readonly string revision;
    /// <summary>
    /// Rises by one for every node BuildNode creates, including nodes that are later dropped, so ids
    /// can skip numbers. Children are created before their parent, so they get lower numbers.
    /// </summary>
    private int nextId;

    public MathematicalDocumentBuilder(string source, string revision)
    {
        this.source = source;
        this.revision = revision;
    }

    public MathDocumentDto Build(BoundProgram program, IReadOnlyList<Diagnostic>? diagnostics = null)
    {
        var expressions = new List<MathNodeDto>();
        foreach (var statement in program.Statements)
            Add(statement, expressions);

        if (diagnostics is not null)
        {
            // Only errors count. Grouping by start and end offset keeps the first diagnostic per
            // span, so several errors at the same place give one invalid node.
            foreach (var diagnostic in diagnostics
                .Where(item => item.Severity == DiagnosticSeverity.Error)
                .GroupBy(item => (item.Span.Start.Offset, item.Span.End.Offset))
                .Select(group => group.First()))
            {
                // Empty or reversed spans are skipped. Because the list grows as invalid nodes are
                // added, an error lying inside an earlier invalid node's span is skipped too.
                if (diagnostic.Span.End.Offset <= diagnostic.Span.Start.Offset || Covered(expressions, diagnostic.Span))
                    continue;

                // The empty fallback means a span outside the source gives an empty display, which
                // the next check then drops.
                var display = Slice(diagnostic.Span, string.Empty);
                if (display.Length > 0)
                    expressions.Add(BuildNode("quantity", display, "invalid", diagnostic.Span));
            }
        }

        return new MathDocumentDto("1.0.0", revision, expressions);
    }

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, a node covers the span if its own span contains it
    /// or any descendant's does. Descendants must be checked because statement children carry
    /// declaration spans that can lie outside the parent. Example: a node at 10..20 covers an error
    /// at 12..15 but not one at 18..25.
    /// </summary>
    private static bool Covered(IEnumerable<MathNodeDto> nodes, SourceSpan span)
    {
        return nodes.Any(node =>
            node.Span.Start.Offset <= span.Start.Offset &&
            node.Span.End.Offset >= span.End.Offset || Covered(node.Children, span));
    }

    /// <summary>
    /// Containers recurse into the same list, so control flow adds no nesting of its own. The
    /// switch has no default, so statement kinds not listed here, like user types and loop control,
    /// add nothing. A declaration or assignment is dropped entirely when its value gives no node.
    /// </summary>
    private void Add(BoundStatement statement, List<MathNodeDto> expressions)
    {
        switch (statement)
        {
            case BoundUnitDeclaration unit:
                // Shows the unit symbol instead when the span falls outside the source.
                expressions.Add(BuildNode("quantity", Slice(unit.Span, unit.Unit.Symbol), $"unit {unit.Unit.Dimension}", unit.Span));
                break;
            case BoundUserTypeDeclaration:
            case BoundLoopControl:
                break;
            case BoundVariableDeclaration declaration:
                // The statement node takes the initializer's type, while the identifier child
                // takes the variable's type and its declaration span.
                if (Create(declaration.Initializer) is { } value)
                    expressions.Add(Statement(declaration.Variable.Name, declaration.Initializer.ResolvedType.ToString(), declaration.Span,
                        [BuildNode("identifier", declaration.Variable.Name, declaration.Variable.ResolvedType.ToString(), declaration.Variable.DeclarationSpan), value]));
                break;
            case BoundAssignment assignment:
                if (Create(assignment.Expression) is { } expression)
                    expressions.Add(Statement(assignment.Variable.Name, assignment.Expression.ResolvedType.ToString(), assignment.Span,
                        [BuildNode("identifier", assignment.Variable.Name, assignment.Variable.ResolvedType.ToString(), assignment.Variable.DeclarationSpan), expression]));
                break;
            case BoundDestructuringDeclaration deconstruction:
                foreach (var declaration in deconstruction.Declarations)
                    Add(declaration, expressions);
                break;
            case BoundResourceScope resource:
                Add(resource.Declaration, expressions);
                Add(resource.Body, expressions);
                break;
            case BoundTry tryStatement:
                Add(tryStatement.Body, expressions);
                if (tryStatement.CatchBody is not null) Add(tryStatement.CatchBody, expressions);
                if (tryStatement.FinallyBody is not null) Add(tryStatement.FinallyBody, expressions);
                break;
            case BoundThrow exception:
                // Code or message may be null; AddExpressions skips nulls.
                AddExpressions([exception.Code, exception.Message], expressions);
                break;
            case BoundExpressionStatement statementExpression:
                // A top-level print adds each argument as its own node with no print node around
                // them. A print nested inside another expression still reaches the print case in
                // Create.
                if (statementExpression.Expression is BoundPrintCall print)
                {
                    foreach (var argument in print.Arguments)
                        if (Create(argument) is { } node) expressions.Add(node);
                }
                else if (Create(statementExpression.Expression) is { } expressionNode)
                    expressions.Add(expressionNode);
                break;
            case BoundBlock block:
                foreach (var child in block.Statements)
                    Add(child, expressions);
                break;
            case BoundGpuBlock block:
                Add(block.Body, expressions);
                break;
            case BoundIndexAssignment assignment:
            {
                var target = Create(assignment.Target);
                var index = Create(assignment.Index);
                var assigned = Create(assignment.Value);
                if (target is not null && index is not null && assigned is not null)
                {
                    // The span runs from the start of the target to the closing index bracket, so
                    // the left side covers "a[i]" but not the assigned value.
                    var span = new SourceSpan(assignment.Target.Span.Start, assignment.IndexSpan.End);
                    // The display is built from the children's displays rather than sliced from
                    // the source.
                    expressions.Add(Equation(Composite("call", assignment.Target.ResolvedType, span, [target, index], "index", $"{target.Display}[{index.Display}]"), assigned, assignment.Span));
                }

                break;
            }
            case BoundFieldAssignment assignment:
            {
                var target = Create(assignment.Target);
                var assigned = Create(assignment.Value);
                if (target is not null && assigned is not null)
                    expressions.Add(Equation(Composite("call", assignment.Target.ResolvedType, assignment.Target.Span, [target], "." + assignment.Field.Name, $"{target.Display}.{assignment.Field.Name}"), assigned, assignment.Span));
                break;
            }
            case BoundIf conditional:
                AddExpression(conditional.Condition, expressions);
                Add(conditional.ThenBlock, expressions);
                if (conditional.ElseStatement is not null) Add(conditional.ElseStatement, expressions);
                break;
            case BoundWhile loop:
                AddExpression(loop.Condition, expressions);
                Add(loop.Body, expressions);
                break;
            case BoundFor iteration:
                AddExpression(iteration.Collection, expressions);
                Add(iteration.Body, expressions);
                break;
            case BoundCStyleFor iteration:
                // The output order is initializer, condition, increment, then body, so the
                // increment node comes before the body nodes.
                if (iteration.Initializer is not null) Add(iteration.Initializer, expressions);
                AddExpression(iteration.Condition, expressions);
                if (iteration.Increment is not null) Add(iteration.Increment, expressions);
                Add(iteration.Body, expressions);
                break;
            case BoundSwitch selection:
                AddExpression(selection.Expression, expressions);
                foreach (var arm in selection.Arms)
                {
                    if (arm.Label is not null) AddExpression(arm.Label, expressions);
                    Add(arm.Body, expressions);
                }
                break;
            case BoundReturn result:
                AddExpressions(result.Values, expressions);
                break;
            case BoundFunctionDeclaration function:
                Add(function.Body, expressions);
                break;
        }
    }

    private void AddExpression(BoundExpression expression, List<MathNodeDto> expressions)
    {
        if (Create(expression) is { } node) expressions.Add(node);
    }

    private void AddExpressions(IEnumerable<BoundExpression?> values, List<MathNodeDto> expressions)
    {
        foreach (var value in values)
            if (value is not null) AddExpression(value, expressions);
    }

    /// <summary>
    /// Returns null for error nodes and for any kind not listed. That includes literals whose value
    /// is not numeric, since those fail the first pattern and reach the discard case. A conversion
    /// passes straight through to its inner expression's node, which keeps the inner type and span.
    /// </summary>
    private MathNodeDto? Create(BoundExpression expression)
    {
        return expression switch
        {
            BoundLiteral { Value: sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal } literal =>
                BuildNode("number", Slice(literal.Span, Convert.ToString(literal.Value, CultureInfo.InvariantCulture) ?? "0"), literal.ResolvedType.ToString(), literal.Span),
            BoundQuantityLiteral quantity =>
                BuildNode("quantity", Slice(quantity.Span, quantity.CoherentValue.ToString("R", CultureInfo.InvariantCulture)), quantity.ResolvedType.ToString(), quantity.Span),
            BoundVariable variable =>
                BuildNode("identifier", variable.Variable.Name, variable.ResolvedType.ToString(), variable.Span),
            BoundEnumValue value =>
                BuildNode("identifier", $"{value.Declaration.Name}.{value.Name}", value.ResolvedType.ToString(), value.Span),
            BoundRange range =>
                Composite("call", range, [range.Start, range.End], range.IsInclusive ? "rangeInclusive" : "range"),
            BoundIncrement increment =>
                BuildNode("call", Slice(increment.Span, increment.Variable.Name), increment.ResolvedType.ToString(), increment.Span,
                    [BuildNode("identifier", increment.Variable.Name, increment.Variable.ResolvedType.ToString(), increment.Span)], increment.IsIncrement ? "increment" : "decrement"),
            BoundSlice slice =>
                Composite("call", slice, [slice.Target, slice.Range], "slice"),
            BoundUnary unary =>
                Composite("unary", unary, [unary.Operand], Operator(unary.OperatorKind)),
            BoundBinary binary =>
                Composite("binary", binary, [binary.Left, binary.Right], Operator(binary.OperatorKind)),
            BoundConversion conversion =>
                Create(conversion.Expression),
            BoundObjectCreation creation =>
                Composite("call", creation, creation.Arguments, creation.Declaration.Name),
            BoundFieldAccess access =>
                Composite("call", access, [access.Target], "." + access.Field.Name),
            BoundInterfaceCall call =>
                Composite("call", call, [call.Receiver, .. call.Arguments], call.Member.Name),
            BoundMathCall call =>
                Composite("call", call, [call.Argument], call.Operation == MathOperation.SquareRoot ? "sqrt" : LowerCamel(call.Operation.ToString())),
            BoundFunctionCall call =>
                Composite("call", call, call.Arguments, call.Function.Name),
            BoundPrintCall call =>
                Composite("call", call, call.Arguments, "print"),
            BoundGpuQuery call =>
                Composite("call", call, call.Arguments, LowerCamel(call.Operation.ToString())),
            BoundHeterogeneousCall call =>
                Composite("call", call, call.Arguments, call.Operation switch
                {
                    HeterogeneousOperation.VectorSum => "vectorSum",
                    HeterogeneousOperation.VectorDot => "vectorDot",
                    HeterogeneousOperation.DenseMatrixVector => "denseMatrixVector",
                    HeterogeneousOperation.DenseMatrixMultiply => "denseMatrixMultiply",
                    _ => call.Operation.ToString()
                }),
            BoundQuantityCall call =>
                Composite("call", call, [call.Quantity], LowerCamel(call.Operation.ToString())),
            BoundCollectionCall call =>
                Composite("call", call, call.Arguments, LowerCamel(call.Operation.ToString())),
            BoundIoCall call =>
                Composite("call", call, call.Arguments, LowerCamel(call.Operation.ToString())),
            BoundDataCall call =>
                Composite("call", call, call.Arguments, LowerCamel(call.Operation.ToString())),
            BoundJacobianCall call =>
                Composite("call", call, [call.FunctionCall], "jacobian"),
            BoundNonlinearSolveCall call =>
                Composite("call", call, [call.FunctionCall, call.AbsoluteTolerance, call.RelativeTolerance, call.MaximumIterations], "nonlinearSolve"),
            BoundArray array =>
                Composite(IsMatrix(array) ? "matrix" : "call", array, array.Elements, "array"),
            BoundIndex index =>
                Composite("call", index, [index.Target, index.Index], "index"),
            BoundError => null,
            _ => null
        };
    }

    /// <summary>
    /// Children are created first, so they consume lower ids. Null children are removed, which
    /// shifts the positions of the rest. The display is the source slice, falling back to the
    /// runtime type name.
    /// </summary>
    private MathNodeDto Composite(string kind, BoundExpression expression, IEnumerable<BoundExpression?> childExpressions, string? symbol = null)
    {
        var children = childExpressions.Select(Create).Where(node => node is not null).Cast<MathNodeDto>().ToList();
        return BuildNode(kind, Slice(expression.Span, expression.GetType().Name), expression.ResolvedType.ToString(), expression.Span, children, symbol);
    }

    /// <summary>
    /// Used for nodes built from statements that have no single bound expression. An explicit
    /// display wins over the slice, and the symbol is the fallback.
    /// </summary>
    private MathNodeDto Composite(string kind, TypeSymbol type, SourceSpan span, IReadOnlyList<MathNodeDto> children, string symbol, string? display = null)
    {
        return BuildNode(kind, display ?? Slice(span, symbol), type.ToString(), span, children, symbol);
    }

    private MathNodeDto Equation(MathNodeDto left, MathNodeDto right, SourceSpan span)
    {
        // The equation takes the right side's type.
        return BuildNode("binary", left.Display + " = " + right.Display, right.TypeName, span, [left, right], "=");
    }

    private MathNodeDto Statement(string name, string type, SourceSpan span, IReadOnlyList<MathNodeDto> children)
    {
        // The display uses the last child, so children must not be empty or children[^1] throws.
        return BuildNode("binary", name + " = " + children[^1].Display, type, span, children, "=");
    }

    private MathNodeDto BuildNode(string kind, string display, string type, SourceSpan span, IReadOnlyList<MathNodeDto>? children = null, string? symbol = null)
    {
        // Example: span 4..9 with the counter at 12 gives "expr-4-9-12". The counter keeps ids
        // distinct for nodes sharing a span, such as a conversion's inner node.
        return new MathNodeDto($"expr-{span.Start.Offset}-{span.End.Offset}-{nextId++}", kind, display, type, ToDto(span), children ?? [], symbol);
    }

    private static string Operator(TokenKind kind)
    {
        // Equality maps to "=", the same symbol Equation and Statement use for assignment.
        // Unlisted kinds fall back to the enum name.
        return kind switch
        {
            TokenKind.Plus => "+",
            TokenKind.Minus => "−",
            TokenKind.Star => "×",
            TokenKind.Slash => "/",
            TokenKind.Percent => "mod",
            TokenKind.Caret => "^",
            TokenKind.EqualEqual => "=",
            TokenKind.NotEqual => "≠",
            TokenKind.Less => "<",
            TokenKind.LessEqual => "≤",
            TokenKind.Greater => ">",
            TokenKind.GreaterEqual => "≥",
            TokenKind.AmpersandAmpersand => "∧",
            TokenKind.PipePipe => "∨",
            TokenKind.NotKeyword => "¬",
            _ => kind.ToString()
        };
    }

    private static string LowerCamel(string value)
    {
        // Only the first character is lowered, so "VectorSum" becomes "vectorSum". An empty string
        // is returned unchanged.
        return value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];
    }

    private string Slice(SourceSpan span, string fallback)
    {
        // An empty span with start equal to end gives an empty slice, not the fallback. The
        // fallback is used only for negative starts, reversed spans or ends past the source.
        return span.Start.Offset < 0 || span.End.Offset < span.Start.Offset || span.End.Offset > source.Length
            ? fallback
            : source[span.Start.Offset..span.End.Offset];
    }

    private static bool IsMatrix(BoundArray node)
    {
        // An empty array is never a matrix.
        return node.Elements.Count > 0 && node.Elements.All(element => element is BoundArray);
    }

    private static SourceSpanDto ToDto(SourceSpan span)
    {
        // Copies offset, line and column of both ends unchanged.
        return new SourceSpanDto(
            new SourcePointDto(span.Start.Offset, span.Start.Line, span.Start.Column),
            new SourcePointDto(span.End.Offset, span.End.Line, span.End.Column));
    }
}
