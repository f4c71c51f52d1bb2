/*
 * Runs a line-based JSON request and reply loop over stdin and stdout, sending each request's
 * command to a handler that queries a script index. An index_scripts request must come first: it
 * builds the ScriptIndexer and CallChainTracer that the other handlers share through the top-level
 * locals, and until then those handlers reply with an error. Each handler reads string arguments
 * from the request's args object and serializes its result with the shared options. The loop wraps
 * that result, or a thrown exception's message, in a reply that carries the request id, and it
 * ends when stdin closes.
 */
using DravaLix.Sidecar.Parsing;
using DravaLix.Sidecar.Models;

// The naming policy renames properties of handler result objects, and unindented output keeps each
// reply on a single stdout line, as the line-per-message loop needs.
var options = new System.Text.Json.JsonSerializerOptions
{
    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
    WriteIndented = false,
};

// Both stay null until a successful index_scripts, which receives them by ref so it can replace
// them.
ScriptIndexer? indexer = null;
CallChainTracer? tracer = null;

// JSON command loop — read commands from stdin, write responses to stdout
while (true)
{
    var line = Console.ReadLine();
    // Null means stdin has closed, so the loop exits and the program ends.
    if (line is null)
        break;

    System.Text.Json.Nodes.JsonObject? request;
    try
    {
        request = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonObject>(line, options);
    }
    catch
    {
        // A malformed line gets no reply at all, not even an error reply.
        continue; // skip malformed lines
    }

    // A line holding the JSON literal null deserializes to null and is skipped silently in the
    // same way.
    if (request is null) continue;

    // A missing id becomes an empty string, so the reply still carries an id field, just an
    // unmatched one. A non-string id or command is read as its text, so it cannot throw here.
    var id = request["id"]?.ToString() ?? "";
    var command = request["command"]?.ToString() ?? "";
    // A missing or non-object args becomes an empty object, so handlers report a missing argument
    // instead of failing on null.
    var commandArgs = request["args"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();

    try
    {
        // The null-forgiving operators only silence warnings; if nothing is indexed, each
        // handler's EnsureIndexed throws and the catch below turns that into an error reply.
        System.Text.Json.Nodes.JsonNode result = command switch
        {
            "index_scripts" => HandleIndexScripts(commandArgs, ref indexer, ref tracer, options),
            "get_class" => HandleGetClass(commandArgs, indexer!, options),
            "trace_method" => HandleTraceMethod(commandArgs, indexer!, tracer!, options),
            "extract_gump" => HandleExtractGump(commandArgs, indexer!, options),
            "search" => HandleSearch(commandArgs, indexer!, options),
            _ => throw new InvalidOperationException($"Unknown command: {command}"),
        };

        WriteResponse(id, ok: true, data: result, error: null, opts: options);
    }
    catch (Exception ex)
    {
        // Only the exception message is sent, whether it comes from a missing argument, an unknown
        // command or a class that was not found.
        WriteResponse(id, ok: false, data: null, error: ex.Message, opts: options);
    }
}

// ── Command Handlers ────────────────────────────────

static System.Text.Json.Nodes.JsonNode HandleIndexScripts(
    System.Text.Json.Nodes.JsonObject args,
    ref ScriptIndexer? indexer,
    ref CallChainTracer? tracer,
    System.Text.Json.JsonSerializerOptions options)
{
    // GetValue<string> throws when path is present but not a JSON string, for example a number,
    // and that also becomes an error reply.
    var path = args["path"]?.GetValue<string>()
        ?? throw new ArgumentException("Missing 'path' argument");

    // Each successful index_scripts call replaces both the indexer and the tracer, so a later
    // command sees only the most recent directory. If IndexDirectory throws, both are left as
    // they were.
    var newIndexer = new ScriptIndexer();
    var result = newIndexer.IndexDirectory(path);
    // The null check throws before tracer is assigned, so a missing compilation also leaves the
    // previous pair in place.
    tracer = new CallChainTracer(newIndexer.Compilation
        ?? throw new InvalidOperationException("Compilation not available after indexing"));
    indexer = newIndexer;

    return System.Text.Json.JsonSerializer.SerializeToNode(result, options)!;
}

static System.Text.Json.Nodes.JsonNode HandleGetClass(
    System.Text.Json.Nodes.JsonObject args,
    ScriptIndexer indexer,
    System.Text.Json.JsonSerializerOptions options)
{
    EnsureIndexed(indexer);

    var className = args["class"]?.GetValue<string>()
        ?? throw new ArgumentException("Missing 'class' argument");

    // A null from GetClass is turned into KeyNotFoundException, so the reply carries a readable
    // not-found message.
    var result = indexer.GetClass(className)
        ?? throw new System.Collections.Generic.KeyNotFoundException($"Class '{className}' not found in index");

    return System.Text.Json.JsonSerializer.SerializeToNode(result, options)!;
}

static System.Text.Json.Nodes.JsonNode HandleTraceMethod(
    System.Text.Json.Nodes.JsonObject args,
    ScriptIndexer indexer,
    CallChainTracer tracer,
    System.Text.Json.JsonSerializerOptions options)
{
    EnsureIndexed(indexer);

    if (tracer is null)
        throw new InvalidOperationException("Tracer not initialized — send index_scripts first");

    var className = args["class"]?.GetValue<string>()
        ?? throw new ArgumentException("Missing 'class' argument");
    var methodName = args["method"]?.GetValue<string>()
        ?? throw new ArgumentException("Missing 'method' argument");

    var result = tracer.TraceMethod(className, methodName);
    return System.Text.Json.JsonSerializer.SerializeToNode(result, options)!;
}

static System.Text.Json.Nodes.JsonNode HandleExtractGump(
    System.Text.Json.Nodes.JsonObject args,
    ScriptIndexer indexer,
    System.Text.Json.JsonSerializerOptions options)
{
    EnsureIndexed(indexer);

    var className = args["class"]?.GetValue<string>()
        ?? throw new ArgumentException("Missing 'class' argument");

    var cls = indexer.GetClass(className)
        ?? throw new System.Collections.Generic.KeyNotFoundException($"Class '{className}' not found in index");

    // This uses the same class lookup as get_class, then hands the class and the indexer's
    // compilation to the extractor.
    var result = GumpExtractor.Extract(cls, indexer.Compilation);
    return System.Text.Json.JsonSerializer.SerializeToNode(result, options)!;
}

static System.Text.Json.Nodes.JsonNode HandleSearch(
    System.Text.Json.Nodes.JsonObject args,
    ScriptIndexer indexer,
    System.Text.Json.JsonSerializerOptions options)
{
    EnsureIndexed(indexer);

    var query = args["query"]?.GetValue<string>()
        ?? throw new ArgumentException("Missing 'query' argument");

    var results = indexer.Search(query);
    return System.Text.Json.JsonSerializer.SerializeToNode(results, options)!;
}

// The parameter is typed non-nullable, but callers pass null-forgiven values, so this runtime
// check is what catches the unindexed state.
static void EnsureIndexed(ScriptIndexer indexer)
{
    if (indexer is null)
        throw new InvalidOperationException("Scripts not indexed — send index_scripts first");
}

// ── Response Writer ─────────────────────────────────

static void WriteResponse(string id, bool ok, System.Text.Json.Nodes.JsonNode? data, string? error, System.Text.Json.JsonSerializerOptions opts)
{
    var wrapper = new System.Text.Json.Nodes.JsonObject
    {
        ["id"] = id,
        ["ok"] = ok,
    };

    // A success gives {"id":"7","ok":true,"data":{...}}. A success with null data leaves out data,
    // and a failure with a null message gets error "Unknown error".
    if (ok && data is not null)
        wrapper["data"] = data;
    else if (!ok)
        wrapper["error"] = error ?? "Unknown error";

    Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(wrapper, opts));
    // Flushing pushes each reply to the reading process at once instead of waiting for the output
    // buffer to fill.
    Console.Out.Flush();
}
