// STUB
namespace SS.Compiler;
public sealed class Lexer(string text, string? sourceName = null)
{
    public LexResult Lex() => throw new NotImplementedException();
}
