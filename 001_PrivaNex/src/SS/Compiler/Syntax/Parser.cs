// STUB
namespace SS.Compiler;
public sealed record ParseResult(CompilationUnitSyntax Root, IReadOnlyList<Diagnostic> Diagnostics);
public sealed class Parser(LexResult lexResult)
{
    public ParseResult Parse() => throw new NotImplementedException();
}
