/*
 * Runs the program's entry point inside the test process against a sample scripts folder. It
 * checks the replies to index_scripts, get_class, search, trace_method and extract_gump, and the
 * error replies. Run swaps Console input and output only for the length of one call. Data puts the
 * index request first so that the command after it has an index to use. Find and Descend search
 * the trace_method node tree depth-first, in pre-order.
 */
using System.Text.Json.Nodes;
using DravaLix.Sidecar.Parsing;
using Xunit;

namespace DravaLix.Sidecar.Tests;

/// <summary>
/// Drives the program as its caller does: request lines on standard input, one reply line each on
/// standard output. All tests stay in this class because they redirect the process's Console.
/// </summary>
public class CommandLoopTests
{
    /// <summary>
    /// The three index tests expect exactly three classes in three files from this folder.
    /// </summary>
    private static readonly string Scripts = Path.Combine(AppContext.BaseDirectory, "scripts");
    /// <summary>
    /// Built with JsonObject, so the folder path is JSON-escaped (for example Windows backslashes);
    /// its id is "0".
    /// </summary>
    private static readonly string IndexLine =
        new JsonObject { ["id"] = "0", ["command"] = "index_scripts", ["args"] = new JsonObject { ["path"] = Scripts } }
            .ToJsonString();

    /// <summary>
    /// Blank output lines are dropped, and every other line must parse as a JSON object or
    /// JsonNode.Parse throws.
    /// </summary>
    private static List<JsonObject> Run(params string[] lines)
    {
        // Saved so the finally block can restore them even when the entry point throws; otherwise
        // later tests would keep using the redirected streams.
        var input = Console.In;
        var output = Console.Out;
        var written = new StringWriter();
        try
        {
            // Because the lines are joined with \n, the last request has no trailing newline and
            // must still be read.
            Console.SetIn(new StringReader(string.Join("\n", lines)));
            Console.SetOut(written);
            // Invoke wraps any exception thrown by the entry point in a TargetInvocationException.
            typeof(ScriptIndexer).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]);
        }
        finally
        {
            Console.SetIn(input);
            Console.SetOut(output);
        }
        // A trailing \r from Windows line endings is JSON whitespace, so Parse still accepts each
        // line.
        return written.ToString()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonNode.Parse(l)!.AsObject())
            .ToList();
    }

    /// <summary>
    /// The id and command are inserted unescaped and args as raw JSON text, e.g.
    /// ("1","search","{\"query\":\"x\"}") gives {"id":"1","command":"search","args":{"query":"x"}}.
    /// </summary>
    private static string Request(string id, string command, string args) =>
        $$"""{"id":"{{id}}","command":"{{command}}","args":{{args}}}""";

    // After index_scripts, runs one request and returns its data.
    private static JsonNode Data(string command, string args)
    {
        // Reply [0] answers the index request and reply [1] answers this request.
        var reply = Run(IndexLine, Request("1", command, args))[1];
        // The whole reply is the failure message, so an error text shows up in the test output.
        Assert.True((bool)reply["ok"]!, reply.ToJsonString());
        return reply["data"]!;
    }

    /// <summary>
    /// First throws when no node matches, which fails the test.
    /// </summary>
    private static JsonObject Find(JsonNode node, string type, string? label = null) =>
        Descend(node).First(n => (string)n["type"]! == type && (label is null || (string)n["label"]! == label));

    /// <summary>
    /// Every node, leaves included, must carry a children array, or the ! dereference throws.
    /// </summary>
    private static IEnumerable<JsonObject> Descend(JsonNode node) =>
        new[] { node.AsObject() }.Concat(node["children"]!.AsArray().SelectMany(c => Descend(c!)));

    [Fact]
    public void IndexScriptsCountsTheSampleClassesAndFiles()
    {
        var reply = Run(IndexLine).Single();

        Assert.Equal("0", (string)reply["id"]!);
        Assert.True((bool)reply["ok"]!);
        Assert.Equal(3, (int)reply["data"]!["class_count"]!);
        Assert.Equal(3, (int)reply["data"]!["file_count"]!);
        // The order is compared exactly, so this pins the order in which classes are listed.
        Assert.Equal(["WelcomeGump", "MagicStone", "TownCrier"],
            reply["data"]!["classes"]!.AsArray().Select(c => (string)c!["name"]!));
    }

    [Fact]
    public void IndexScriptsTagsGumpsMobilesAndItemsByTheirBaseChain()
    {
        var classes = Run(IndexLine).Single()["data"]!["classes"]!.AsArray()
            .ToDictionary(c => (string)c!["name"]!, c => c!);

        // Joins the true flags in a fixed order, so "is_gump" means that flag alone is set.
        string Tags(string name) => string.Join(",",
            new[] { "is_gump", "is_mobile", "is_item" }.Where(t => (bool)classes[name][t]!));
        Assert.Equal("is_gump", Tags("WelcomeGump"));
        Assert.Equal("is_mobile", Tags("TownCrier"));
        Assert.Equal("is_item", Tags("MagicStone"));
    }

    [Fact]
    public void GetClassAnswersMembersOfAClassNamedInAnyCase()
    {
        // A lower-case name still finds MagicStone.
        var data = Data("get_class", """{"class":"magicstone"}""");

        Assert.Equal("MagicStone", (string)data["name"]!);
        Assert.Equal("Item", (string)data["base_class"]!);
        Assert.Equal("Charges", (string)data["properties"]![0]!["name"]!);
        var greet = data["methods"]!.AsArray().Single(m => (string)m!["name"]! == "Greet")!;
        Assert.True((bool)greet["sends_gump"]!);
        Assert.Equal("WelcomeGump", (string)greet["gump_type"]!);
    }

    [Fact]
    public void SearchMatchesClassNamesNamespacesAndMethodNames()
    {
        string Names(string query) => string.Join(",",
            Data("search", $$"""{"query":"{{query}}"}""").AsArray().Select(c => (string)c!["name"]!));

        // "greet" matches only through MagicStone's Greet method, and "server.mobiles" matches
        // TownCrier's namespace regardless of case. An unmatched query gives an empty array, which
        // joins to "".
        Assert.Equal("MagicStone", Names("greet"));
        Assert.Equal("TownCrier", Names("server.mobiles"));
        Assert.Equal("", Names("nothing-like-this"));
    }

    [Fact]
    public void TraceMethodFollowsIfElseBranchesAndInlinesIndexedCalls()
    {
        var trace = Data("trace_method", """{"class":"MagicStone","method":"OnDoubleClick"}""");

        Assert.Equal("MagicStone.OnDoubleClick", (string)trace["label"]!);
        var condition = Find(trace, "condition");
        Assert.Equal("if (from.Young)", (string)condition["label"]!);
        Assert.Equal("Young", (string)condition["fake_input_key"]!);
        // Greet is inlined, so its gump_send appears under its method_call node.
        var greet = Find(Find(condition, "branch_true"), "method_call", "Greet");
        var send = Find(greet, "gump_send");
        Assert.Equal("WelcomeGump", (string)send["gump_class"]!);
        // A call on another object keeps its receiver in the label.
        Find(Find(condition, "branch_false"), "method_call", "from.SendMessage");
    }

    [Fact]
    public void TraceMethodKeepsOnlySwitchSectionsThatTraceToSomething()
    {
        var trace = Data("trace_method", """{"class":"WelcomeGump","method":"OnResponse"}""");

        var sw = Find(trace, "condition");
        Assert.Equal("switch (info.ButtonID)", (string)sw["label"]!);
        Assert.Equal("ButtonID", (string)sw["fake_input_key"]!);
        // Single holds only because case 0 just breaks and its section is dropped.
        var section = sw["children"]!.AsArray().Single()!;
        Assert.Equal("case 1:", (string)section["label"]!);
        Assert.Equal("WelcomeGump", (string)Find(section, "gump_send")["gump_class"]!);
    }

    [Fact]
    public void TraceMethodTracesAnExpressionBody()
    {
        var trace = Data("trace_method", """{"class":"MagicStone","method":"Quick"}""");

        // Quick has only an => body, yet its SendGump is still traced.
        Assert.Equal("WelcomeGump", (string)Find(trace, "gump_send")["gump_class"]!);
    }

    [Fact]
    public void ExtractGumpListsTheAddCallsOfTheFirstConstructor()
    {
        var layout = Data("extract_gump", """{"class":"welcomegump"}""");

        Assert.Equal("WelcomeGump", (string)layout["class_name"]!);
        var elements = layout["elements"]!.AsArray();
        // Both AddButton and AddHtml are listed although only one runs for a given mobile, because
        // every Add call in the constructor is taken in source order; CloseGump is not, being a
        // member call.
        Assert.Equal(["AddPage", "AddBackground", "AddLabel", "AddButton", "AddHtml"],
            elements.Select(e => (string)e!["type"]!));
        // Arguments come back as their source texts, so numbers are strings.
        Assert.Equal(["0", "0", "300", "200", "9270"], elements[1]!["args"]!.AsArray().Select(a => (string)a!));
        // MagicStone declares no constructor, so its layout is empty rather than an error.
        Assert.Empty(Data("extract_gump", """{"class":"MagicStone"}""")["elements"]!.AsArray());
    }

    [Fact]
    public void ErrorsAnswerOkFalseAndTheLoopGoesOn()
    {
        // The order matters: get_class runs before any index and fails, the bad path fails next,
        // and IndexLine then succeeds so the later requests reach their own checks.
        var replies = Run(
            Request("1", "get_class", """{"class":"MagicStone"}"""),
            Request("2", "index_scripts", """{"path":"/no/such/folder"}"""),
            IndexLine,
            Request("3", "no_such_command", "{}"),
            Request("4", "trace_method", """{"class":"MagicStone"}"""),
            "this is not json",
            Request("5", "get_class", """{"class":"Nobody"}"""),
            """{"id":6,"command":"no_such_command"}""");

        // The non-JSON line gets no reply, so there are seven replies for eight lines; the numeric
        // id 6 comes back as the string "6".
        Assert.Equal(["1", "2", "0", "3", "4", "5", "6"], replies.Select(r => (string)r["id"]!));
        Assert.Equal(["0"], replies.Where(r => (bool)r["ok"]!).Select(r => (string)r["id"]!));
        Assert.Contains("send index_scripts first", (string)replies[0]["error"]!);
        Assert.Contains("/no/such/folder", (string)replies[1]["error"]!);
        Assert.Equal("Unknown command: no_such_command", (string)replies[3]["error"]!);
        // A missing argument is reported by its name.
        Assert.Equal("Missing 'method' argument", (string)replies[4]["error"]!);
        Assert.Equal("Class 'Nobody' not found in index", (string)replies[5]["error"]!);
    }
}
