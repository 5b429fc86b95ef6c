/*
 * The built-in functions the binder turns into their own bound nodes (documented in
 * StandardLibrary): math, collections, files and CSV, the numerics (jacobian, nonlinearSolve, dense
 * vector and matrix operations) and external functions of the C math library.
 */
using System.Runtime.InteropServices;
using System.Text;
using SS.Compiler;

namespace SS.Execution;

public sealed partial class Interpreter
{
    /// <summary>
    /// Caches each looked-up external function's address by name, including 0 for a name that no
    /// library exports, so a missing function is searched for only once per interpreter.
    /// </summary>
    private readonly Dictionary<string, nint> nativeFunctions = [];

    /// <summary>
    /// Special cases come first, so that abs keeps integers as integers and quantities keep their
    /// dimension and unit. Every other case goes through double arithmetic and is converted back to
    /// the result type the binder chose.
    /// </summary>
    private static object? MathCall(MathOperation operation, object? value, TypeSymbol resultType)
    {
        switch (value)
        {
            case null: throw Fault("SS4003", "The argument of " + Name(operation) + " is null.");
            case int item when operation == MathOperation.Abs: return item < 0 ? unchecked(-item) : item;
            case long item when operation == MathOperation.Abs: return item < 0 ? unchecked(-item) : item;
            case Quantity item when operation == MathOperation.Abs: return item with { Value = Math.Abs(item.Value) };
            case Quantity item when operation == MathOperation.SquareRoot && !item.Dimension.IsNone:
                var d = item.Dimension;
                // Square root halves each base-dimension exponent, so an area with length exponent
                // 2 gives a length with exponent 1.
                var half = new Dimension(d.Length / 2, d.Mass / 2, d.Time / 2, d.Current / 2, d.Temperature / 2, d.Amount / 2, d.Luminosity / 2);
                // The result keeps the result type's preferred unit only when that unit measures
                // the halved dimension; otherwise it carries no unit.
                return new Quantity(Math.Sqrt(item.Value), half, resultType.PreferredUnit?.Dimension == half ? resultType.PreferredUnit : null);
        }
        var x = Values.ToDouble(value);
        // The fallback arm rounds halves away from zero, so 2.5 gives 3 and -2.5 gives -3, instead
        // of the to-even rounding Math.Round uses by default.
        double result = operation switch
        {
            MathOperation.SquareRoot => Math.Sqrt(x),
            MathOperation.Abs => Math.Abs(x),
            MathOperation.Exp => Math.Exp(x),
            MathOperation.Log => Math.Log(x),
            MathOperation.Log10 => Math.Log10(x),
            MathOperation.Sin => Math.Sin(x),
            MathOperation.Cos => Math.Cos(x),
            MathOperation.Tan => Math.Tan(x),
            MathOperation.Asin => Math.Asin(x),
            MathOperation.Acos => Math.Acos(x),
            MathOperation.Atan => Math.Atan(x),
            MathOperation.Floor => Math.Floor(x),
            MathOperation.Ceil => Math.Ceiling(x),
            _ => Math.Round(x, MidpointRounding.AwayFromZero),
        };
        // Int and Long truncate by cast, Real becomes a Quantity with the result type's dimension
        // and unit, and any other kind stays a plain double.
        return resultType.Kind switch
        {
            SemanticType.Int => (int)result,
            SemanticType.Long => (long)result,
            SemanticType.Real => new Quantity(result, resultType.Dimension, resultType.PreferredUnit),
            _ => result,
        };
    }

    private static string Name(Enum operation)
    {
        var text = operation.ToString();
        // Builds the name used in fault messages: SquareRoot is written "sqrt", and every other
        // name loses its initial capital, so Log10 gives "log10" and Push gives "push".
        return operation is MathOperation.SquareRoot ? "sqrt" : char.ToLowerInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Missing arguments read as null, so a call without a collection faults SS4003 before any
    /// operation runs. Len, Contains, Sum, Min and Max come first because they accept more than
    /// sequences; the rest change a SeqValue in place.
    /// </summary>
    private object? CollectionCall(CollectionOperation operation, object?[] arguments, TypeSymbol resultType)
    {
        var target = arguments.Length > 0 ? arguments[0] : null;
        var argument = arguments.Length > 1 ? arguments[1] : null;
        if (target is null) throw Fault("SS4003", "The collection given to " + Name(operation) + " is null.");
        switch (operation)
        {
            case CollectionOperation.Len:
                // Strings count characters, and ranges report their count narrowed to int.
                return target switch
                {
                    SeqValue item => item.Items.Count,
                    string item => item.Length,
                    RangeValue item => (int)item.Count,
                    _ => throw NotACollection(operation, target),
                };
            case CollectionOperation.Contains:
                // In a string, Contains searches ordinally for the argument's display text, so a
                // number matches its printed digits; in a sequence it looks for any element equal
                // to the argument.
                return target switch
                {
                    string item => item.Contains(Values.Display(argument), StringComparison.Ordinal),
                    SeqValue item => item.Items.Any(element => Values.AreEqual(element, argument)),
                    _ => throw NotACollection(operation, target),
                };
            case CollectionOperation.Sum or CollectionOperation.Min or CollectionOperation.Max:
            {
                var items = target is SeqValue numbers ? numbers.Items : throw NotACollection(operation, target);
                // An empty Sum yields the result type's default, or 0 when that is null; Min and
                // Max of nothing have no answer and fault SS4008.
                if (items.Count == 0)
                    return operation == CollectionOperation.Sum ? Default(resultType) ?? 0 : throw Fault("SS4008", Name(operation) + " of an empty collection.");
                var result = items[0];
                for (var index = 1; index < items.Count; index++)
                {
                    // Folds left to right from the first element. Sum adds through the
                    // interpreter's own + for the result type, and Min and Max replace the running
                    // result only on a strict comparison, so among equal elements the first is
                    // kept.
                    result = operation switch
                    {
                        CollectionOperation.Sum => Arithmetic(TokenKind.Plus, result, items[index], resultType),
                        CollectionOperation.Min => Values.Compare(items[index], result) < 0 ? items[index] : result,
                        _ => Values.Compare(items[index], result) > 0 ? items[index] : result,
                    };
                }
                return Prepare(result, resultType);
            }
        }
        // Push, Pop, Remove, Sort and the remaining operation change the list in place, so they
        // need a SeqValue.
        if (target is not SeqValue sequence) throw NotACollection(operation, target);
        var list = sequence.Items;
        switch (operation)
        {
            case CollectionOperation.Push:
                // The pushed value is prepared for the sequence's element type, which is null when
                // the sequence has no type.
                sequence.Add(Prepare(argument, sequence.Type?.ElementType));
                return null;
            case CollectionOperation.Pop:
                if (list.Count == 0) throw Fault("SS4008", "pop from an empty collection.");
                var last = list[^1];
                list.RemoveAt(list.Count - 1);
                return last;
            case CollectionOperation.Remove:
                // Only the first equal element is removed, and the result reports whether one was
                // found.
                var found = list.FindIndex(element => Values.AreEqual(element, argument));
                if (found >= 0) list.RemoveAt(found);
                return found >= 0;
            case CollectionOperation.Sort:
                List<object?> sorted;
                try
                {
                    // Sorting into a new list first leaves the collection untouched if a
                    // comparison faults. The original list is then refilled, so every reference to
                    // this SeqValue sees the new order; OrderBy is stable, so equal elements keep
                    // their relative order.
                    sorted = list.OrderBy(element => element, Comparer<object?>.Create(Values.Compare)).ToList();
                }
                catch (InvalidOperationException error) when (error.InnerException is SsException fault)
                {
                    // A fault thrown by Values.Compare arrives wrapped in
                    // InvalidOperationException; rethrowing the inner SsException keeps its own
                    // code and message.
                    throw fault;
                }
                list.Clear();
                list.AddRange(sorted);
                return null;
            default:
                // Any other operation reverses the list in place.
                list.Reverse();
                return null;
        }
    }

    private static SsException NotACollection(Enum operation, object? value) =>
        Fault("SS4010", Name(operation) + " cannot use a value of type " + Values.TypeText(value) + ".");

    /// <summary>
    /// Turns the I/O exceptions a file call may raise into script fault SS4006 carrying the
    /// exception's message; any other exception passes through unchanged.
    /// </summary>
    private static T FileOperation<T>(Func<T> operation)
    {
        try
        {
            return operation();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw Fault("SS4006", error.Message);
        }
    }

    private static string PathOf(object? value) => value switch
    {
        string text => text,
        null => throw Fault("SS4003", "The file path is null."),
        _ => throw Fault("SS4010", "A file path must be a string."),
    };

    /// <summary>
    /// Missing arguments read as null, so each operation reports its own null fault.
    /// </summary>
    private object? IoCall(IoOperation operation, object?[] arguments)
    {
        var first = arguments.Length > 0 ? arguments[0] : null;
        var second = arguments.Length > 1 ? arguments[1] : null;
        switch (operation)
        {
            case IoOperation.ReadLine:
                // At the end of input, readLine returns an empty string rather than null.
                return input.ReadLine() ?? "";
            case IoOperation.ReadText:
                return FileOperation(() => File.ReadAllText(PathOf(first)));
            case IoOperation.WriteText:
                return FileOperation<object?>(() => { File.WriteAllText(PathOf(first), Values.Display(second)); return null; });
            case IoOperation.OpenFile:
                var path = PathOf(first);
                // The writer opens without appending, so an existing file is truncated; the new
                // FileValue is then tracked in openFiles.
                var file = FileOperation(() => new FileValue(path, new StreamWriter(path, false)));
                openFiles.Add(file);
                return file;
            default:
                // The remaining operation, writeLine, needs a FileValue: null faults SS4003, any
                // other value faults SS4010, and a FileValue whose Writer is null faults SS4006.
                if (first is not FileValue target) throw first is null ? Fault("SS4003", "The file is null.") : Fault("SS4010", "writeLine needs a file from openFile.");
                if (target.Writer is not { } writer) throw Fault("SS4006", "The file '" + target.Path + "' is closed.");
                // Each line ends with "\n", whatever the platform's newline is.
                return FileOperation<object?>(() => { writer.Write(Values.Display(second) + "\n"); return null; });
        }
    }

    private void CloseFile(FileValue file)
    {
        // The file leaves openFiles before it is closed, so it is no longer tracked even when
        // Close faults.
        openFiles.Remove(file);
        FileOperation<object?>(() => { file.Close(); return null; });
    }

    private object? DataCall(DataOperation operation, object?[] arguments)
    {
        // The path is checked first, so both operations fault on a missing or non-string path
        // before touching any file.
        var path = PathOf(arguments.Length > 0 ? arguments[0] : null);
        if (operation == DataOperation.ReadCsv)
        {
            var text = FileOperation(() => File.ReadAllText(path));
            var rowType = TypeSymbol.Array(TypeSymbol.String);
            // readCsv returns an array of string arrays, one per line; fields stay text and are
            // not parsed as numbers.
            return new SeqValue(SeqKind.Array, ParseCsv(text).Select(row => (object?)new SeqValue(SeqKind.Array, row, rowType)).ToList(), TypeSymbol.Array(rowType));
        }
        var rows = arguments.Length > 1 ? arguments[1] : null;
        if (rows is not SeqValue table) throw rows is null ? Fault("SS4003", "The rows are null.") : Fault("SS4010", "writeCsv needs a two-dimensional array.");
        var builder = new StringBuilder();
        foreach (var row in table.Items)
        {
            // A row may be an array, a tuple or a single value; a single value becomes a one-field
            // line.
            IEnumerable<object?> fields = row switch
            {
                SeqValue item => item.Items,
                TupleValue item => item.Items,
                _ => [row],
            };
            // Fields are written as their display text, joined by commas, and each line ends with
            // "\n".
            builder.Append(string.Join(",", fields.Select(field => CsvField(Values.Display(field))))).Append('\n');
        }
        // The file is written once, after every row has been formatted.
        return FileOperation<object?>(() => { File.WriteAllText(path, builder.ToString()); return null; });
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, a quote or a line break, and doubles inner
    /// quotes: a"b becomes "a""b", which ParseCsv reads back as a"b.
    /// </summary>
    private static string CsvField(string text) =>
        text.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

    /// <summary>
    /// Uses two flags as state. quoted means inside a quoted section, where commas and line breaks
    /// are kept as text; pending means the current line already has content, so a last line without
    /// a newline still yields its row.
    /// </summary>
    private static List<List<object?>> ParseCsv(string text)
    {
        var rows = new List<List<object?>>();
        var row = new List<object?>();
        var field = new StringBuilder();
        bool quoted = false, pending = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (quoted)
            {
                // Inside quotes, a doubled quote is a literal quote and a single quote ends the
                // section.
                if (character != '"') field.Append(character);
                else if (index + 1 < text.Length && text[index + 1] == '"') { field.Append('"'); index++; }
                else quoted = false;
                continue;
            }
            switch (character)
            {
                case '"': quoted = true; pending = true; break;
                case ',': row.Add(field.ToString()); field.Clear(); pending = true; break;
                // Carriage returns outside quotes are dropped, so CRLF lines read like LF lines.
                case '\r': break;
                case '\n':
                    row.Add(field.ToString());
                    rows.Add(row);
                    row = [];
                    field.Clear();
                    // Resetting pending keeps a final newline from producing an empty extra row:
                    // "a,b\n" gives the single row [a, b].
                    pending = false;
                    break;
                default: field.Append(character); pending = true; break;
            }
        }
        // A trailing comma still counts: "a," ends with pending set and gives the row [a, ""].
        // Empty text gives no rows.
        if (pending || field.Length > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }

    private static double[] Doubles(object? value) => value switch
    {
        SeqValue item => item.Items.Select(Values.ToDouble).ToArray(),
        null => throw Fault("SS4003", "A vector argument is null."),
        _ => throw Fault("SS4010", "A vector was expected but got " + Values.TypeText(value) + "."),
    };

    /// <summary>
    /// Each row goes through Doubles, so a row that is not a sequence faults like a bad vector
    /// argument.
    /// </summary>
    private static double[][] Rows(object? value) => value switch
    {
        SeqValue item => item.Items.Select(Doubles).ToArray(),
        null => throw Fault("SS4003", "A matrix argument is null."),
        _ => throw Fault("SS4010", "A matrix was expected but got " + Values.TypeText(value) + "."),
    };

    /// <summary>
    /// The given type is kept only when it is an array, vector or list type; anything else falls
    /// back to an array of double.
    /// </summary>
    private static SeqValue MakeVector(SeqKind kind, IEnumerable<double> items, TypeSymbol? type) =>
        new(kind, items.Select(item => (object?)item).ToList(), type is { Kind: SemanticType.Array or SemanticType.Vector or SemanticType.List } ? type : TypeSymbol.Array(TypeSymbol.Double));

    private static SeqValue MakeMatrix(double[][] rows, TypeSymbol? type) =>
        new(SeqKind.Matrix, rows.Select(row => (object?)MakeVector(SeqKind.Array, row, null)).ToList(),
            type is { Kind: SemanticType.Matrix } ? type : TypeSymbol.Matrix(TypeSymbol.Double));

    private static object? HeterogeneousCall(HeterogeneousOperation operation, object?[] arguments, TypeSymbol resultType)
    {
        var first = arguments.Length > 0 ? arguments[0] : null;
        var second = arguments.Length > 1 ? arguments[1] : null;
        switch (operation)
        {
            case HeterogeneousOperation.VectorSum or HeterogeneousOperation.VectorDot:
            {
                double[] a = Doubles(first), b = Doubles(second);
                // Both operands must have equal lengths for either the sum or the dot product.
                if (a.Length != b.Length) throw Fault("SS4002", "The vectors have different lengths (" + a.Length + " and " + b.Length + ").");
                if (operation == HeterogeneousOperation.VectorDot) return a.Zip(b, (x, y) => x * y).Sum();
                // The sum keeps the first operand's sequence kind, except that a matrix operand
                // yields an array.
                return MakeVector(((SeqValue)first!).Kind == SeqKind.Matrix ? SeqKind.Array : ((SeqValue)first!).Kind, a.Zip(b, (x, y) => x + y), resultType);
            }
            case HeterogeneousOperation.DenseMatrixVector:
            {
                var matrix = Rows(first);
                var vector = Doubles(second);
                // Every matrix row must have the vector's length. With rows [[1, 2], [3, 4]] and
                // vector [1, 1], the result is [3, 7].
                if (matrix.Any(row => row.Length != vector.Length))
                    throw Fault("SS4002", "The matrix has rows of a length other than the vector's " + vector.Length + ".");
                // The result is a vector only when the vector operand is one.
                var kind = second is SeqValue { Kind: SeqKind.Vector } ? SeqKind.Vector : SeqKind.Array;
                return MakeVector(kind, matrix.Select(row => row.Zip(vector, (x, y) => x * y).Sum()), resultType);
            }
            default:
            {
                double[][] a = Rows(first), b = Rows(second);
                var columns = b.Length > 0 ? b[0].Length : 0;
                // For a·b, every row of a must be as long as b has rows, and all rows of b must
                // have the same width. That width is taken from b's first row, or 0 when b is
                // empty.
                if (a.Any(row => row.Length != b.Length) || b.Any(row => row.Length != columns))
                    throw Fault("SS4002", "The matrix sizes do not match for multiplication.");
                // Entry (i, c) is the dot product of row i of a with column c of b, so a 2×3
                // matrix times a 3×2 matrix gives a 2×2 matrix.
                var product = a.Select(row => Enumerable.Range(0, columns).Select(column => row.Select((x, k) => x * b[k][column]).Sum()).ToArray()).ToArray();
                return MakeMatrix(product, resultType);
            }
        }
    }

    /// <summary>
    /// Lists numbers depth-first in element order, and quantities contribute their numeric value.
    /// Rebuild walks a value in the same order, which lets a flattened point map back onto the
    /// argument shapes.
    /// </summary>
    private static void Flatten(object? value, List<double> into)
    {
        switch (value)
        {
            case int or long or double or Quantity: into.Add(Values.ToDouble(value)); break;
            case SeqValue item: foreach (var element in item.Items) Flatten(element, into); break;
            case TupleValue item: foreach (var element in item.Items) Flatten(element, into); break;
            case null: throw Fault("SS4003", "A numeric value was expected but the value is null.");
            default: throw Fault("SS4010", "A number or an array of numbers was expected but got " + Values.TypeText(value) + ".");
        }
    }

    /// <summary>
    /// A value shaped like `template` whose numbers are taken from x (numbers become doubles).
    /// </summary>
    private static object? Rebuild(object? template, double[] x, ref int position)
    {
        switch (template)
        {
            // A quantity keeps its dimension and unit and takes the next number.
            case Quantity item: return item with { Value = x[position++] };
            case SeqValue item:
                var items = new List<object?>(item.Items.Count);
                foreach (var element in item.Items) items.Add(Rebuild(element, x, ref position));
                return new SeqValue(item.Kind, items, item.Type);
            case TupleValue item:
                var parts = new object?[item.Items.Length];
                for (var index = 0; index < parts.Length; index++) parts[index] = Rebuild(item.Items[index], x, ref position);
                return new TupleValue(parts);
            // Any other leaf, including int and long, becomes the next double. The position is
            // shared across calls, so consecutive arguments read consecutive slices of x.
            default: return x[position++];
        }
    }

    /// <summary>
    /// f as a function of the flattened numbers of the call's arguments.
    /// </summary>
    private Func<double[], double[]> Numeric(BoundFunctionCall call, object?[] arguments, int varied)
    {
        // The first `varied` arguments are rebuilt from the point in order, sharing one position;
        // the rest are passed as evaluated. Cloning the array keeps the evaluated arguments intact
        // for the next evaluation.
        return point =>
        {
            var position = 0;
            var actual = (object?[])arguments.Clone();
            for (var index = 0; index < varied; index++) actual[index] = Rebuild(arguments[index], point, ref position);
            var result = new List<double>();
            // The function's result is flattened, so f may return a number, a sequence or a tuple.
            Flatten(CallFunction(call.Function, actual, call.Span), result);
            return result.ToArray();
        };
    }

    /// <summary>
    /// Uses central differences with one column per variable, and transposes at the end into one
    /// row per output.
    /// </summary>
    private static double[][] NumericJacobian(Func<double[], double[]> f, double[] x)
    {
        var columns = new double[x.Length][];
        // With no variables, the function is called once just to count its outputs, giving that
        // many empty rows.
        var outputs = x.Length == 0 ? f(x).Length : -1;
        for (var j = 0; j < x.Length; j++)
        {
            // The step is scaled by |x_j| once that exceeds 1, so it stays relative for large
            // values.
            var step = 6.0554544523933395e-6 * Math.Max(1, Math.Abs(x[j]));
            double[] plus = (double[])x.Clone(), minus = (double[])x.Clone();
            plus[j] += step;
            minus[j] -= step;
            double[] high = f(plus), low = f(minus);
            // The first evaluation fixes the output count, and every later one must match it.
            if (outputs < 0) outputs = high.Length;
            if (high.Length != outputs || low.Length != outputs) throw Fault("SS4002", "The function's result changed size.");
            // Dividing by the actual gap plus[j] − minus[j], rather than 2·step, uses the spacing
            // left after rounding. Example: f(x) = [x0·x1] at (2, 3) gives the columns [3] and
            // [2], hence the matrix [[3, 2]].
            columns[j] = high.Zip(low, (a, b) => (a - b) / (plus[j] - minus[j])).ToArray();
        }
        return Enumerable.Range(0, outputs).Select(i => columns.Select(column => column[i]).ToArray()).ToArray();
    }

    private object? Jacobian(BoundJacobianCall jacobian)
    {
        // jacobian differentiates with respect to every argument of the call.
        var arguments = jacobian.FunctionCall.Arguments.Select(Evaluate).ToArray();
        var x = new List<double>();
        foreach (var argument in arguments) Flatten(argument, x);
        return MakeMatrix(NumericJacobian(Numeric(jacobian.FunctionCall, arguments, arguments.Length), x.ToArray()), jacobian.ResolvedType);
    }

    /// <summary>
    /// Applies Newton's method to the first argument only; the other arguments stay fixed at their
    /// evaluated values.
    /// </summary>
    private object? NonlinearSolve(BoundNonlinearSolveCall solve)
    {
        var arguments = solve.FunctionCall.Arguments.Select(Evaluate).ToArray();
        var absolute = Values.ToDouble(Evaluate(solve.AbsoluteTolerance));
        var relative = Values.ToDouble(Evaluate(solve.RelativeTolerance));
        var iterations = Values.ToLong(Evaluate(solve.MaximumIterations));
        if (arguments.Length == 0) throw Fault("SS4010", "nonlinearSolve needs a call with a starting value.");
        var list = new List<double>();
        Flatten(arguments[0], list);
        var x = list.ToArray();
        var f = Numeric(solve.FunctionCall, arguments, 1);
        // Rebuilds the first argument's shape from the current x, so the answer keeps its tuple,
        // array or quantity structure, with ints turned into doubles.
        object? Result()
        {
            var position = 0;
            return Rebuild(arguments[0], x, ref position);
        }
        var residual = double.NaN;
        // f is evaluated up to iterations + 1 times, and the last evaluation only tests the
        // residual. With a negative maximum, the loop never runs and the fault reports |f| as NaN.
        for (var iteration = 0; iteration <= iterations; iteration++)
        {
            var fx = f(x);
            // The system must be square, with one equation per flattened unknown.
            if (fx.Length != x.Length) throw Fault("SS4002", "nonlinearSolve needs as many equations (" + fx.Length + ") as unknowns (" + x.Length + ").");
            residual = Norm(fx);
            if (residual <= absolute) return Result();
            if (iteration == iterations) break;
            // Each step solves J·step = −f(x) at the current point.
            var step = SolveLinear(NumericJacobian(f, x), fx.Select(value => -value).ToArray())
                ?? throw Fault("SS4009", "nonlinearSolve stopped: the Jacobian is singular at iteration " + (iteration + 1) + ".");
            for (var i = 0; i < x.Length; i++) x[i] += step[i];
            // Also stops when the step is small relative to the updated x.
            if (Norm(step) <= relative * Norm(x)) return Result();
        }
        throw Fault("SS4009", "nonlinearSolve did not converge after " + iterations + " iterations (|f| = " + Values.Number(residual) + ").");
    }

    private static double Norm(double[] values) => Math.Sqrt(values.Sum(value => value * value));

    /// <summary>
    /// Solves a·x = b by Gaussian elimination with partial pivoting; null when a is singular.
    /// </summary>
    private static double[]? SolveLinear(double[][] a, double[] b)
    {
        var n = b.Length;
        // Works on an augmented copy [a | b], so the caller's arrays stay unchanged.
        var m = a.Select((row, i) => row.Append(b[i]).ToArray()).ToArray();
        // The largest absolute entry of a sets the singularity threshold; it is 0 for an empty
        // matrix.
        var scale = a.SelectMany(row => row).Select(Math.Abs).DefaultIfEmpty(0).Max();
        for (var column = 0; column < n; column++)
        {
            // Partial pivoting picks the row at or below the diagonal with the largest entry in
            // this column.
            var pivot = Enumerable.Range(column, n - column).MaxBy(row => Math.Abs(m[row][column]));
            // The negated comparison also treats a NaN pivot as singular, and an all-zero matrix
            // gives null because no pivot exceeds 0.
            if (!(Math.Abs(m[pivot][column]) > 1e-14 * scale)) return null;
            (m[column], m[pivot]) = (m[pivot], m[column]);
            for (var row = column + 1; row < n; row++)
            {
                var factor = m[row][column] / m[column][column];
                for (var k = column; k <= n; k++) m[row][k] -= factor * m[column][k];
            }
        }
        var x = new double[n];
        // Back substitution runs from the last row up. Example: a = [[0, 1], [1, 0]] and b = [2,
        // 3] swap rows at column 0 and give x = [3, 2].
        for (var row = n - 1; row >= 0; row--)
        {
            var sum = m[row][n];
            for (var k = row + 1; k < n; k++) sum -= m[row][k] * x[k];
            x[row] = sum / m[row][row];
        }
        return x;
    }

    private static bool IsDouble(TypeSymbol type) => type.Kind is SemanticType.Double or SemanticType.Float64;

    private unsafe object? CallExternal(FunctionSymbol function, IReadOnlyList<object?> arguments)
    {
        // Only signatures of up to three double parameters returning double are called.
        if (function.Parameters.Count > 3 || !IsDouble(function.ReturnType) || function.Parameters.Any(parameter => !IsDouble(parameter.ResolvedType)))
            throw Fault("SS4005", "The external function '" + function.Name + "' cannot be called: only functions of up to three double parameters returning double are supported.");
        var address = NativeAddress(function.Name);
        if (address == 0)
            throw Fault("SS4005", "The external function '" + function.Name + "' is not available: the C math library (libm.so.6, libc.so.6) does not provide it.");
        // Padding with three zeros keeps x[0] to x[2] in range for any argument count; only the
        // first Parameters.Count values are passed.
        var x = arguments.Select(Values.ToDouble).Concat([0.0, 0.0, 0.0]).ToArray();
        // The function pointer type is chosen by parameter count and called with the default
        // unmanaged convention.
        return function.Parameters.Count switch
        {
            0 => ((delegate* unmanaged<double>)address)(),
            1 => ((delegate* unmanaged<double, double>)address)(x[0]),
            2 => ((delegate* unmanaged<double, double, double>)address)(x[0], x[1]),
            _ => ((delegate* unmanaged<double, double, double, double>)address)(x[0], x[1], x[2]),
        };
    }

    private nint NativeAddress(string name)
    {
        if (nativeFunctions.TryGetValue(name, out var address)) return address;
        // The libraries are tried in order, and the first export found wins.
        foreach (var library in new[] { "libm.so.6", "libc.so.6" })
        {
            try
            {
                if (NativeLibrary.TryLoad(library, out var handle) && NativeLibrary.TryGetExport(handle, name, out address)) break;
            }
            catch (Exception)
            {
                // Hosts without native libraries (the browser) cannot load any: the function is unavailable.
            }
            // A library without the export, or one that fails to load, leaves address at 0 before
            // the next library is tried.
            address = 0;
        }
        // Misses are stored too, so a later call with the same name returns 0 at once.
        return nativeFunctions[name] = address;
    }
}
