// STUB
namespace SS.Compiler;
public sealed class Compilation(string text, CompilationOptions? options = null)
{
    public SemanticResult Analyze() => throw new NotImplementedException();
}
public sealed class ProjectCompilation(IEnumerable<SourceDocument> documents, string entry, CompilationOptions? options = null)
{
    public SemanticResult Analyze() => throw new NotImplementedException();
}
