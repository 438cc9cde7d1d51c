// Stand-in for the game: chat commands with subcommands and the Int and WordRange argument
// parsers, with their error replies.
namespace Vintagestory.API.Common
{
    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        /// <summary>Null when the word parses, else the error reply.</summary>
        string TryParse(string word, out object value);
    }

    public sealed class IntArgParser(string argName) : ICommandArgumentParser
    {
        public string ArgName => argName;
        public string TryParse(string word, out object value)
        {
            value = int.TryParse(word, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null;
            return value == null ? $"Argument {argName}: '{word}' is not an integer number" : null;
        }
    }

    public sealed class WordRangeArgParser(string argName, string[] words) : ICommandArgumentParser
    {
        public string ArgName => argName;
        public string TryParse(string word, out object value)
        {
            value = words.FirstOrDefault(w => w.Equals(word, StringComparison.OrdinalIgnoreCase));
            return value == null ? $"Argument {argName}: '{word}' must be one of {string.Join(", ", words)}" : null;
        }
    }

    public sealed class CommandArgumentParsers
    {
        public ICommandArgumentParser Int(string argName) => new IntArgParser(argName);
        public ICommandArgumentParser WordRange(string argName, params string[] words) => new WordRangeArgParser(argName, words);
    }

    public sealed class TextCommandCallingArgs(object[] values)
    {
        public object this[int index] => values[index];
    }

    public sealed class ChatCommand
    {
        public readonly string Name;
        public string Description;
        readonly ChatCommand parent;
        readonly Dictionary<string, ChatCommand> subCommands = [];
        ICommandArgumentParser[] parsers = [];
        Func<TextCommandCallingArgs, TextCommandResult> handler;
        public ChatCommand(string name, ChatCommand parent) { Name = name; this.parent = parent; }
        public ChatCommand WithDescription(string description) { Description = description; return this; }
        public ChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler) { this.handler = handler; return this; }
        public ChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers = parsers; return this; }
        public ChatCommand BeginSubCommand(string name) => subCommands[name] = new ChatCommand(name, this);
        public ChatCommand EndSubCommand() => parent;

        public TextCommandResult Execute(string[] words)
        {
            if (words.Length > 0 && subCommands.TryGetValue(words[0].ToLowerInvariant(), out var sub)) return sub.Execute(words[1..]);
            if (parsers.Length == 0 && words.Length > 0 && subCommands.Count > 0)
                return TextCommandResult.Error($"Unknown subcommand {words[0]}. Available: {string.Join(", ", subCommands.Keys)}");
            var values = new object[parsers.Length];
            for (int i = 0; i < parsers.Length; i++)
            {
                if (i >= words.Length) return TextCommandResult.Error($"Missing argument {parsers[i].ArgName}");
                var error = parsers[i].TryParse(words[i], out values[i]);
                if (error != null) return TextCommandResult.Error(error);
            }
            return handler?.Invoke(new TextCommandCallingArgs(values)) ?? TextCommandResult.Error("No handler");
        }
    }

    public sealed class ChatCommandApi
    {
        readonly Dictionary<string, ChatCommand> commands = [];
        public CommandArgumentParsers Parsers { get; } = new();
        public ChatCommand Create(string name) => commands[name] = new ChatCommand(name, null);
        /// <summary>A typed chat line "/name words…"; null when no such command.</summary>
        public TextCommandResult Execute(string line)
        {
            var words = line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !commands.TryGetValue(words[0].ToLowerInvariant(), out var command))
                return TextCommandResult.Error("No such command");
            // The command runs with no privilege check here, while the game's command API refuses
            // a command whose required privilege the caller lacks.
            return command.Execute(words[1..]);
        }
    }
}
