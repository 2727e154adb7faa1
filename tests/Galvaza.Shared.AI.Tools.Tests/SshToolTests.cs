/*
 * Drives SshTool through one saved connection profile. The first call gives host, port, username
 * and password and runs a command. Later calls name only the profile to run with sudo, capture
 * stderr, test the connection and list saved profiles. A bad password and missing details must
 * come back as returned error strings.
 */
using Galvaza.Shared.AI.Tools.Ssh;

namespace Galvaza.Shared.AI.Tools.Tests;

/// <summary>Runs against the sshd that tests/run starts on 127.0.0.1:52222.</summary>
public class SshToolTests
{
    [Fact]
    public async Task SshTool_RunsCommandsWithAndWithoutSudo()
    {
        // A fresh GUID keeps this profile name from matching one saved by an earlier run.
        string connName = $"test-ssh-{Guid.NewGuid():N}";
        var tool = new SshTool();
        string word = Guid.NewGuid().ToString("N");

        string output = await tool.Run($$"""{"connectionName":"{{connName}}","host":"127.0.0.1","port":52222,"username":"galvaza-ssh","password":"galvaza-pw","command":"echo {{word}}; whoami"}""");
        // EndsWith allows for any text the tool puts before the command output.
        Assert.EndsWith($"\n{word}\ngalvaza-ssh\n", output);
        Assert.Contains("uid=0(root)", await tool.Run($$"""{"connectionName":"{{connName}}","command":"id","asSudo":true}"""));
        // Stderr of the remote command is part of the returned output.
        Assert.Contains("No such file", await tool.Run($$"""{"connectionName":"{{connName}}","command":"ls /nowhere"}"""));

        string test = await tool.Run($$"""{"action":"test_connection","connectionName":"{{connName}}"}""");
        Assert.StartsWith($"SSH connection successful on profile '{connName}' (galvaza-ssh@127.0.0.1:52222)", test);
        Assert.Contains("Sudo info: uid=0(root)", test);
        // The listed profile has exactly these four fields, so no password appears in it.
        Assert.Contains($$"""{"Name":"{{connName}}","Host":"127.0.0.1","Port":52222,"Username":"galvaza-ssh"}""", await tool.Run("""{"action":"list_saved_connections"}"""));

        Assert.StartsWith("Error executing SSH command", await tool.Run("""{"host":"127.0.0.1","port":52222,"username":"galvaza-ssh","password":"wrong","command":"id"}"""));
        Assert.StartsWith("Error: Missing required SSH connection details", await tool.Run("""{"command":"id"}"""));
    }
}
