/*
 * Stands in for the host of the engine. The real host is a browser page that loads the engine's
 * WebAssembly build and passes each request to EngineRunner.ExecuteJson (a browser run) or to
 * LanguageServiceRunner.ExecuteJson (an editor request). This program does only that part: it
 * reads one JSON request from standard input, hands it to the runner its argument names
 * ("browser-run" or "language-service") and prints the JSON result.
 */
using PrivaNex.Engine;

string request = Console.In.ReadToEnd();
try
{
    string result = args.FirstOrDefault() switch
    {
        "browser-run" => EngineRunner.ExecuteJson(request),
        "language-service" => LanguageServiceRunner.ExecuteJson(request),
        _ => throw new ArgumentException("Usage: HostExample browser-run|language-service < request.json"),
    };
    Console.Out.Write(result);
    return 0;
}
catch (Exception error)
{
    // The language service rejects an invalid request by throwing; the page would show the message.
    Console.Error.WriteLine(error.Message);
    return 1;
}
