// STUB
namespace SS.Compiler;
public static class StandardLibrary
{
    public static IEnumerable<StandardApi> PreludeFunctions => throw new NotImplementedException();
    public static IEnumerable<StandardApi> MathFunctions => throw new NotImplementedException();
    public static IEnumerable<string> Namespaces => throw new NotImplementedException();
    public static IEnumerable<StandardApi> Members(string ns) => throw new NotImplementedException();
    public static StandardApi ConstantApi(StandardConstant constant) => throw new NotImplementedException();
    public static bool TryGetPreludeFunction(string name, out StandardApi api) => throw new NotImplementedException();
    public static bool TryGetMathFunction(string name, out StandardApi api) => throw new NotImplementedException();
    public static bool IsLibraryMember(FunctionSymbol function, out StandardApi? api) => throw new NotImplementedException();
    public static IEnumerable<StandardApi> CollectionMembers(TypeSymbol receiver) => throw new NotImplementedException();
}
public static class StandardConstants
{
    public static IEnumerable<StandardConstant> All => throw new NotImplementedException();
    public static bool TryGetPrelude(string name, out StandardConstant constant) => throw new NotImplementedException();
}
public static class Units
{
    /// <summary>Looks up a built-in unit symbol (m, km, s, N, ...).</summary>
    public static bool TryGet(string symbol, out UnitSymbol unit) => throw new NotImplementedException();
}
