/*
 * Runs TransIpTool against a local HTTP app started by StartStandInsAsync. The first tool has a
 * handler that answers with a token, and that token is saved under a unique profile name. A second
 * tool without a handler then reuses the profile for DNS reads, availability checks and nameserver
 * fixes, and error texts from the server must reach the returned string.
 */
using Galvaza.Shared.AI.Tools.TransIp;
using Galvaza.Shared.TransIP;
using static Galvaza.Shared.AI.Tools.Tests.TestSupport;

namespace Galvaza.Shared.AI.Tools.Tests;

/// <summary>Runs against the TransIP stand-in of stubs/, whose accounts are in stubs/transip-account.json.</summary>
public class TransIpToolTests
{
    [Fact]
    public async Task TransIpTool_ManagesDomainsAgainstTheStandIn()
    {
        var (app, url) = await StartStandInsAsync();
        // Disposing the app at the end of the test stops its server.
        await using var _ = app;
        // BaseAddress is static, so it redirects every client in the process, and test
        // parallelization is disabled for the assembly in TestSupport.
        TransIpApiClient.BaseAddress = $"{url}/v6/";
        string connName = $"test-transip-{Guid.NewGuid():N}";
        var tool = new TransIpTool(new ScriptedUserHandler("stand-in-token-galvaza"));

        var domains = Node(await tool.Run($$"""{"action":"list_domains","connectionName":"{{connName}}"}""")).AsArray();
        Assert.Equal("""{"Name":"galvaza-example.nl","Status":"registered","IsLocked":true,"RegistrationDate":"2019-04-29"}""", domains[0]!.ToJsonString());
        Assert.Equal(2, domains.Count);

        // This tool has no handler to ask for a token, so the following calls succeed only through
        // the saved profile.
        tool = new TransIpTool();
        Assert.Equal("""[{"Name":"@","Expire":300,"Type":"MX","Content":"10 mail.galvaza-example.com."}]""", await tool.Run($$"""{"action":"get_dns","connectionName":"{{connName}}","domain":"galvaza-example.com"}"""));
        Assert.EndsWith("status: notfree", await tool.Run($$"""{"action":"check_availability","connectionName":"{{connName}}","domain":"held-elsewhere.nl"}"""));
        Assert.EndsWith("status: free", await tool.Run($$"""{"action":"check_availability","connectionName":"{{connName}}","domain":"nobody-holds-this.nl"}"""));

        // The first fix replaces the other host's nameservers and returns both the list before the
        // change and the list after it.
        var fix = Node(await tool.Run($$"""{"action":"fix_dns","connectionName":"{{connName}}","domain":"galvaza-example.nl"}"""));
        Assert.True(fix["Changed"]!.GetValue<bool>());
        Assert.Equal("ns1.other-host.example", fix["Before"]![0]!["Hostname"]!.GetValue<string>());
        Assert.Equal("ns0.transip.net", fix["After"]![0]!["Hostname"]!.GetValue<string>());
        // A second run finds nothing to change, so repeating the fix is harmless.
        Assert.False(Node(await tool.Run($$"""{"action":"fix_dns","connectionName":"{{connName}}","domain":"galvaza-example.nl"}"""))["Changed"]!.GetValue<bool>());
        Assert.Contains($"\"Name\":\"{connName}\",\"HasToken\":true", await tool.Run("""{"action":"list_saved_connections"}"""));

        Assert.Contains("Domain with name 'unknown.nl' not found", await tool.Run($$"""{"action":"get_dns","connectionName":"{{connName}}","domain":"unknown.nl"}"""));
        // A token given directly, with no profile name, is used as is, and the server's rejection
        // text ends the result.
        Assert.EndsWith("Your access token is invalid.", await tool.Run("""{"action":"list_domains","token":"wrong-token"}"""));
    }
}
