/*
 * Reads one JSON request from standard input, sends it to execution or analysis, and writes the
 * result or the error text out.
 */
using System.Text;
using System.Text.Json;
using PrivaNex.Engine;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        try
        {
            // No byte-order mark is written, and invalid bytes throw, landing in the catch.
            Console.InputEncoding = new UTF8Encoding(false, true);
            Console.OutputEncoding = new UTF8Encoding(false, true);
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false, true)) { AutoFlush = true });

            var input = await Console.In.ReadToEndAsync();
            using var document = JsonDocument.Parse(input);
            // Only the presence of budget decides the route; a non-object root throws here.
            var json = document.RootElement.TryGetProperty("budget", out _)
                ? NativeEngineRunner.ExecuteJson(input)
                : EngineRunner.AnalyzeJson(input);
            Console.Out.Write(json);
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.Write(error.Message);
            return 1;
        }
    }
}
