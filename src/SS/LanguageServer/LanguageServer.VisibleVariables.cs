/*
 * Lists the variables visible at a cursor offset by walking statements in source order. It yields
 * each declaration that starts before the offset, and recurses only into a function body, block or
 * resource scope whose span contains the offset. Results are produced lazily, outer names before
 * inner ones, with no removal of duplicate or shadowed names.
 */
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    private static IEnumerable<VariableSymbol> VisibleVariables(IEnumerable<BoundStatement> statements, int offset)
    {
        foreach (BoundStatement statement in statements)
        {
            // The strict less-than leaves out a declaration starting exactly at the cursor, so
            // offset 10 skips a declaration starting at 10.
            if (statement is BoundVariableDeclaration declaration && declaration.Variable.DeclarationSpan.Start.Offset < offset)
                yield return declaration.Variable;
            if (statement is BoundDestructuringDeclaration destructuring)
                foreach (BoundVariableDeclaration part in destructuring.Declarations.Where(item => item.Variable.DeclarationSpan.Start.Offset < offset))
                    yield return part.Variable;
            // Containment is inclusive at both ends, so a cursor on the body's last offset still
            // sees the parameters and body locals.
            if (statement is BoundFunctionDeclaration function && offset >= function.Body.Span.Start.Offset && offset <= function.Body.Span.End.Offset)
            {
                foreach (VariableSymbol parameter in function.Function.Parameters)
                    yield return parameter;
                foreach (VariableSymbol variable in VisibleVariables(function.Body.Statements, offset))
                    yield return variable;
            }
            else if (statement is BoundBlock block && offset >= block.Span.Start.Offset && offset <= block.Span.End.Offset)
                foreach (VariableSymbol variable in VisibleVariables(block.Statements, offset))
                    yield return variable;
            else if (statement is BoundResourceScope resource && offset >= resource.Span.Start.Offset && offset <= resource.Span.End.Offset)
            {
                // The resource variable is yielded whenever the cursor is inside the scope, with
                // no check of its declaration offset.
                yield return resource.Declaration.Variable;
                foreach (VariableSymbol variable in VisibleVariables(resource.Body.Statements, offset))
                    yield return variable;
            }
        }
    }
}
