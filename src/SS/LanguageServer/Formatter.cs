/*
 * Re-indents brace-delimited source text. Format is a single pass that tracks a depth counter
 * across lines.
 */
namespace SS.LanguageServer;

// Deterministic indentation formatter for brace blocks.
internal sealed class Formatter
{
    internal static string Format(string source, int initialIndent = 0)
    {
        string[] lines = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        string[] result = new string[lines.Length]; int indent = initialIndent;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0) { result[i] = string.Empty; continue; }
            // A line starting with '}' is outdented before it is written, and one ending with '{'
            // indents the lines after it. For example, "} else {" at depth 1 is written at depth 0
            // and leaves the depth at 1. The depth never drops below zero.
            if (line.StartsWith('}')) indent = Math.Max(0, indent - 1);
            result[i] = new string(' ', indent * 4) + line;
            if (line.EndsWith('{')) indent++;
        }
        return string.Join('\n', result);
    }
}
