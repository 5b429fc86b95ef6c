/*
 * The standard library tables: one StandardApi per built-in of SS (name, signature, documentation,
 * a runnable example and the operation the binder binds a call to), grouped into the standard
 * namespaces, plus the constants Math.PI and Math.E. The library holds no code of its own: every
 * built-in binds to a bound node of its own (BoundMathCall, BoundCollectionCall, ...) that the
 * interpreter runs.
 */
namespace SS.Compiler;

/// <summary>
/// Lookups over the built-in tables, all built once when the class is first used. C# runs static
/// field initializers in textual order, so Groups must stay above ByNamespace, MathApis and
/// Prelude, which read it. Moved below them, it would still be null when they run. A duplicate key
/// in any of these tables makes ToDictionary throw during type initialization, and then every
/// member of the class fails.
/// </summary>
public static class StandardLibrary
{
    /// <summary>
    /// The built-ins by namespace, in the order Namespaces lists them.
    /// </summary>
    private static readonly (string Namespace, StandardApi[] Apis)[] Groups =
    [
        ("Math",
        [
            Api("sqrt", MathOperation.SquareRoot, "double", "The square root of x.",
                "x >= 0; a negative x gives NaN. A real whose dimension exponents are all even gives a real of half that dimension (sqrt(4.0 m^2) is 2 m).",
                "print(sqrt(16.0))",
                P("x", "double", "a number, or a real whose dimension exponents are even")),
            Api("abs", MathOperation.Abs, "double", "The absolute value of x.",
                "Any number; abs of an int is an int and abs of a real keeps its dimension and unit.",
                "print(abs(-3.5))\nprint(abs(-4))",
                P("x", "double", "a number or a real quantity")),
            Unary("exp", MathOperation.Exp, "e raised to the power x.",
                "Overflows to Infinity for x above about 709.78.",
                "print(exp(1.0))"),
            Unary("log", MathOperation.Log, "The natural (base e) logarithm of x.",
                "x > 0; log(0) is -Infinity and a negative x gives NaN.",
                "print(log(Math.E))"),
            Unary("log10", MathOperation.Log10, "The base-10 logarithm of x.",
                "x > 0; log10(0) is -Infinity and a negative x gives NaN.",
                "print(log10(1000.0))"),
            Unary("sin", MathOperation.Sin, "The sine of the angle x, in radians.",
                "Any finite x; the result lies in [-1, 1]. Infinity gives NaN.",
                "print(sin(PI / 2.0))"),
            Unary("cos", MathOperation.Cos, "The cosine of the angle x, in radians.",
                "Any finite x; the result lies in [-1, 1]. Infinity gives NaN.",
                "print(cos(0.0))"),
            Unary("tan", MathOperation.Tan, "The tangent of the angle x, in radians.",
                "Any finite x; very large near odd multiples of PI / 2. Infinity gives NaN.",
                "print(tan(PI / 4.0))"),
            Unary("asin", MathOperation.Asin, "The angle, in radians, whose sine is x.",
                "-1 <= x <= 1, else NaN; the result lies in [-PI/2, PI/2].",
                "print(asin(1.0))"),
            Unary("acos", MathOperation.Acos, "The angle, in radians, whose cosine is x.",
                "-1 <= x <= 1, else NaN; the result lies in [0, PI].",
                "print(acos(-1.0))"),
            Unary("atan", MathOperation.Atan, "The angle, in radians, whose tangent is x.",
                "Any x; the result lies in (-PI/2, PI/2).",
                "print(atan(1.0) * 4.0)"),
            Unary("floor", MathOperation.Floor, "The largest whole number not greater than x, as a double.",
                "Any x; floor(-2.5) is -3. Use int(...) to get an int.",
                "print(floor(2.7))"),
            Unary("ceil", MathOperation.Ceil, "The smallest whole number not less than x, as a double.",
                "Any x; ceil(-2.5) is -2. Use int(...) to get an int.",
                "print(ceil(2.1))"),
            Unary("round", MathOperation.Round, "x rounded to the nearest whole number, as a double.",
                "Any x; a value exactly halfway between two whole numbers goes away from zero (round(2.5) is 3, round(-2.5) is -3).",
                "print(round(2.6))"),
        ]),
        ("Console",
        [
            Api("print", null, "unit", "Writes the display texts of its arguments, separated by one space, then a newline.",
                "Any number of arguments of any type; print() writes an empty line. Reals print in their unit (\"3 km\").",
                "print(\"total:\", 3, 2.5, true)",
                P("values", "any...", "the values to write")),
            Api("readLine", IoOperation.ReadLine, "string", "Reads the next line of input, without its line ending.",
                "Gives \"\" at the end of input.",
                "let name = readLine()\nprint(\"Hello, \" + name)"),
        ]),
        ("Collections",
        [
            Api("len", CollectionOperation.Len, "int", "The number of elements of a collection, or of characters of a string.",
                "Arrays, lists, sets, strings, vectors, ranges; for a matrix, the number of rows. Also written xs.len(), xs.Length or xs.Count.",
                "let xs = [4, 5, 6]\nprint(len(xs), len(\"hello\"), xs.Length)",
                P("items", "Collection<T>", "an array, list, set, string, vector, matrix or range")),
            Api("push", CollectionOperation.Push, "unit", "Appends an item to the end of a list or array.",
                "The collection is changed in place; the item must fit the element type. Also written xs.push(item).",
                "List<int> xs = [1, 2]\npush(xs, 3)\nxs.push(4)\nprint(xs)",
                P("list", "List<T>", "the list or array to grow"), P("item", "T", "the element to append")),
            Api("pop", CollectionOperation.Pop, "T", "Removes the last element of a list or array and returns it.",
                "The collection must not be empty (runtime error SS4008).",
                "List<int> xs = [1, 2, 3]\nprint(pop(xs), xs)",
                P("list", "List<T>", "the list or array to shrink")),
            Api("contains", CollectionOperation.Contains, "bool", "Tells whether a collection holds an element equal to item; for a string, whether it contains item as a substring.",
                "Arrays, lists, sets and strings.",
                "print(contains([1, 2, 3], 2), contains(\"teaching\", \"each\"))",
                P("items", "Collection<T>", "an array, list, set or string"), P("item", "T", "the element (or substring) to look for")),
            Api("remove", CollectionOperation.Remove, "bool", "Removes the first element equal to item; returns true if one was removed.",
                "Arrays, lists and sets, changed in place; false when no element is equal.",
                "List<string> names = [\"ada\", \"alan\"]\nprint(remove(names, \"ada\"), names)",
                P("items", "Collection<T>", "an array, list or set"), P("item", "T", "the element to remove")),
            Api("sum", CollectionOperation.Sum, "T", "The sum of the elements; int elements give an int.",
                "Numeric or real elements (reals of one dimension); 0 for an empty collection.",
                "print(sum([1, 2, 3]), sum([0.5, 0.25]))",
                P("items", "Collection<T>", "an array, list, set or vector of numbers or reals")),
            Api("min", CollectionOperation.Min, "T", "The smallest element.",
                "Numeric or real elements; an empty collection is runtime error SS4008.",
                "print(min([3, 1, 2]))",
                P("items", "Collection<T>", "an array, list, set or vector of numbers or reals")),
            Api("max", CollectionOperation.Max, "T", "The largest element.",
                "Numeric or real elements; an empty collection is runtime error SS4008.",
                "print(max([3.5, 1.0, 2.0]))",
                P("items", "Collection<T>", "an array, list, set or vector of numbers or reals")),
            Api("sort", CollectionOperation.Sort, "unit", "Sorts a list or array in place, in ascending order.",
                "Numbers, strings (ordinal order) or reals of one dimension.",
                "let xs = [3, 1, 2]\nsort(xs)\nprint(xs)",
                P("list", "List<T>", "the list or array to sort")),
            Api("reverse", CollectionOperation.Reverse, "unit", "Reverses the order of a list or array in place.",
                "Any element type.",
                "let xs = [1, 2, 3]\nxs.reverse()\nprint(xs)",
                P("list", "List<T>", "the list or array to reverse")),
        ]),
        ("Quantities",
        [
            Api("magnitude", QuantityOperation.Magnitude, "double", "The value of a quantity in coherent SI units, as a plain number.",
                "Any real; 3 km gives 3000 (metres) and 1 h gives 3600 (seconds).",
                "print(magnitude(3 km))",
                P("quantity", "real", "the quantity to read")),
            Api("inUnit", QuantityOperation.InUnit, "double", "The value of a quantity expressed in the given unit, as a plain number.",
                "The unit must have the quantity's dimension (a compile error otherwise); write the unit as a name, not a string.",
                "let d = 1500 m\nprint(inUnit(d, km))",
                P("quantity", "real", "the quantity to convert"), P("unit", "Unit", "a unit name such as km, h or N")),
        ]),
        ("IO",
        [
            Api("readText", IoOperation.ReadText, "string", "Reads a whole text file.",
                "The file must exist and be readable (runtime error SS4006 otherwise). Not available in the browser.",
                "writeText(\"greeting.txt\", \"hello\")\nprint(readText(\"greeting.txt\"))",
                P("path", "string", "the file path, relative to the working directory")),
            Api("writeText", IoOperation.WriteText, "unit", "Writes text to a file, creating it or replacing its contents.",
                "The folder must exist and be writable (runtime error SS4006 otherwise). Not available in the browser.",
                "writeText(\"note.txt\", \"first line\\nsecond line\")\nprint(readText(\"note.txt\"))",
                P("path", "string", "the file path"), P("text", "string", "the new contents")),
            Api("openFile", IoOperation.OpenFile, "Stream<string>", "Opens a file for writing line by line, creating it or emptying it.",
                "Closed at the end of its `using` scope, or at the end of the run; I/O faults are runtime error SS4006.",
                "using let f = openFile(\"squares.txt\") {\n    for i in 1..=3 { writeLine(f, i * i) }\n}\nprint(readText(\"squares.txt\"))",
                P("path", "string", "the file path")),
            Api("writeLine", IoOperation.WriteLine, "unit", "Writes the display text of a value and a newline to an open file.",
                "The file must come from openFile and still be open.",
                "using let f = openFile(\"log.txt\") {\n    writeLine(f, \"started\")\n    writeLine(f, 42)\n}\nprint(readText(\"log.txt\"))",
                P("file", "Stream<string>", "a file opened with openFile"), P("value", "any", "the value to write")),
        ]),
        ("Data",
        [
            Api("readCsv", DataOperation.ReadCsv, "string[][]", "Reads a CSV file as rows of text fields.",
                "Fields are comma separated; a field in double quotes may hold commas, and \"\" inside it is one quote. A missing file is runtime error SS4006.",
                "writeCsv(\"table.csv\", [[\"x\", \"y\"], [\"1\", \"2\"]])\nlet rows = readCsv(\"table.csv\")\nprint(rows[1][0], len(rows))",
                P("path", "string", "the CSV file path")),
            Api("writeCsv", DataOperation.WriteCsv, "unit", "Writes rows as a CSV file, one line per row, each value as its display text.",
                "A two-dimensional array of any element type; fields with commas or quotes are quoted.",
                "writeCsv(\"points.csv\", [[1, 2], [3, 4]])\nprint(readText(\"points.csv\"))",
                P("path", "string", "the CSV file path"), P("rows", "T[][]", "the rows to write")),
        ]),
        ("Numerics",
        [
            Api("jacobian", null, "Matrix<double>", "The numeric Jacobian of a function at a point, by central differences: one row per output, one column per input.",
                "The argument is a call of a user function whose arguments are numbers or double arrays and whose result is a number, a tuple of numbers or a double array. Central differences have a small truncation error.",
                "function f(double x, double y) -> double {\n    return x * x * y\n}\nprint(jacobian(f(1.0, 2.0)))",
                P("f(x)", "call", "a call of the function at the point, e.g. f(1.0, 2.0)")),
            Api("nonlinearSolve", null, "T", "Solves f(x) = 0 by Newton's method with a numeric Jacobian, starting from the call's argument x0; the result has the type of x0.",
                "f takes one double, double[] or Vector<double> and returns the same shape. Stops when |f| <= absTol or the step <= relTol * |x|; no convergence within maxIter steps, or a singular Jacobian, is runtime error SS4009.",
                "function g(double x) -> double {\n    return x * x - 2.0\n}\nprint(nonlinearSolve(g(1.0), 1e-12, 1e-12, 50))",
                P("f(x0)", "call", "a call of the function at the starting point"), P("absTol", "double", "tolerance on |f(x)|"),
                P("relTol", "double", "tolerance on the step, relative to |x|"), P("maxIter", "int", "the maximum number of Newton steps")),
            Api("vectorSum", HeterogeneousOperation.VectorSum, "double[]", "The element-wise sum of two vectors; the result has the type of a, with double elements.",
                "double[] or Vector<double> (int elements allowed); the lengths must agree (runtime error SS4002).",
                "print(vectorSum([1.0, 2.0], [3.0, 4.0]))",
                P("a", "double[]", "the first vector"), P("b", "double[]", "the second vector")),
            Api("vectorDot", HeterogeneousOperation.VectorDot, "double", "The dot product of two vectors.",
                "double[] or Vector<double> (int elements allowed); the lengths must agree (runtime error SS4002).",
                "print(vectorDot([1.0, 2.0, 3.0], [4.0, 5.0, 6.0]))",
                P("a", "double[]", "the first vector"), P("b", "double[]", "the second vector")),
            Api("denseMatrixVector", HeterogeneousOperation.DenseMatrixVector, "double[]", "The product M·v of a dense matrix and a vector; a Vector<double> v gives a Vector<double>.",
                "M is a Matrix<double> or double[][]; its column count must equal len(v) (runtime error SS4002).",
                "print(denseMatrixVector([[1.0, 2.0], [3.0, 4.0]], [1.0, 1.0]))",
                P("m", "Matrix<double>", "the matrix"), P("v", "double[]", "the vector")),
            Api("denseMatrixMultiply", HeterogeneousOperation.DenseMatrixMultiply, "Matrix<double>", "The matrix product A·B of two dense matrices.",
                "The column count of a must equal the row count of b (runtime error SS4002).",
                "print(denseMatrixMultiply([[1.0, 2.0], [3.0, 4.0]], [[0.0, 1.0], [1.0, 0.0]]))",
                P("a", "Matrix<double>", "the left matrix"), P("b", "Matrix<double>", "the right matrix")),
        ]),
        ("Gpu",
        [
            Api("gpuDeviceCount", GpuQueryOperation.GpuDeviceCount, "int", "The number of GPU devices found.",
                "Counts OpenCL devices; machines without an accelerator give 0, and gpu regions then run on the CPU.",
                "print(gpuDeviceCount())"),
            Api("gpuAvailable", GpuQueryOperation.GpuAvailable, "bool", "Tells whether a GPU device is available (gpuDeviceCount() > 0).",
                "False on machines without an accelerator.",
                "if gpuAvailable() { print(\"GPU found\") } else { print(\"running on the CPU\") }"),
        ]),
    ];

    /// <summary>
    /// Keyed by namespace name, compared ordinally. Each value is that group's functions followed
    /// by every StandardConstants entry whose Namespace matches, turned into Constant-kind entries
    /// by ConstantApi. Only Math has constants, so Members("Math") gives 14 functions then PI and
    /// E, 16 entries in all; the other namespaces get exactly their group. A constant whose
    /// Namespace names no group is dropped.
    /// </summary>
    private static readonly Dictionary<string, StandardApi[]> ByNamespace = Groups.ToDictionary(
        group => group.Namespace,
        group => group.Apis.Concat(StandardConstants.All.Where(constant => constant.Namespace == group.Namespace).Select(ConstantApi)).ToArray(),
        StringComparer.Ordinal);
    /// <summary>
    /// Taken by position: this is only the Math table while Math stays first in Groups. Names are
    /// compared ordinally, so TryGetMathFunction("Sqrt") is false. PI and E are not in it, since
    /// constants are added only to ByNamespace.
    /// </summary>
    private static readonly Dictionary<string, StandardApi> MathApis = Groups[0].Apis.ToDictionary(api => api.Name, StringComparer.Ordinal);
    /// <summary>
    /// Every group after Math, flattened into one table, so a function name must be unique across
    /// all of them. This includes print, jacobian and nonlinearSolve, whose Operation is null. Math
    /// functions are left out, so TryGetPreludeFunction("sqrt") is false even though sqrt is
    /// callable; callers that accept it must also consult TryGetMathFunction.
    /// </summary>
    private static readonly Dictionary<string, StandardApi> Prelude = Groups.Skip(1).SelectMany(group => group.Apis).ToDictionary(api => api.Name, StringComparer.Ordinal);

    /// <summary>
    /// Every built-in function except the math functions, callable unqualified.
    /// </summary>
    public static IEnumerable<StandardApi> PreludeFunctions => Prelude.Values;
    /// <summary>
    /// Enumerates the 14 Math function entries of MathApis. It gives neither PI nor E; only
    /// Members("Math") lists those.
    /// </summary>
    public static IEnumerable<StandardApi> MathFunctions => MathApis.Values;
    /// <summary>
    /// Re-evaluated on each enumeration, in Groups order: Math, Console, Collections, Quantities,
    /// IO, Data, Numerics, Gpu. Each of these eight names is a key of ByNamespace, so Members gives
    /// a non-empty result for each one.
    /// </summary>
    public static IEnumerable<string> Namespaces => Groups.Select(group => group.Namespace);

    /// <summary>
    /// The APIs of one standard namespace (Math also lists PI and E); empty for any other text.
    /// </summary>
    public static IEnumerable<StandardApi> Members(string ns) => ns is not null && ByNamespace.TryGetValue(ns, out var apis) ? apis : [];

    /// <summary>
    /// A Constant-kind view of a constant, for completion and hover.
    /// </summary>
    public static StandardApi ConstantApi(StandardConstant constant) => new(constant.Name, StandardApiKind.Constant,
        $"const double {constant.Namespace}.{constant.Name} = {constant.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}",
        constant.Description, [], "A double: exact to about 16 significant digits. Also written unqualified.", constant.Example);

    /// <summary>
    /// Dictionary.TryGetValue throws ArgumentNullException on a null key, so null is replaced by
    /// "", which no entry uses; a null name then just gives false. On false, api is the default
    /// null despite its non-nullable type, which the ! only hides from the compiler. Callers must
    /// test the result before using api.
    /// </summary>
    public static bool TryGetPreludeFunction(string name, out StandardApi api) => Prelude.TryGetValue(name ?? "", out api!);
    /// <summary>
    /// Same contract as TryGetPreludeFunction, over the Math table only: null gives false, and the
    /// match is exact and case-sensitive.
    /// </summary>
    public static bool TryGetMathFunction(string name, out StandardApi api) => MathApis.TryGetValue(name ?? "", out api!);

    /// <summary>
    /// Whether a function is one the standard library itself provides. The library declares no
    /// FunctionSymbols (every built-in binds to a bound node of its own), so this is always false.
    /// </summary>
    public static bool IsLibraryMember(FunctionSymbol function, out StandardApi? api)
    {
        // An out parameter must be assigned on every path, so api is set to null without looking
        // at function. A caller gets a null api and a false result for any symbol, including null.
        api = null;
        return false;
    }

    /// <summary>
    /// The collection built-ins callable as methods on a receiver of this type (`xs.push(4)` is
    /// `push(xs, 4)`); sum, min and max only for numeric or real elements. Empty for other kinds.
    /// </summary>
    public static IEnumerable<StandardApi> CollectionMembers(TypeSymbol receiver)
    {
        // A null receiver gives a null Kind, which falls to the discard arm and yields no names.
        // Array and List get all ten collection built-ins. Set gets six: no push, pop, sort or
        // reverse. Vector gets only len and the three aggregates, String gets len and contains,
        // and Matrix and Range get len alone. Any other kind gets none.
        string[] names = receiver?.Kind switch
        {
            SemanticType.Array or SemanticType.List => ["len", "push", "pop", "contains", "remove", "sum", "min", "max", "sort", "reverse"],
            SemanticType.Set => ["len", "contains", "remove", "sum", "min", "max"],
            SemanticType.Vector => ["len", "sum", "min", "max"],
            SemanticType.String => ["len", "contains"],
            SemanticType.Matrix or SemanticType.Range => ["len"],
            _ => [],
        };
        // sum, min and max are kept only when the element type is numeric or a real. A null
        // receiver or a null ElementType counts as not numeric. For example, List<string> keeps
        // seven names (len, push, pop, contains, remove, sort, reverse), an int array keeps all
        // ten, and a Vector of strings keeps only len.
        bool numeric = receiver?.ElementType is { } element && (element.IsNumeric || element.Kind == SemanticType.Real);
        // The query is lazy, but numeric is already computed, so the filter is fixed for this
        // receiver. Prelude's indexer throws KeyNotFoundException for a missing key, so every name
        // in the switch above must stay a Collections entry. The results come in the order of the
        // names array, not in table order.
        return names.Where(name => numeric || name is not ("sum" or "min" or "max")).Select(name => Prelude[name]);
    }

    /// <summary>
    /// Positional shorthand for table rows; its arguments go in the record's order: name, type
    /// text, description. The type text is what the Api helper puts before the name in a generated
    /// signature.
    /// </summary>
    private static StandardParameter P(string name, string type, string description) => new(name, type, description);

    /// <summary>
    /// An entry whose signature is built from its parameters: `name(Type a, Type b) -> returns`.
    /// </summary>
    private static StandardApi Api(string name, Enum? operation, string returns, string description, string domain, string example, params StandardParameter[] parameters) =>
        new(name, StandardApiKind.Function, $"{name}({string.Join(", ", parameters.Select(p => p.Type + " " + p.Name))}) -> {returns}",
            description, parameters, domain, example) { Operation = operation };

    /// <summary>
    /// A math function of one double: a number, or a dimensionless real.
    /// </summary>
    private static StandardApi Unary(string name, MathOperation operation, string description, string domain, string example) =>
        Api(name, operation, "double", description, domain, example, P("x", "double", "a number (an int is converted) or a dimensionless real"));
}

/// <summary>
/// The built-in named constants. StandardLibrary reads All while it initializes, to add each
/// constant to the Members list of the namespace whose name matches its Namespace. TryGetPrelude
/// resolves the unqualified spellings.
/// </summary>
public static class StandardConstants
{
    /// <summary>
    /// The values are the System.Math doubles. ConstantApi prints them in the signature with the
    /// round-trip "R" format under the invariant culture, so the shown text parses back to the same
    /// double on any machine locale.
    /// </summary>
    private static readonly StandardConstant[] Constants =
    [
        new("Math", "PI", System.Math.PI, "The ratio of a circle's circumference to its diameter, 3.14159...", "print(2.0 * Math.PI * 1.5)"),
        new("Math", "E", System.Math.E, "Euler's number, the base of the natural logarithm, 2.71828...", "print(log(E))"),
    ];

    /// <summary>
    /// The constants in declared order, PI then E. This order is the order in which ByNamespace
    /// appends them after Math's functions.
    /// </summary>
    public static IEnumerable<StandardConstant> All => Constants;

    /// <summary>
    /// The constants usable unqualified: PI and E (exact, case-sensitive names).
    /// </summary>
    public static bool TryGetPrelude(string name, out StandardConstant constant)
    {
        // Matches on Name alone with ordinal ==, ignoring Namespace. "PI" and "E" are found, but
        // "pi", "Math.PI" and null are not. When several entries share a name, the first in the
        // array wins. With no match, FirstOrDefault gives null, and the ! silences the nullable
        // warning on the out parameter.
        constant = Constants.FirstOrDefault(item => item.Name == name)!;
        // The result is false exactly when no entry matched, and then constant is null, so callers
        // must test the result before reading constant.
        return constant is not null;
    }
}
