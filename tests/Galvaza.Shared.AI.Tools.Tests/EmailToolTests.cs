using Galvaza.Shared.AI.Tools.Email;
using netDumbster.smtp;

namespace Galvaza.Shared.AI.Tools.Tests;

public class EmailToolTests
{
    [Fact]
    public async Task EmailTool_SendsToTheSmtpServerAndFindsTheConnectionAgain()
    {
        using var server = SimpleSmtpServer.Start(CoreToolTests.FreePort());
        string connName = $"test-smtp-{Guid.NewGuid():N}";
        var handler = new ScriptedUserHandler("127.0.0.1", "");
        var tool = new EmailTool(handler);

        // "to" is given as one comma-separated string here and is expected to arrive as two
        // addresses; the second send passes an array instead.
        string sent = await tool.Run($$"""{"connectionName":"{{connName}}","port":{{server.Configuration.Port}},"enableSsl":false,"from":"bot@example.test","to":"a@example.test, b@example.test","subject":"Report","body":"All good."}""");
        Assert.StartsWith("E-mail 'Report' sent", sent);
        Assert.Equal(new[] { "SMTP Host", "SMTP Username" }, handler.Asked.Select(q => q.Header));

        // This call has no handler, host or port, so reaching the server depends on the host and
        // port from the first send being found again under connName.
        string html = await new EmailTool().Run($$"""{"connectionName":"{{connName}}","enableSsl":false,"from":"bot@example.test","to":["c@example.test"],"subject":"Second","body":"<b>hi</b>","isHtml":true}""");
        Assert.StartsWith("E-mail 'Second' sent", html);

        Assert.Equal(2, server.ReceivedEmailCount);
        var first = server.ReceivedEmail.Single(m => m.Subject == "Report");
        Assert.Equal(new[] { "a@example.test", "b@example.test" }, first.ToAddresses.Select(a => a.Address));
        Assert.Equal("All good.", first.MessageParts[0].BodyData);
        var second = server.ReceivedEmail.Single(m => m.Subject == "Second");
        Assert.Equal("c@example.test", second.ToAddresses.Single().Address);
        Assert.Contains("Content-Type: text/html", second.Data);
        Assert.Contains($"\"Name\":\"{connName}\"", await tool.Run("""{"action":"list_saved_connections"}"""));
    }

    [Fact]
    public async Task EmailTool_ReportsMissingRecipientsHostAndFailures()
    {
        Assert.StartsWith("Error: Missing required argument 'to'", await new EmailTool().Run("""{"subject":"x","body":"y","host":"127.0.0.1"}"""));
        Assert.StartsWith("Error: Missing required SMTP host", await new EmailTool().Run("""{"to":"a@example.test"}"""));
        // Nothing listens on a fresh free port, so sending fails and is reported as an error
        // string.
        Assert.StartsWith("Error sending e-mail", await new EmailTool().Run($$"""{"to":"a@example.test","host":"127.0.0.1","port":{{CoreToolTests.FreePort()}},"username":"u@example.test","password":"p","enableSsl":false}"""));
    }
}
