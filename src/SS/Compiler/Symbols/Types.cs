/*
 * Semantic types. A TypeSymbol compares structurally: two separately built `int[]` are equal.
 * Quantities are `real` with a Dimension (exponents of the SI base units) and an optional preferred
 * unit; their values are always held in coherent SI units. ToString gives the SS type name shown
 * to users.
 */
using System.Globalization;

namespace SS.Compiler;

/// <summary>
/// Kinds of semantic type. ToString, IsNumeric and IsInteger below switch on these members. A kind
/// with no case in ToString, such as Short or Half, prints as its enum member name.
/// </summary>
public enum SemanticType
{
    Error, Unit, Bool, String, Int, Long, Short, Byte, SByte, UShort, UInt, ULong, Half, Float, Double, Decimal,
    Float16, Float32, Float64, BFloat16, Real, QuantityScalar, Array, List, Set, Tuple, ValueTuple, Vector, Matrix,
    Tensor, Stream, View, Task, Optional, Result, OwnedMutableSequence, Borrowed, Delegate, UserType, TypeParameter,
    Type, Range, Null,
}

/// <summary>
/// Which scientific container a type is. TypeSymbol.ScientificContainer gives None for every kind
/// except Vector, Matrix and Tensor.
/// </summary>
public enum ScientificContainerKind { None, Vector, Matrix, Tensor }

/// <summary>
/// Exponents of the seven SI base units: m, kg, s, A, K, mol, cd.
/// </summary>
public readonly record struct Dimension(int Length, int Mass, int Time, int Current, int Temperature, int Amount, int Luminosity)
{
    /// <summary>
    /// The all-zero default is the dimensionless case: IsNone is true for it and ToString prints
    /// "1".
    /// </summary>
    public static Dimension None => default;
    public bool IsNone => this == default;
    /// <summary>
    /// The exponents are listed in the record's parameter order, and From reads them back in that
    /// same order, so the operators below combine the units index by index.
    /// </summary>
    private int[] Exponents => [Length, Mass, Time, Current, Temperature, Amount, Luminosity];
    private static Dimension From(int[] e) => new(e[0], e[1], e[2], e[3], e[4], e[5], e[6]);
    /// <summary>
    /// Multiplying adds exponents. For example, m/s (Length 1, Time -1) times s (Time 1) gives
    /// Length 1, Time 0, which is m.
    /// </summary>
    public static Dimension operator *(Dimension a, Dimension b) => From(a.Exponents.Zip(b.Exponents, (x, y) => x + y).ToArray());
    /// <summary>
    /// Dividing subtracts exponents. For example, m/s divided by s gives Time -1 - 1 = -2, which is
    /// m/s^2.
    /// </summary>
    public static Dimension operator /(Dimension a, Dimension b) => From(a.Exponents.Zip(b.Exponents, (x, y) => x - y).ToArray());
    /// <summary>
    /// Raising to a power multiplies every exponent by it: (m/s)^2 gives Length 2, Time -2. A power
    /// of 0 gives the dimensionless value.
    /// </summary>
    public Dimension Power(int power) => From(Exponents.Select(x => x * power).ToArray());

    /// <summary>
    /// SI base-unit text such as "kg*m/s^2"; "1" for a dimensionless value.
    /// </summary>
    public override string ToString()
    {
        string[] symbols = ["m", "kg", "s", "A", "K", "mol", "cd"];
        var e = Exponents;
        // Part keeps the indices whose exponent passes keep and puts index 1 (kg) before the rest,
        // which stay in base-unit order. It prints each as its symbol, adding "^n" unless the
        // signed exponent is 1. The denominator passes sign -1 so its exponents print positive.
        string Part(Func<int, bool> keep, int sign) => string.Join("*", Enumerable.Range(0, symbols.Length).Where(i => keep(e[i]))
            .OrderBy(i => i == 1 ? -1 : i).Select(i => symbols[i] + (e[i] * sign == 1 ? "" : "^" + (e[i] * sign).ToString(CultureInfo.InvariantCulture))));
        // Example with Length 1, Mass 1, Time -2: the numerator is "kg*m" and the denominator is
        // "s^2".
        string numerator = Part(x => x > 0, 1), denominator = Part(x => x < 0, -1);
        // With no negative exponents the result is the numerator alone, or "1" when every exponent
        // is zero.
        if (denominator.Length == 0) return numerator.Length == 0 ? "1" : numerator;
        // A numerator-free value such as Time -1 gives "1/s". The example above gives "kg*m/s^2".
        return (numerator.Length == 0 ? "1" : numerator) + "/" + denominator;
    }
}

/// <summary>
/// A unit: coherent value = value * Factor.
/// </summary>
public sealed class UnitSymbol(string symbol, Dimension dimension, double factor)
{
    /// <summary>
    /// This is the text TypeSymbol.ToString shows for a real whose preferred unit is this one.
    /// </summary>
    public string Symbol { get; } = symbol;
    public Dimension Dimension { get; } = dimension;
    /// <summary>
    /// Factor is the coherent SI value of one of this unit.
    /// </summary>
    public double Factor { get; } = factor;
    /// <summary>
    /// Divides by Factor. With Factor 1000, a coherent 2500 reads as 2.5 of this unit. A Factor of
    /// 0 gives infinity or NaN under double division.
    /// </summary>
    public double FromCoherent(double coherent) => coherent / Factor;
    public override string ToString() => Symbol;
}

/// <summary>
/// Instances are immutable and come only from the static fields and factories, because the
/// constructor is private and every property has a private init. Equality is structural (see
/// Equals), so two separately built symbols of the same shape are interchangeable.
/// </summary>
public sealed class TypeSymbol : IEquatable<TypeSymbol>
{
    private TypeSymbol(SemanticType kind) => Kind = kind;

    public SemanticType Kind { get; }
    /// <summary>
    /// Element of Array/List/Set/Stream/View/Vector/Matrix/Tensor, payload of Optional, result of
    /// Task, return type of a Delegate.
    /// </summary>
    public TypeSymbol? ElementType { get; private init; }
    /// <summary>
    /// Tuple components, Result [success, error], Delegate parameter types.
    /// </summary>
    public IReadOnlyList<TypeSymbol> ElementTypes { get; private init; } = [];
    /// <summary>
    /// Type arguments of a generic user type.
    /// </summary>
    public IReadOnlyList<TypeSymbol> TypeArguments { get; private init; } = [];
    /// <summary>
    /// Equals compares this by reference. Two types naming a user type are equal only when they
    /// hold the same UserTypeSymbol instance.
    /// </summary>
    public UserTypeSymbol? UserType { get; private init; }
    /// <summary>
    /// For a TypeParameter: its name.
    /// </summary>
    public string ParameterName { get; private init; } = "";
    /// <summary>
    /// PreferredUnit and QuantityKind take no part in Equals or GetHashCode. Two reals with the
    /// same Dimension but different preferred units compare equal, and the unit only changes
    /// ToString.
    /// </summary>
    public UnitSymbol? PreferredUnit { get; private init; }
    public Dimension Dimension { get; private init; }
    public string? QuantityKind { get; private init; }
    public bool IsScientificContainer => Kind is SemanticType.Vector or SemanticType.Matrix or SemanticType.Tensor;
    public ScientificContainerKind ScientificContainer => Kind switch
    {
        SemanticType.Vector => ScientificContainerKind.Vector,
        SemanticType.Matrix => ScientificContainerKind.Matrix,
        SemanticType.Tensor => ScientificContainerKind.Tensor,
        _ => ScientificContainerKind.None,
    };
    /// <summary>
    /// Extents of a scientific container; -1 where unknown.
    /// </summary>
    public IReadOnlyList<int> Shape { get; private init; } = [];

    /// <summary>
    /// Shared instances for kinds that carry no components. Error prints as "?" and TypeType prints
    /// as "Type".
    /// </summary>
    public static readonly TypeSymbol Error = new(SemanticType.Error);
    public static readonly TypeSymbol Unit = new(SemanticType.Unit);
    public static readonly TypeSymbol Bool = new(SemanticType.Bool);
    public static readonly TypeSymbol String = new(SemanticType.String);
    public static readonly TypeSymbol Int = new(SemanticType.Int);
    public static readonly TypeSymbol Long = new(SemanticType.Long);
    public static readonly TypeSymbol Float = new(SemanticType.Float);
    public static readonly TypeSymbol Double = new(SemanticType.Double);
    public static readonly TypeSymbol Decimal = new(SemanticType.Decimal);
    public static readonly TypeSymbol Float32 = new(SemanticType.Float32);
    public static readonly TypeSymbol Float64 = new(SemanticType.Float64);
    public static readonly TypeSymbol Null = new(SemanticType.Null);
    public static readonly TypeSymbol TypeType = new(SemanticType.Type);

    /// <summary>
    /// Each factory sets only the properties its kind uses. The rest keep their defaults (null,
    /// empty lists, Dimension.None), and Equals compares those defaults too.
    /// </summary>
    public static TypeSymbol Array(TypeSymbol element) => new(SemanticType.Array) { ElementType = element };
    public static TypeSymbol List(TypeSymbol element) => new(SemanticType.List) { ElementType = element };
    public static TypeSymbol Set(TypeSymbol element) => new(SemanticType.Set) { ElementType = element };
    public static TypeSymbol Stream(TypeSymbol element) => new(SemanticType.Stream) { ElementType = element };
    public static TypeSymbol Range(TypeSymbol element) => new(SemanticType.Range) { ElementType = element };
    public static TypeSymbol Optional(TypeSymbol payload) => new(SemanticType.Optional) { ElementType = payload };
    /// <summary>
    /// ElementTypes holds success first and error second, and ToString prints them as Result&lt;S,
    /// E&gt; in that order.
    /// </summary>
    public static TypeSymbol Result(TypeSymbol success, TypeSymbol error) => new(SemanticType.Result) { ElementTypes = [success, error] };
    public static TypeSymbol Tuple(IReadOnlyList<TypeSymbol> elements) => new(SemanticType.Tuple) { ElementTypes = elements };
    /// <summary>
    /// An unknown extent is -1. Vector(Float64) has Shape [-1] and is not Equals to Vector(Float64,
    /// 3), whose Shape is [3].
    /// </summary>
    public static TypeSymbol Vector(TypeSymbol element, int length = -1) => new(SemanticType.Vector) { ElementType = element, Shape = [length] };
    /// <summary>
    /// Matrix(x) gives Shape [-1, -1], with rows before columns.
    /// </summary>
    public static TypeSymbol Matrix(TypeSymbol element, int rows = -1, int columns = -1) => new(SemanticType.Matrix) { ElementType = element, Shape = [rows, columns] };
    public static TypeSymbol Tensor(TypeSymbol element, IReadOnlyList<int> shape) => new(SemanticType.Tensor) { ElementType = element, Shape = shape };
    /// <summary>
    /// A real has no element type. Its Dimension decides equality, and PreferredUnit only decides
    /// how it prints.
    /// </summary>
    public static TypeSymbol Real(Dimension dimension, UnitSymbol? preferredUnit = null) => new(SemanticType.Real) { Dimension = dimension, PreferredUnit = preferredUnit };
    /// <summary>
    /// A null typeArguments becomes an empty list, so User(t) and User(t, []) are Equals.
    /// </summary>
    public static TypeSymbol User(UserTypeSymbol type, IReadOnlyList<TypeSymbol>? typeArguments = null) => new(SemanticType.UserType) { UserType = type, TypeArguments = typeArguments ?? [] };
    public static TypeSymbol TypeParameter(string name) => new(SemanticType.TypeParameter) { ParameterName = name };
    /// <summary>
    /// Parameters go in ElementTypes and the return type in ElementType, matching the "function(A,
    /// B) -&gt; R" text of ToString.
    /// </summary>
    public static TypeSymbol Delegate(IReadOnlyList<TypeSymbol> parameters, TypeSymbol returnType) => new(SemanticType.Delegate) { ElementTypes = parameters, ElementType = returnType };

    /// <summary>
    /// Real and QuantityScalar are not in this list, so quantities do not count as numeric here.
    /// </summary>
    public bool IsNumeric => Kind is SemanticType.Int or SemanticType.Long or SemanticType.Short or SemanticType.Byte or SemanticType.SByte
        or SemanticType.UShort or SemanticType.UInt or SemanticType.ULong or SemanticType.Half or SemanticType.Float or SemanticType.Double
        or SemanticType.Decimal or SemanticType.Float16 or SemanticType.Float32 or SemanticType.Float64 or SemanticType.BFloat16;

    /// <summary>
    /// Covers the signed and unsigned integer kinds. Every kind accepted here is also IsNumeric.
    /// </summary>
    public bool IsInteger => Kind is SemanticType.Int or SemanticType.Long or SemanticType.Short or SemanticType.Byte or SemanticType.SByte
        or SemanticType.UShort or SemanticType.UInt or SemanticType.ULong;

    /// <summary>
    /// Compares every structural component. ElementType goes through object.Equals, which handles
    /// nulls and recurses into this method. ElementTypes, TypeArguments and Shape are compared
    /// element by element in order, UserType by reference, and ParameterName and Dimension by
    /// value. So the tuple (int, bool) is not equal to (bool, int).
    /// </summary>
    public bool Equals(TypeSymbol? other) =>
        other is not null && (ReferenceEquals(this, other) ||
            Kind == other.Kind && Equals(ElementType, other.ElementType) && ElementTypes.SequenceEqual(other.ElementTypes) &&
            TypeArguments.SequenceEqual(other.TypeArguments) && ReferenceEquals(UserType, other.UserType) &&
            ParameterName == other.ParameterName && Dimension == other.Dimension && Shape.SequenceEqual(other.Shape));

    public override bool Equals(object? obj) => Equals(obj as TypeSymbol);

    /// <summary>
    /// Hashes a subset of what Equals compares: only the count of ElementTypes, the user type's
    /// name, and no Shape or TypeArguments. Equal symbols therefore always hash alike, while
    /// Vector(Float64) and Vector(Float64, 3) share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, ElementType, ElementTypes.Count, UserType?.Name, ParameterName, Dimension);

    /// <summary>
    /// Nested components print through their own ToString. For example, List(Array(Int)) prints
    /// "List&lt;int[]&gt;" and Optional(Real(Dimension.None)) prints
    /// "Optional&lt;real&lt;1&gt;&gt;".
    /// </summary>
    public override string ToString() => Kind switch
    {
        SemanticType.Error => "?",
        SemanticType.Unit => "unit",
        SemanticType.Bool => "bool",
        SemanticType.String => "string",
        SemanticType.Int => "int",
        SemanticType.Long => "long",
        SemanticType.Float => "float",
        SemanticType.Double => "double",
        SemanticType.Decimal => "decimal",
        SemanticType.Float32 => "f32",
        SemanticType.Float64 => "f64",
        SemanticType.Null => "null",
        SemanticType.Type => "Type",
        SemanticType.Real => "real<" + (PreferredUnit?.Symbol ?? Dimension.ToString()) + ">",
        SemanticType.Array => ElementType + "[]",
        SemanticType.List => "List<" + ElementType + ">",
        SemanticType.Set => "Set<" + ElementType + ">",
        SemanticType.Stream => "Stream<" + ElementType + ">",
        SemanticType.Range => "Range<" + ElementType + ">",
        SemanticType.View => "view<" + ElementType + ">",
        SemanticType.Task => ElementType is null || ElementType.Kind == SemanticType.Unit ? "Task" : "Task<" + ElementType + ">",
        SemanticType.Optional => "Optional<" + ElementType + ">",
        SemanticType.Result => "Result<" + string.Join(", ", ElementTypes) + ">",
        SemanticType.Tuple or SemanticType.ValueTuple => "(" + string.Join(", ", ElementTypes) + ")",
        SemanticType.Vector => "Vector<" + ElementType + ">",
        SemanticType.Matrix => "Matrix<" + ElementType + ">",
        SemanticType.Tensor => "Tensor<" + ElementType + ">",
        SemanticType.Delegate => "function(" + string.Join(", ", ElementTypes) + ") -> " + ElementType,
        SemanticType.UserType => UserType!.Name + (TypeArguments.Count > 0 ? "<" + string.Join(", ", TypeArguments) + ">" : ""),
        SemanticType.TypeParameter => ParameterName,
        _ => Kind.ToString(),
    };
}
