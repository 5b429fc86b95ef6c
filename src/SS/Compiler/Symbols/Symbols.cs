/*
 * Symbols the binder creates. Within one SemanticResult every declared function and type is one
 * shared instance, compared by reference. User types are filled in while binding (members are
 * added after the type symbol exists, so that members can refer to their own type).
 */
namespace SS.Compiler;

public enum AccessModifier { Public, Private }

public enum UserTypeKind { Class, Struct, Record, Interface, Enum, Union }

public enum ExtensionMemberKind
{
    None, ExtensionMethod, ExtensionProperty, ExtensionPropertySetter, ExtensionIndexer, ExtensionIndexerSetter, StaticMethod, StaticProperty,
}

public sealed class VariableSymbol(string name, TypeSymbol resolvedType, SourceSpan declarationSpan, bool isReadOnly = false)
{
    /// <summary>
    /// The identifier as written; compiler-made variables start with '&lt;'.
    /// </summary>
    public string Name { get; } = name;
    public TypeSymbol ResolvedType { get; } = resolvedType;
    /// <summary>
    /// The span of the declared name.
    /// </summary>
    public SourceSpan DeclarationSpan { get; } = declarationSpan;
    /// <summary>
    /// Bound once (let, const, readonly, parameters of ...).
    /// </summary>
    public bool IsReadOnly { get; } = isReadOnly;
    public override string ToString() => Name;
}

public sealed class FunctionSymbol(string name, IReadOnlyList<VariableSymbol> parameters, TypeSymbol returnType, SourceSpan declarationSpan)
{
    /// <summary>
    /// Free function: its name. Member of a type: "Type.Member". Receiver-style free function:
    /// "Type_member".
    /// </summary>
    public string Name { get; } = name;
    /// <summary>
    /// For methods and extensions, [0] is the receiver.
    /// </summary>
    public IReadOnlyList<VariableSymbol> Parameters { get; } = parameters;
    public TypeSymbol ReturnType { get; set; } = returnType;
    public SourceSpan DeclarationSpan { get; } = declarationSpan;
    public UserTypeSymbol? DeclaringType { get; init; }
    public bool IsExternal { get; init; }
    public bool IsExtension { get; init; }
    /// <summary>
    /// Type parameter name to constraint ("any", "numeric", "value", "reference").
    /// </summary>
    public IReadOnlyDictionary<string, string> TypeParameters { get; init; } = new Dictionary<string, string>();
    public ExtensionMemberKind ExtensionMemberKind { get; init; }
    /// <summary>
    /// The property or indexer name of an extension property or accessor.
    /// </summary>
    public string? ExtensionMemberName { get; init; }
    public bool IsConstructor { get; init; }
    public bool IsStatic { get; init; }
    public bool IsOverride { get; init; }
    public AccessModifier Access { get; init; } = AccessModifier.Public;
    public override string ToString() => Name;
}

/// <summary>
/// A stored member of a user type: a field, an auto-property or an event.
/// </summary>
public abstract class MemberSymbol(string name, TypeSymbol type, UserTypeSymbol declaringType, SourceSpan declarationSpan)
{
    public string Name { get; } = name;
    public TypeSymbol Type { get; } = type;
    public UserTypeSymbol DeclaringType { get; } = declaringType;
    public SourceSpan DeclarationSpan { get; } = declarationSpan;
    public bool IsStatic { get; init; }
    /// <summary>
    /// The value given in the declaration; null means the type's default value.
    /// </summary>
    public BoundExpression? Initializer { get; set; }
    public override string ToString() => Name;
}

public sealed class FieldSymbol(string name, TypeSymbol type, UserTypeSymbol declaringType, SourceSpan declarationSpan) : MemberSymbol(name, type, declaringType, declarationSpan)
{
    public bool IsMutable { get; init; }
    public bool IsReadOnly { get; init; }
    public AccessModifier Access { get; init; } = AccessModifier.Private;
}

public sealed class PropertySymbol(string name, TypeSymbol type, UserTypeSymbol declaringType, SourceSpan declarationSpan) : MemberSymbol(name, type, declaringType, declarationSpan)
{
    public AccessModifier GetterAccess { get; init; } = AccessModifier.Public;
    /// <summary>
    /// Null when the property has no setter.
    /// </summary>
    public AccessModifier? SetterAccess { get; init; }
}

public sealed class EventSymbol(string name, TypeSymbol type, UserTypeSymbol declaringType, SourceSpan declarationSpan) : MemberSymbol(name, type, declaringType, declarationSpan)
{
    public AccessModifier Access { get; init; } = AccessModifier.Public;
}

/// <summary>
/// An indexer `T this[I index] { get => ...; set => ... }`; its accessors are functions of the
/// type.
/// </summary>
public sealed class IndexerSymbol(TypeSymbol indexType, TypeSymbol valueType, SourceSpan declarationSpan, FunctionSymbol getter, FunctionSymbol? setter)
{
    public TypeSymbol IndexType { get; } = indexType;
    public TypeSymbol ValueType { get; } = valueType;
    public SourceSpan DeclarationSpan { get; } = declarationSpan;
    public FunctionSymbol Getter { get; } = getter;
    public FunctionSymbol? Setter { get; } = setter;
    public AccessModifier Access { get; init; } = AccessModifier.Public;
}

public sealed class InterfaceMemberSymbol(string name, IReadOnlyList<TypeSymbol> parameterTypes, TypeSymbol returnType, UserTypeSymbol declaringType, SourceSpan declarationSpan)
{
    public string Name { get; } = name;
    public IReadOnlyList<TypeSymbol> ParameterTypes { get; } = parameterTypes;
    public TypeSymbol ReturnType { get; } = returnType;
    public UserTypeSymbol DeclaringType { get; } = declaringType;
    public SourceSpan DeclarationSpan { get; } = declarationSpan;
    public AccessModifier Access => AccessModifier.Public;
    public override string ToString() => Name;
}

public sealed class UserTypeSymbol(string name, UserTypeKind kind, SourceSpan declarationSpan)
{
    public string Name { get; } = name;
    public UserTypeKind Kind { get; } = kind;
    public SourceSpan DeclarationSpan { get; } = declarationSpan;
    public bool IsExported { get; set; }
    /// <summary>
    /// Type parameter name to constraint, in declared order.
    /// </summary>
    public IReadOnlyDictionary<string, string> TypeParameters { get; set; } = new Dictionary<string, string>();
    public UserTypeSymbol? BaseType { get; set; }
    public IReadOnlyList<TypeSymbol> Interfaces { get; set; } = [];
    /// <summary>
    /// An interface's own members.
    /// </summary>
    public IReadOnlyList<InterfaceMemberSymbol> Members { get; set; } = [];
    public List<FieldSymbol> Fields { get; } = [];
    public List<PropertySymbol> Properties { get; } = [];
    public List<EventSymbol> Events { get; } = [];
    public List<IndexerSymbol> Indexers { get; } = [];
    /// <summary>
    /// Own methods, constructors and indexer accessors.
    /// </summary>
    public List<FunctionSymbol> Methods { get; } = [];
    public IReadOnlyList<string> EnumMembers { get; set; } = [];

    private IEnumerable<UserTypeSymbol> Chain()
    {
        for (var type = this; type is not null; type = type.BaseType) yield return type;
    }

    /// <summary>
    /// Own members first, then inherited ones (all five lists).
    /// </summary>
    public IEnumerable<FieldSymbol> AllFields => Chain().SelectMany(type => type.Fields);
    public IEnumerable<PropertySymbol> AllProperties => Chain().SelectMany(type => type.Properties);
    public IEnumerable<EventSymbol> AllEvents => Chain().SelectMany(type => type.Events);
    public IEnumerable<IndexerSymbol> AllIndexers => Chain().SelectMany(type => type.Indexers);
    /// <summary>
    /// Own methods first, then inherited ones that no own method overrides.
    /// </summary>
    public IEnumerable<FunctionSymbol> AllMethods => Chain().SelectMany(type => type.Methods)
        .GroupBy(method => (method.IsConstructor, Simple: method.Name[(method.DeclaringType?.Name.Length + 1 ?? 0)..]))
        .Select(group => group.First());

    /// <summary>
    /// True when this type is `other` or derives from it or implements it.
    /// </summary>
    public bool IsAssignableTo(UserTypeSymbol other) =>
        Chain().Any(type => ReferenceEquals(type, other) || type.Interfaces.Any(item => item.UserType is { } face && face.IsAssignableTo(other)));

    public override string ToString() => Name;
}
