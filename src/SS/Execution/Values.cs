/*
 * The interpreter's runtime values and the rules every part shares for them: display text (what
 * print and string concatenation show), runtime type text, equality, ordering and struct copies.
 * int, long, double, bool and string values are the plain .NET values; null is null (an empty
 * Optional); a function value is its FunctionSymbol and a Type value its TypeSymbol.
 */
using System.Globalization;
using System.Text;
using SS.Compiler;

namespace SS.Execution;

/// <summary>
/// A fault of the SS program; Span and Trace are filled in by the innermost node running when it is
/// raised.
/// </summary>
internal sealed class SsException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The code is an identifier such as "SS4003", which this file raises when a value is null, or
    /// "SS4010", which it raises when a value has the wrong type.
    /// </summary>
    public string Code { get; } = code;
    /// <summary>
    /// Span and Trace stay null until the raising node fills them in, so both are settable after
    /// construction.
    /// </summary>
    public SourceSpan? Span { get; set; }
    public IReadOnlyList<RuntimeStackFrame>? Trace { get; set; }
}

/// <summary>
/// A real quantity: Value in coherent SI units; Unit is only the preferred display unit.
/// </summary>
internal sealed record Quantity(double Value, Dimension Dimension, UnitSymbol? Unit);

/// <summary>
/// Array is the fallback kind: SeqTypeText names it "T[]".
/// </summary>
internal enum SeqKind { Array, List, Set, Vector, Matrix }

/// <summary>
/// An array, list, set, vector or matrix (a matrix holds its rows); shared by reference.
/// </summary>
internal sealed class SeqValue(SeqKind kind, List<object?> items, TypeSymbol? type)
{
    public SeqKind Kind { get; } = kind;
    /// <summary>
    /// The live list is shared by every holder of this SeqValue, so an Add or an element change
    /// through one reference shows through all the others.
    /// </summary>
    public List<object?> Items { get; } = items;
    /// <summary>
    /// The static type the value was made with; it may still name type parameters.
    /// </summary>
    public TypeSymbol? Type { get; } = type;

    /// <summary>
    /// Appends an element; a set skips one equal to an element it holds.
    /// </summary>
    public void Add(object? item)
    {
        // The duplicate check is a linear scan with Values.AreEqual, so adding 1L or 1.0 to a set
        // already holding the int 1 changes nothing.
        if (Kind != SeqKind.Set || !Items.Any(element => Values.AreEqual(element, item))) Items.Add(item);
    }
}

/// <summary>
/// Tuples display in parentheses and compare element by element in both AreEqual and Compare.
/// </summary>
internal sealed class TupleValue(object?[] items)
{
    public object?[] Items { get; } = items;
}

internal sealed record RangeValue(long Start, long End, bool IsInclusive, bool IsLong)
{
    /// <summary>
    /// For 1..=3 the count is (3 + 1) - 1 = 3, and for 1..3 it is 3 - 1 = 2. A backwards range such
    /// as 5..2 gives -3, which is clamped to 0.
    /// </summary>
    public long Count => Math.Max(0, (IsInclusive ? End + 1 : End) - Start);
    /// <summary>
    /// Elements of an int range come back boxed as int, and those of a long range as long, so
    /// callers get the element type that IsLong chose.
    /// </summary>
    public object Box(long value) => IsLong ? value : (object)(int)value;
}

internal sealed class ObjectValue(UserTypeSymbol type, TypeSymbol? staticType, Dictionary<string, object?> fields)
{
    public UserTypeSymbol Type { get; } = type;
    /// <summary>
    /// TypeText prefers this over Type only when it names no type parameter or error, for example
    /// "Box&lt;int&gt;" rather than "Box".
    /// </summary>
    public TypeSymbol? StaticType { get; } = staticType;
    public Dictionary<string, object?> Fields { get; } = fields;
    /// <summary>
    /// Only struct values are copied on assignment (see CopyIfStruct); records and classes are
    /// shared by reference.
    /// </summary>
    public bool IsStruct => Type.Kind == UserTypeKind.Struct;

    /// <summary>
    /// A struct's copy; nested structs are copied too, references stay shared.
    /// </summary>
    public ObjectValue Copy() => new(Type, StaticType, Fields.ToDictionary(item => item.Key, item => Values.CopyIfStruct(item.Value)));
}

internal sealed record EnumValue(UserTypeSymbol Type, string Name)
{
    /// <summary>
    /// This is the member's position in EnumMembers, which Compare uses to order enum values; a
    /// name not in that list gives -1.
    /// </summary>
    public int Index => Type.EnumMembers.ToList().IndexOf(Name);
}

internal sealed record ResultValue(bool IsSuccess, object? Value);

/// <summary>
/// A file opened for writing by openFile.
/// </summary>
internal sealed class FileValue(string path, StreamWriter writer)
{
    public string Path { get; } = path;
    public StreamWriter? Writer { get; private set; } = writer;

    public void Close()
    {
        // Writer is cleared before the dispose, so a second Close finds null and does nothing, and
        // a null Writer marks the file as closed.
        var writer = Writer;
        Writer = null;
        writer?.Dispose();
    }
}

internal static class Values
{
    /// <summary>
    /// Only struct objects are duplicated. Sequences, tuples and class objects are returned as the
    /// same reference.
    /// </summary>
    public static object? CopyIfStruct(object? value) => value is ObjectValue { IsStruct: true } item ? item.Copy() : value;

    /// <summary>
    /// Quantities do not count as numbers here; AreEqual and Compare handle them in separate
    /// branches.
    /// </summary>
    public static bool IsNumber(object? value) => value is int or long or double;

    public static double ToDouble(object? value) => value switch
    {
        int item => item,
        long item => item,
        double item => item,
        Quantity item => item.Value,
        null => throw new SsException("SS4003", "A number was expected but the value is null."),
        _ => throw new SsException("SS4010", "A number was expected but got " + TypeText(value) + "."),
    };

    public static long ToLong(object? value) => value switch
    {
        int item => item,
        long item => item,
        double item when !double.IsNaN(item) && Math.Abs(item) < 9.2e18 => (long)item,
        null => throw new SsException("SS4003", "An integer was expected but the value is null."),
        _ => throw new SsException("SS4010", "An integer was expected but got " + Display(value) + "."),
    };

    public static bool ToBool(object? value) => value switch
    {
        bool item => item,
        null => throw new SsException("SS4003", "A bool was expected but the value is null."),
        _ => throw new SsException("SS4010", "A bool was expected but got " + TypeText(value) + "."),
    };

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator on every locale, so 1.5 always
    /// prints as "1.5".
    /// </summary>
    public static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The display text; containers show at most `limit` elements per level, then "...".
    /// </summary>
    public static string Display(object? value, int limit = int.MaxValue)
    {
        var builder = new StringBuilder();
        Append(builder, value, limit);
        return builder.ToString();
    }

    private static void Append(StringBuilder builder, object? value, int limit)
    {
        switch (value)
        {
            case null: builder.Append("null"); break;
            case string item: builder.Append(item); break;
            case bool item: builder.Append(item ? "true" : "false"); break;
            case int item: builder.Append(item.ToString(CultureInfo.InvariantCulture)); break;
            case long item: builder.Append(item.ToString(CultureInfo.InvariantCulture)); break;
            case double item: builder.Append(Number(item)); break;
            case Quantity item:
                // With a preferred unit of matching dimension, the coherent value is converted
                // back into that unit and followed by its symbol. A dimensionless quantity prints
                // as a bare number, and any other quantity prints its coherent value followed by
                // its dimension text.
                if (item.Unit is { } unit && unit.Dimension == item.Dimension) builder.Append(Number(unit.FromCoherent(item.Value))).Append(' ').Append(unit.Symbol);
                else if (item.Dimension.IsNone) builder.Append(Number(item.Value));
                else builder.Append(Number(item.Value)).Append(' ').Append(item.Dimension.ToString());
                break;
            case SeqValue item:
                // Sets print in braces; every other kind of sequence prints in square brackets.
                AppendItems(builder, item.Kind == SeqKind.Set ? "{" : "[", item.Items, item.Kind == SeqKind.Set ? "}" : "]", limit);
                break;
            case TupleValue item: AppendItems(builder, "(", item.Items, ")", limit); break;
            case RangeValue item: builder.Append(item.Start).Append(item.IsInclusive ? "..=" : "..").Append(item.End); break;
            case EnumValue item: builder.Append(item.Type.Name).Append('.').Append(item.Name); break;
            // A successful Result prints only its value, while a failed one is wrapped as
            // Error(...).
            case ResultValue { IsSuccess: true } item: Append(builder, item.Value, limit); break;
            case ResultValue item: builder.Append("Error("); Append(builder, item.Value, limit); builder.Append(')'); break;
            case FunctionSymbol item: builder.Append("function ").Append(item.Name); break;
            case TypeSymbol item: builder.Append(item.ToString()); break;
            case FileValue item: builder.Append("Stream(").Append(item.Path).Append(')'); break;
            // Records and structs list their fields, as in "Point { x = 1, y = 2 }", and an empty
            // one prints "Point {}". The same limit applies to nested field values.
            case ObjectValue item when item.Type.Kind is UserTypeKind.Record or UserTypeKind.Struct:
                builder.Append(item.Type.Name).Append(" {");
                var first = true;
                foreach (var (name, field) in item.Fields)
                {
                    builder.Append(first ? " " : ", ").Append(name).Append(" = ");
                    Append(builder, field, limit);
                    first = false;
                }
                builder.Append(first ? "}" : " }");
                break;
            // Class objects print only their type name, without fields.
            case ObjectValue item: builder.Append(item.Type.Name); break;
            // Anything else, including range-free records not matched above, falls back to the
            // runtime ToString.
            default: builder.Append(value); break;
        }
    }

    /// <summary>
    /// The limit is applied per level and passed unchanged to nested values. With limit 2, [1, 2,
    /// 3] prints "[1, 2, ...]", and with limit 0 any non-empty container prints "[...]".
    /// </summary>
    private static void AppendItems(StringBuilder builder, string open, IReadOnlyList<object?> items, string close, int limit)
    {
        builder.Append(open);
        for (var index = 0; index < items.Count; index++)
        {
            if (index > 0) builder.Append(", ");
            if (index >= limit) { builder.Append("..."); break; }
            Append(builder, items[index], limit);
        }
        builder.Append(close);
    }

    /// <summary>
    /// The SS name of a value's runtime type: "int", "double[]", "List<int>", "(int, string)",
    /// "Point", "real".
    /// </summary>
    public static string TypeText(object? value) => value switch
    {
        null => "null",
        int => "int",
        long => "long",
        double => "double",
        bool => "bool",
        string => "string",
        Quantity => "real",
        SeqValue item when item.Type is { } type && IsConcrete(type) => type.ToString(),
        SeqValue item => SeqTypeText(item),
        TupleValue item => "(" + string.Join(", ", item.Items.Select(TypeText)) + ")",
        RangeValue item => item.IsLong ? "Range<long>" : "Range<int>",
        ObjectValue item when item.StaticType is { } type && IsConcrete(type) => type.ToString(),
        ObjectValue item => item.Type.Name,
        EnumValue item => item.Type.Name,
        ResultValue => "Result",
        FunctionSymbol => "function",
        TypeSymbol => "Type",
        FileValue => "Stream<string>",
        _ => value.GetType().Name,
    };

    private static string SeqTypeText(SeqValue value)
    {
        // The element type is read from the first element only, so an empty list prints "List<?>".
        var element = value.Items.Count > 0 ? TypeText(value.Items[0]) : "?";
        return value.Kind switch
        {
            SeqKind.List => "List<" + element + ">",
            SeqKind.Set => "Set<" + element + ">",
            SeqKind.Vector => "Vector<" + element + ">",
            SeqKind.Matrix => "Matrix<" + (value.Items.FirstOrDefault() is SeqValue { Items.Count: > 0 } row ? TypeText(row.Items[0]) : "?") + ">",
            _ => element + "[]",
        };
    }

    /// <summary>
    /// False when the type still names a type parameter or an error.
    /// </summary>
    private static bool IsConcrete(TypeSymbol type) =>
        type.Kind is not (SemanticType.TypeParameter or SemanticType.Error) &&
        (type.ElementType is null || IsConcrete(type.ElementType)) && type.ElementTypes.All(IsConcrete) && type.TypeArguments.All(IsConcrete);

    public static bool AreEqual(object? left, object? right)
    {
        // Besides being a shortcut, the reference check is the only way two class objects compare
        // equal, because the ObjectValue case below accepts only records and structs.
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null) return false;
        if (IsNumber(left) && IsNumber(right))
            return left is double || right is double ? ToDouble(left) == ToDouble(right) : ToLong(left) == ToLong(right);
        switch (left)
        {
            case Quantity a when right is Quantity b: return a.Value == b.Value && a.Dimension == b.Dimension;
            // A quantity equals a plain number only when the quantity has no dimension and its SI
            // value matches.
            case Quantity a when IsNumber(right): return a.Dimension.IsNone && a.Value == ToDouble(right);
            case TupleValue a when right is TupleValue b: return SequenceEquals(a.Items, b.Items);
            case SeqValue { Kind: SeqKind.Set } a when right is SeqValue { Kind: SeqKind.Set } b:
                // Set equality ignores order. The counts must match and every item of the left set
                // needs an equal item in the right; this is enough because Add keeps sets free of
                // duplicates.
                return a.Items.Count == b.Items.Count && a.Items.All(item => b.Items.Any(other => AreEqual(item, other)));
            case SeqValue a when right is SeqValue b: return SequenceEquals(a.Items, b.Items);
            case ObjectValue a when right is ObjectValue b:
                // Only records and structs of the same UserTypeSymbol are compared structurally,
                // field by field through AreEqual.
                return a.Type.Kind is UserTypeKind.Record or UserTypeKind.Struct && ReferenceEquals(a.Type, b.Type) &&
                    a.Fields.All(item => b.Fields.TryGetValue(item.Key, out var other) && AreEqual(item.Value, other));
            case ResultValue a when right is ResultValue b: return a.IsSuccess == b.IsSuccess && AreEqual(a.Value, b.Value);
            // Strings, bools, and record types such as EnumValue and RangeValue end here and use
            // their own Equals.
            default: return left.Equals(right);
        }
    }

    private static bool SequenceEquals(IReadOnlyList<object?> left, IReadOnlyList<object?> right)
    {
        // Sequences of different length are unequal before any element is compared.
        if (left.Count != right.Count) return false;
        for (var index = 0; index < left.Count; index++)
            if (!AreEqual(left[index], right[index])) return false;
        return true;
    }

    /// <summary>
    /// Ordering of numbers, reals, strings, bools, enum values and tuples; anything else is SS4010.
    /// </summary>
    public static int Compare(object? left, object? right)
    {
        if (left is null || right is null) throw new SsException("SS4003", "Cannot compare a null value.");
        // Plain numbers are handled first, so a later branch that accepts numbers is only reached
        // when at least one side is a Quantity.
        if (IsNumber(left) && IsNumber(right))
            return left is double || right is double ? ToDouble(left).CompareTo(ToDouble(right)) : ToLong(left).CompareTo(ToLong(right));
        switch (left)
        {
            // Quantities order by their coherent SI values, and dimensions are not checked.
            case Quantity or int or long or double when right is Quantity or int or long or double: return ToDouble(left).CompareTo(ToDouble(right));
            // Ordinal comparison orders strings by UTF-16 code units regardless of culture.
            case string a when right is string b: return string.CompareOrdinal(a, b);
            // False sorts before true.
            case bool a when right is bool b: return a.CompareTo(b);
            case EnumValue a when right is EnumValue b: return a.Index.CompareTo(b.Index);
            case TupleValue a when right is TupleValue b:
                for (var index = 0; index < Math.Min(a.Items.Length, b.Items.Length); index++)
                {
                    var order = Compare(a.Items[index], b.Items[index]);
                    if (order != 0) return order;
                }
                // When every shared position is equal, the shorter tuple comes first, so (1, 2) <
                // (1, 2, 0).
                return a.Items.Length.CompareTo(b.Items.Length);
        }
        throw new SsException("SS4010", "Values of type " + TypeText(left) + " and " + TypeText(right) + " cannot be ordered.");
    }
}
