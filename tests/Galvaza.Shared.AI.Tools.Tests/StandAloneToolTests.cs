/*
 * Exercises the tools that need no server: the Python and JavaScript runners, the C# runner, the
 * dice roller and the encryption tool. Every call goes through the Run helper of TestSupport, and
 * JSON results are read with Node. Failures are expected as returned strings starting with
 * "Error".
 */
using Galvaza.Shared.AI.Tools.Character;
using Galvaza.Shared.AI.Tools.Encryption;
using Galvaza.Shared.AI.Tools.Runners;
using static Galvaza.Shared.AI.Tools.Tests.TestSupport;

namespace Galvaza.Shared.AI.Tools.Tests;

public class StandAloneToolTests
{
    [Fact]
    public async Task ScriptRunners_ReturnOutputExitCodeAndErrors()
    {
        var python = Node(await new PythonRunnerTool().Run("""{"code":"print(sum(range(10)))"}"""));
        // Stdout keeps the trailing newline of print, and the sum of 0 through 9 is 45.
        Assert.Equal((0, "45\n"), (python["exitCode"]!.GetValue<int>(), python["stdout"]!.GetValue<string>()));
        var node = Node(await new JavaScriptRunnerTool().Run("""{"code":"console.log(6 * 7)"}"""));
        Assert.Equal((0, "42\n"), (node["exitCode"]!.GetValue<int>(), node["stdout"]!.GetValue<string>()));

        // An uncaught Python exception gives exit code 1 with the message in stderr, not an Error
        // string.
        var failed = Node(await new PythonRunnerTool().Run("""{"code":"raise ValueError('boom')"}"""));
        Assert.Equal(1, failed["exitCode"]!.GetValue<int>());
        Assert.Contains("ValueError: boom", failed["stderr"]!.GetValue<string>());
        // A pending 60-second timer keeps node alive, so the one-second timeout stops it and this
        // exact message is returned.
        Assert.Equal("Error: node timed out after 1 seconds and was stopped.", await new JavaScriptRunnerTool().Run("""{"code":"setTimeout(() => {}, 60000)","timeoutSeconds":1}"""));
        Assert.StartsWith("Error: Missing required argument 'code'", await new PythonRunnerTool().Run("{}"));
    }

    [Fact]
    public async Task CSharpRunner_ReturnsValueAndConsoleOutput()
    {
        var tool = new CSharpRunnerTool();
        var result = Node(await tool.Run("""{"code":"Console.WriteLine(\"hi\"); new[] { 1, 2, 3 }.Sum() * 2"}"""));
        // The last expression, (1 + 2 + 3) * 2 = 12, comes back as returnValue in string form,
        // while Console output is captured separately.
        Assert.Equal(("12", "hi\n"), (result["returnValue"]!.GetValue<string>(), result["output"]!.GetValue<string>()));
        // Assigning a string to an int fails at compile time, and the error text carries the
        // compiler diagnostic code.
        var error = await tool.Run("""{"code":"int x = \"text\";"}""");
        Assert.StartsWith("Error: C# compilation failed:", error);
        Assert.Contains("CS0029", error);
        // An exception thrown while the script runs gives a different prefix than a compile
        // failure.
        Assert.StartsWith("Error running C# script", await tool.Run("""{"code":"throw new InvalidOperationException(\"bad\");"}"""));
    }

    [Fact]
    public async Task DiceRoller_RollsWithinBoundsAndAddsUp()
    {
        var tool = new DiceRollerTool();
        // Rolls are random, so the checks repeat 20 times to cover more outcomes.
        for (int i = 0; i < 20; i++)
        {
            // Constants fold into one modifier, 3 - 1 = 2. Dice terms keep their sign, so 1d8 is
            // listed as -1d8 and subtracted from the total.
            var roll = Node(await tool.Run("""{"expression":"2d6 + 1d4 - 1d8 + 3 - 1"}"""));
            var dice = roll["dice"]!.AsArray();
            Assert.Equal(new[] { "2d6", "1d4", "-1d8" }, dice.Select(d => d!["term"]!.GetValue<string>()));
            var rolls = dice.Select(d => d!["rolls"]!.AsArray().Select(r => r!.GetValue<int>()).ToList()).ToList();
            Assert.All(rolls[0], r => Assert.InRange(r, 1, 6));
            Assert.All(rolls[2], r => Assert.InRange(r, 1, 8));
            Assert.Equal(2, roll["modifier"]!.GetValue<int>());
            Assert.Equal(rolls[0].Sum() + rolls[1].Sum() - rolls[2].Sum() + 2, roll["total"]!.GetValue<int>());
        }
        // With no expression the tool still rolls, and the total lands between 1 and 20.
        Assert.InRange(Node(await tool.Run("{}"))["total"]!.GetValue<int>(), 1, 20);

        // Each input is malformed: an unknown separator, no counts, a trailing operator, two terms
        // without an operator, zero dice and zero faces.
        foreach (var bad in new[] { "2x6", "d", "1d6+", "3 4", "0d6", "1d0" })
            Assert.StartsWith("Error:", await tool.Run($$"""{"expression":"{{bad}}"}"""));
    }

    [Fact]
    public async Task Encryption_RoundTripsAndHashes()
    {
        var tool = new EncryptionTool();
        string sealedText = await tool.Run("""{"action":"encrypt","text":"secret note","password":"pw1"}""");
        // Encrypting the same text with the same password twice gives different output, so the
        // result is not a fixed function of its inputs.
        Assert.NotEqual(sealedText, await tool.Run("""{"action":"encrypt","text":"secret note","password":"pw1"}"""));
        Assert.Equal("secret note", await tool.Run($$"""{"action":"decrypt","text":"{{sealedText}}","password":"pw1"}"""));
        // A wrong password yields this fixed message rather than an exception or garbled text.
        Assert.Equal("Error: Decryption failed: wrong password or damaged data.", await tool.Run($$"""{"action":"decrypt","text":"{{sealedText}}","password":"pw2"}"""));
        // Text that encrypt never produced also fails with an Error string.
        Assert.StartsWith("Error", await tool.Run("""{"action":"decrypt","text":"AAAA","password":"pw1"}"""));

        // Without an algorithm the hash is a 64-hex-digit digest, while md5 gives 32 digits and an
        // unknown name is reported as an error.
        Assert.Equal("2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824", await tool.Run("""{"action":"hash","text":"hello"}"""));
        Assert.Equal("5d41402abc4b2a76b9719d911017c592", await tool.Run("""{"action":"hash","text":"hello","algorithm":"md5"}"""));
        Assert.StartsWith("Error: Unknown hash", await tool.Run("""{"action":"hash","text":"hello","algorithm":"crc"}"""));
    }
}
