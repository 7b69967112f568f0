// Stand-in for the Jotunn library: console commands registered into the game's console, and the
// network compatibility attribute.
using System;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        /// <summary>
        /// In this stub Help never reaches the console, since only Run is stored; Jotunn registers
        /// it with the terminal's help list.
        /// </summary>
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>Registers the command with the game's console.</summary>
        public void AddConsoleCommand(ConsoleCommand command) => global::Console.m_commands[command.Name] = command.Run;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
