using System.Text;
using Renci.SshNet;

namespace Galvaza.Shared.SSH;

/// <summary>
/// An SSH connection, opened with a password, that runs commands as the logged-in user or through sudo as root.
/// </summary>
public sealed class SshSuperUserClient : IDisposable
{
    private readonly SshClient _client;
    private readonly string _password;

    public SshSuperUserClient(string host, string username, string password, int port = 22)
    {
        _password = password;
        _client = new SshClient(host, port, username, password);
        try
        {
            _client.Connect();
        }
        catch
        {
            _client.Dispose();
            throw;
        }
    }

    /// <summary>Runs a command and returns its output, followed by its error output when there is any.</summary>
    public string ExecuteCommand(string command)
    {
        using SshCommand cmd = _client.RunCommand(command);
        return cmd.Result + cmd.Error;
    }

    /// <summary>
    /// Runs a command through sudo; the password goes to sudo on its standard input (-S) rather than to a terminal,
    /// and -k makes sudo read it even when an earlier call left it cached.
    /// </summary>
    public string ExecuteSudoCommand(string command)
    {
        using SshCommand cmd = _client.CreateCommand($"sudo -S -k -p '' sh -c '{command.Replace("'", "'\\''")}'");
        IAsyncResult run = cmd.BeginExecute();
        using (Stream input = cmd.CreateInputStream())
        {
            input.Write(Encoding.UTF8.GetBytes(_password + "\n"));
        }
        cmd.EndExecute(run);
        return cmd.Result + cmd.Error;
    }

    public void Dispose()
    {
        _client.Disconnect();
        _client.Dispose();
    }
}
