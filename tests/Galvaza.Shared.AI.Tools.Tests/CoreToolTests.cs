/*
 * Checks the general tools by passing each tool's Run a JSON argument string and comparing the
 * string it returns, either as text or after TestSupport's Node parses it into a JSON node.
 * Failures are expected as returned strings beginning with "Error", matched by prefix rather than
 * caught as exceptions. The poker, blackjack and Roman numeral helpers are also called directly,
 * on hands that Parse builds from two-character card codes. FreePort picks the port for the local
 * HttpListener in the network test and is shared with the e-mail tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Tools.Bag;
using Galvaza.Shared.AI.Tools.Cards;
using Galvaza.Shared.AI.Tools.Environment;
using Galvaza.Shared.AI.Tools.Files;
using Galvaza.Shared.AI.Tools.Generic;
using Galvaza.Shared.AI.Tools.Json;
using Galvaza.Shared.AI.Tools.List;
using Galvaza.Shared.AI.Tools.Network;
using Galvaza.Shared.AI.Tools.User;
using Galvaza.Shared.Cards;
using Galvaza.Shared.Cards.Blackjack;
using Galvaza.Shared.Roman;
using static Galvaza.Shared.AI.Tools.Tests.TestSupport;

namespace Galvaza.Shared.AI.Tools.Tests;

public class CoreToolTests
{
    [Fact]
    public async Task FileTools_WriteAppendReadSearchAndInfo()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, "sub", "notes.txt");
        var args = new JsonObject { ["path"] = path };

        // Extra arguments are added by replacing the closing brace of {"path":...} with more
        // properties. The C# "\\n" becomes the JSON escape \n, so the first write leaves alpha and
        // beta on two lines, and the append adds gamma as a third line in a folder the writer must
        // create.
        Assert.StartsWith("Successfully wrote", await new FileWriterTool().Run(args.ToJsonString().Replace("}", ",\"content\":\"alpha\\nbeta\\n\"}")));
        Assert.StartsWith("Successfully appended", await new FileWriterTool().Run(args.ToJsonString().Replace("}", ",\"content\":\"gamma\\n\",\"append\":true}")));

        // The reader numbers lines from 1 as "N: text\n", and both startLine and endLine are
        // included, so 2 to 3 returns beta and gamma.
        Assert.Equal("1: alpha\n2: beta\n3: gamma\n", await new FileReaderTool().Run(args.ToJsonString()));
        Assert.Equal("2: beta\n3: gamma\n", await new FileReaderTool().Run(args.ToJsonString().Replace("}", ",\"startLine\":2,\"endLine\":3}")));
        Assert.StartsWith("Error: Missing required argument 'path'", await new FileReaderTool().Run("{}"));

        var search = new FileSearchTool();
        // notes.txt sits in dir/sub, so finding it from dir means search is expected to look into
        // subfolders.
        var found = Node(await search.Run(new JsonObject { ["action"] = "search", ["directory"] = dir, ["pattern"] = "*.txt" }.ToJsonString())).AsArray();
        Assert.Equal("notes.txt", Assert.Single(found)!["Name"]!.GetValue<string>());
        // dir holds only the folder sub, and a non-recursive list of it is expected to be empty,
        // so this listing counts no folders.
        Assert.Empty(Node(await search.Run(new JsonObject { ["action"] = "list", ["directory"] = dir, ["recursive"] = false }.ToJsonString())).AsArray());
        var info = Node(await search.Run(new JsonObject { ["action"] = "info", ["filePath"] = path }.ToJsonString()));
        Assert.Equal(3, info["LineCount"]!.GetValue<int>());
        Assert.StartsWith("Error: Directory", await search.Run(new JsonObject { ["action"] = "list", ["directory"] = Path.Combine(dir, "none") }.ToJsonString()));
    }

    [Fact]
    public async Task TextTools_ConvertAndReportErrors()
    {
        var json = new JsonHelperTool();
        Assert.Equal("{\"a\":[1,2]}", await json.Run("""{"action":"minify","json":"{ \"a\" : [1, 2] }"}"""));
        Assert.Contains("\n", await json.Run("""{"action":"format","json":"{\"a\":1}"}"""));
        Assert.Equal("Valid JSON.", await json.Run("""{"action":"validate","json":"[1]"}"""));
        Assert.StartsWith("Error parsing JSON", await json.Run("""{"action":"validate","json":"{oops"}"""));

        var util = new GenericUtilityTool();
        Assert.Equal("aGk=", await util.Run("""{"action":"base64_encode","text":"hi"}"""));
        Assert.Equal("hi", await util.Run("""{"action":"base64_decode","text":"aGk="}"""));
        Assert.Equal("a%20b", await util.Run("""{"action":"url_encode","text":"a b"}"""));
        Assert.Equal("a b", await util.Run("""{"action":"url_decode","text":"a%20b"}"""));
        Assert.Equal("bold", await util.Run("""{"action":"strip_html","text":"<b>bold</b>"}"""));
        // "one two\nx" has 9 characters, counting the newline, 3 words (one, two, x) and 2 lines.
        Assert.Equal("Text Stats: Characters=9, Words=3, Lines=2", await util.Run("""{"action":"stats","text":"one two\nx"}"""));
        Assert.StartsWith("Error executing generic_utility", await util.Run("""{"action":"base64_decode","text":"***"}"""));

        var roman = new RomanNumeralTool();
        // 2026 is MM (2000) + XX (20) + VI (6), and XLIV below reads as XL (40) + IV (4) = 44.
        Assert.Equal("2026 in Roman numerals: MMXXVI", await roman.Run("""{"action":"to_roman","value":"2026"}"""));
        Assert.Equal("Roman numeral 'XLIV' in integer form: 44", await roman.Run("""{"action":"to_integer","value":"XLIV"}"""));
        // 4000 is refused here, as MMMM is in the Roman theory, so the converter's range stops
        // below 4000.
        Assert.StartsWith("Error converting Roman numeral", await roman.Run("""{"action":"to_roman","value":"4000"}"""));
        Assert.StartsWith("Error: 'value'", await roman.Run("""{"action":"to_roman"}"""));

        var list = new ListDataTool();
        // The items are strings read as numbers: the sum is 4+1+3+2 = 10, and with an even count
        // the median is the mean of the middle two of 1, 2, 3, 4, that is 2.5.
        var stats = Node(await list.Run("""{"action":"stats","items":["4","1","3","2"]}"""));
        Assert.Equal(10, stats["sum"]!.GetValue<double>());
        Assert.Equal(2.5, stats["median"]!.GetValue<double>());
        // Dedupe is expected to treat "B" as a repeat of "b" and keep the first occurrences in
        // input order.
        Assert.Equal("[\"b\",\"a\"]", await list.Run("""{"action":"dedupe","items":["b","a","B"]}"""));
        Assert.Equal("[\"a\",\"b\",\"c\"]", await list.Run("""{"action":"sort","items":["c","a","b"]}"""));
        Assert.StartsWith("Error: 'items'", await list.Run("""{"action":"sort"}"""));
    }

    [Fact]
    public async Task BagAndCards_DrawShuffleAndEvaluate()
    {
        var bag = new BagTool();
        // Asking for 5 of 3 items without replacement is expected to return each item once, and
        // the draw order is random, so the test sorts before comparing.
        var drawn = Node(await bag.Run("""{"items":["a","b","c"],"count":5}""")).AsArray().Select(n => n!.GetValue<string>()).ToList();
        Assert.Equal(new[] { "a", "b", "c" }, drawn.Order());
        Assert.Equal(7, Node(await bag.Run("""{"items":["a"],"count":7,"withReplacement":true}""")).AsArray().Count);
        Assert.Equal(new[] { "x", "y" }, Node(await bag.Run("""{"items":["y","x"],"action":"shuffle"}""")).AsArray().Select(n => n!.GetValue<string>()).Order());
        Assert.StartsWith("Error: 'items'", await bag.Run("{}"));

        var cards = new CardsTool();
        // The deck named "t1" persists across these calls: 52 cards, then a draw of 50 leaves 2,
        // all of them distinct, and a later shuffle still reports 2, so shuffling does not put
        // drawn cards back.
        Assert.Contains("Total cards: 52", await cards.Run("""{"action":"create_deck","deckId":"t1"}"""));
        var draw = Node(await cards.Run("""{"action":"draw","deckId":"t1","count":50}"""));
        Assert.Equal(2, draw["remainingCards"]!.GetValue<int>());
        Assert.Equal(50, draw["cards"]!.AsArray().Select(c => c!.GetValue<string>()).Distinct().Count());
        Assert.Contains("Remaining cards: 2", await cards.Run("""{"action":"shuffle","deckId":"t1"}"""));
        Assert.StartsWith("Error: At least 5", await cards.Run("""{"action":"evaluate_poker","deckId":"t1"}"""));

        // Of the six cards, Ten to Ace of Hearts make the best five, a royal flush, and the Two of
        // Clubs is left out.
        var poker = Node(await cards.Run("""{"action":"evaluate_poker","cards":["Ten of Hearts","Jack of Hearts","Queen of Hearts","King of Hearts","Ace of Hearts","Two of Clubs"]}"""));
        Assert.Equal("RoyalFlush", poker["rank"]!.GetValue<string>());
        var blackjack = Node(await cards.Run("""{"action":"evaluate_blackjack","cards":["Ace of Spades","King of Clubs"]}"""));
        Assert.True(blackjack["isBlackjack"]!.GetValue<bool>());
        Assert.StartsWith("Error: 'cards'", await cards.Run("""{"action":"evaluate_blackjack"}"""));
    }

    /// <summary>
    /// Hands of 5 to 7 cards are ranked by their best five. The ace counts low in A-2-3-4-5, but a
    /// run does not wrap past the ace, so Q-K-A-2-3 is only high card. The three pairs in the first
    /// 7-card hand give two pair, and the last hand holds both a heart flush and the straight 3 to
    /// 7, where the flush ranks higher.
    /// </summary>
    [Theory]
    [InlineData("2C 3D 5H 9S JC", PokerHandRank.HighCard)]
    [InlineData("2C 2D 5H 9S JC", PokerHandRank.OnePair)]
    [InlineData("2C 2D 5H 5S JC", PokerHandRank.TwoPair)]
    [InlineData("2C 2D 2H 5S JC", PokerHandRank.ThreeOfAKind)]
    [InlineData("AC 2D 3H 4S 5C", PokerHandRank.Straight)]
    [InlineData("QC KD AH 2S 3C", PokerHandRank.HighCard)]
    [InlineData("2H 7H 5H 9H JH", PokerHandRank.Flush)]
    [InlineData("2C 2D 2H 5S 5C", PokerHandRank.FullHouse)]
    [InlineData("2C 2D 2H 2S 5C", PokerHandRank.FourOfAKind)]
    [InlineData("5S 6S 7S 8S 9S", PokerHandRank.StraightFlush)]
    [InlineData("2C 2D 5H 5S 9S 9C AC", PokerHandRank.TwoPair)]
    [InlineData("2H 3H 4H 5H 9H 6C 7C", PokerHandRank.Flush)]
    public void PokerHandEvaluator_RanksTheBestFive(string hand, PokerHandRank expected)
    {
        Assert.Equal(expected, PokerHandEvaluator.Evaluate(Parse(hand)).Rank);
    }

    [Fact]
    public void PokerHandEvaluator_KeepsTheHighestKickers()
    {
        // The pair of nines keeps the three highest other cards (Ace, King, Four) and drops the
        // Two and Three; ToString writes the rank, a colon, then the five cards by name.
        Assert.Equal("OnePair: Nine of Spades, Nine of Clubs, Ace of Clubs, King of Diamonds, Four of Clubs",
            PokerHandEvaluator.Evaluate(Parse("9S 9C AC KD 2H 3S 4C")).ToString());
    }

    /// <summary>
    /// The columns are total, soft, bust and blackjack. A+6 = 17 soft, but with a Ten added the ace
    /// must count 1, giving 17 hard; A+A+9 = 11+1+9 = 21 soft; K+Q+5 = 25 busts. 21 is a blackjack
    /// only with two cards, so A+J is one and 7+7+7 is not.
    /// </summary>
    [Theory]
    [InlineData("AS 6D", 17, true, false, false)]
    [InlineData("AS 6D TC", 17, false, false, false)]
    [InlineData("AS AD 9C", 21, true, false, false)]
    [InlineData("KS QD 5C", 25, false, true, false)]
    [InlineData("AS JD", 21, true, false, true)]
    [InlineData("7S 7D 7C", 21, false, false, false)]
    public void BlackjackHandEvaluator_CountsAcesSoftOrHard(string hand, int total, bool soft, bool bust, bool blackjack)
    {
        Assert.Equal(new BlackjackHandResult(total, soft, bust, blackjack), BlackjackHandEvaluator.Evaluate(Parse(hand)));
    }

    [Theory]
    [InlineData("IIII")]
    [InlineData("VX")]
    [InlineData("IM")]
    [InlineData("MMMM")]
    [InlineData("ABC")]
    [InlineData("")]
    public void RomanNumeralConverter_RejectsMalformedNumerals(string numeral)
    {
        Assert.Throws<FormatException>(() => RomanNumeralConverter.FromRoman(numeral));
    }

    [Fact]
    public async Task EnvironmentTool_ReadsThisMachine()
    {
        var tool = new EnvironmentTool();
        var info = Node(await tool.Run("""{"action":"system_info"}"""));
        // The results are compared with this process's own view of the machine; free RAM in MB
        // (bytes / (1024 × 1024)) must lie between 1 and one less than the memory the GC reports
        // as available.
        Assert.Equal(System.Environment.ProcessorCount, info["Cores"]!.GetValue<int>());
        Assert.NotEmpty(info["Drives"]!.AsArray());
        Assert.True(info["Ram"]!["UsedPercent"]!.GetValue<int>() > 0);
        Assert.InRange(info["Ram"]!["FreeMB"]!.GetValue<long>(), 1, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024) - 1);
        Assert.Equal($"PATH={System.Environment.GetEnvironmentVariable("PATH")}", await tool.Run("""{"action":"get_variable","variableName":"PATH"}"""));
        Assert.Contains("\"PATH\"", await tool.Run("""{"action":"list_variables"}"""));
        Assert.Equal(Path.GetTempPath(), Node(await tool.Run("""{"action":"special_folders"}"""))["Temp"]!.GetValue<string>());
        Assert.StartsWith("Error: 'variableName'", await tool.Run("""{"action":"get_variable"}"""));
    }

    [Fact]
    public async Task UserQuestionTool_PassesTheQuestionToTheHandler()
    {
        // The handler is given the answer "Red,Blue"; the question, choices, flag and prompt must
        // reach it unchanged, and the answer must come back as two selected choices.
        var handler = new ScriptedUserHandler("Red,Blue");
        var result = Node(await new UserQuestionTool(handler).Run("""{"question":"Colours?","choices":["Red","Green","Blue"],"allowMultipleSelection":true,"promptText":"Why?"}"""));
        var asked = Assert.Single(handler.Asked);
        Assert.Equal(("Colours?", true, "Why?"), (asked.Question, asked.AllowMultipleSelection, asked.PromptText));
        Assert.Equal(new[] { "Red", "Green", "Blue" }, asked.Choices);
        Assert.Equal(new[] { "Red", "Blue" }, result["SelectedChoices"]!.AsArray().Select(n => n!.GetValue<string>()));
        Assert.StartsWith("Error: Missing required argument 'question'", await new UserQuestionTool(handler).Run("{}"));
        Assert.StartsWith("Error: User callback handler", await new UserQuestionTool().Run("""{"question":"?"}"""));
    }

    [Fact]
    public async Task NetworkWebTool_TalksToLocalServers()
    {
        // A background loop serves the free loopback port: a POST gets "echo:" followed by the
        // request body, and any other method gets a fixed page with a title, a description, one
        // link, a script and a paragraph. The loop checks IsListening and ends after
        // listener.Stop.
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                string page = ctx.Request.HttpMethod == "POST"
                    ? $"echo:{body}"
                    : "<html><head><title>Local page</title><meta name=\"description\" content=\"A test\"></head><body><a href=\"http://example.test/x\">x</a><script>var s;</script><p>Hello world</p></body></html>";
                var bytes = System.Text.Encoding.UTF8.GetBytes(page);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        var tool = new NetworkWebTool();
        Assert.Contains("127.0.0.1", await tool.Run("""{"action":"dns_lookup","host":"localhost"}"""));
        Assert.Equal("Success", Node(await tool.Run("""{"action":"ping","host":"127.0.0.1"}"""))["status"]!.GetValue<string>());
        Assert.True(Node(await tool.Run($$"""{"action":"port_check","host":"127.0.0.1","port":{{port}}}"""))["is_open"]!.GetValue<bool>());
        // A second FreePort call gives a port that no one listens on, because the probe that found
        // it has already stopped, so the check must report it closed.
        Assert.False(Node(await tool.Run($$"""{"action":"port_check","host":"127.0.0.1","port":{{FreePort()}}}"""))["is_open"]!.GetValue<bool>());

        var get = Node(await tool.Run($$"""{"action":"http_get","url":"http://127.0.0.1:{{port}}/"}"""));
        Assert.Equal(200, get["status_code"]!.GetValue<int>());
        Assert.Contains("Hello world", get["body_content"]!.GetValue<string>());
        var post = Node(await tool.Run($$"""{"action":"http_post","url":"http://127.0.0.1:{{port}}/","body":"{\"n\":1}"}"""));
        Assert.Equal("echo:{\"n\":1}", post["response_body"]!.GetValue<string>());

        var page = Node(await tool.Run($$"""{"action":"analyze_webpage","url":"http://127.0.0.1:{{port}}/"}"""));
        Assert.Equal("Local page", page["title"]!.GetValue<string>());
        Assert.Equal("A test", page["meta_description"]!.GetValue<string>());
        Assert.Equal("http://example.test/x", Assert.Single(page["extracted_links"]!.AsArray())!.GetValue<string>());
        // The sample is expected to join the title, the link text and the paragraph with single
        // spaces and to leave out the script's contents.
        Assert.Equal("Local page x Hello world", page["text_sample"]!.GetValue<string>());
        Assert.StartsWith("Error: 'url'", await tool.Run("""{"action":"http_get"}"""));
        listener.Stop();
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port, and the probe is stopped at
    /// once so that the caller can bind that port itself.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// In a code such as "TC", the rank's index in "23456789TJQKA" plus 2 gives 2 for '2', 10 for
    /// 'T' and 14 for 'A', and the suit's index in "CDHS" gives 0 to 3, which agrees with names the
    /// kicker test expects, such as Nine of Spades for "9S". An unknown character gives IndexOf -1,
    /// that is rank 1 or suit -1.
    /// </summary>
    private static List<Card> Parse(string hand) => hand.Split(' ').Select(code => new Card(
        (Rank)("23456789TJQKA".IndexOf(code[0]) + 2),
        (Suit)"CDHS".IndexOf(code[1]))).ToList();
}
