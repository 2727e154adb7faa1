/*
 * Fills an AI tool registry with the library's built-in tools through one extension method that
 * constructs each tool, registers it in turn and hands the same registry back. The optional user
 * callback handler is passed to the tools that may need to ask the user something, and the
 * optional database connection adds one extra SQL tool only when it is supplied.
 */
using Galvaza.Shared.AI.Tools.Bag;
using Galvaza.Shared.AI.Tools.Cards;
using Galvaza.Shared.AI.Tools.Character;
using Galvaza.Shared.AI.Tools.Database;
using Galvaza.Shared.AI.Tools.Email;
using Galvaza.Shared.AI.Tools.Encryption;
using Galvaza.Shared.AI.Tools.Files;
using Galvaza.Shared.AI.Tools.Generic;
using Galvaza.Shared.AI.Tools.Json;
using Galvaza.Shared.AI.Tools.List;
using Galvaza.Shared.AI.Tools.Network;
using Galvaza.Shared.AI.Tools.Ssh;
using Galvaza.Shared.AI.Tools.Runners;
using Galvaza.Shared.AI.Tools.User;
using Galvaza.Shared.AI.Tools.Notebook;
using Galvaza.Shared.AI.Tools.Environment;
using Galvaza.Shared.AI.Tools.TransIp;
using System;
using System.Data.Common;

namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// Supplies default, ready-to-use tools for the library consumer.
/// </summary>
public static class AiToolRegistryExtensions
{
    /// <summary>
    /// Registers all library-provided default tools into the specified registry.
    /// </summary>
    public static AiToolRegistry RegisterDefaultTools(this AiToolRegistry registry, DbConnection? dbConnection = null, IUserCallbackHandler? userCallbackHandler = null)
    {
        // Fails before any tool is added, so a null registry never ends up partly filled.
        ArgumentNullException.ThrowIfNull(registry);
        

        registry.RegisterTool(new FileReaderTool());
        registry.RegisterTool(new FileWriterTool());
        registry.RegisterTool(new FileSearchTool());
        registry.RegisterTool(new PythonRunnerTool());
        registry.RegisterTool(new CSharpRunnerTool());
        registry.RegisterTool(new JavaScriptRunnerTool());
        // The handler may be null here; this tool accepts that and reports the missing handler as
        // an error string when it runs, not when it is built.
        registry.RegisterTool(new UserQuestionTool(userCallbackHandler));

        registry.RegisterTool(new DiceRollerTool());
        registry.RegisterTool(new NotebookTool());
        registry.RegisterTool(new EncryptionTool());
        registry.RegisterTool(new JsonHelperTool());
        registry.RegisterTool(new GenericUtilityTool());
        registry.RegisterTool(new RomanNumeralTool());
        registry.RegisterTool(new ListDataTool());
        registry.RegisterTool(new SshTool(userCallbackHandler));
        registry.RegisterTool(new BagTool());
        registry.RegisterTool(new CardsTool());
        registry.RegisterTool(new MultiDatabaseTool(userCallbackHandler));
        registry.RegisterTool(new EmailTool(userCallbackHandler)); 
        registry.RegisterTool(new EnvironmentTool());
        registry.RegisterTool(new TransIpTool(userCallbackHandler));
        registry.RegisterTool(new NetworkWebTool());

        // Without a connection the SQL command tool is left out of the registry entirely instead
        // of being registered with nothing to run against.
        if (dbConnection != null)
        {
            registry.RegisterTool(new SqlCommandTool(dbConnection));
        }
        // Returning the same instance lets callers chain further registrations onto the call.
        return registry;
    }
}
