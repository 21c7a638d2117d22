/*
 * Splits command-line arguments into dash-prefixed options and positional values; ParseArguments
 * fills both collections, which the getters then read, and repeated calls add to the same state.
 */
using System.Runtime.CompilerServices;

namespace BraraTia.ToolDevelopmentKit;

public static class Ensure
{
    public static class Argument
    {
        public static void NotNull(object value, [CallerArgumentExpression(nameof(value))] string name = null)
        {
            ArgumentNullException.ThrowIfNull(value, name);
        }
    }
}

public class CommandLineParser
{
    public void ParseArguments(string[] args)
    {
        Ensure.Argument.NotNull(args);

        string option = null;
        foreach (var arg in args)
        {
            // A lone "-" counts as a value; "--v" and "-v" both give key "v", and a repeated
            // option overwrites the earlier one.
            if (arg.Length > 1 && arg[0] == '-')
            {
                option = arg.TrimStart('-');
                this.options[option] = String.Empty;
            }
            else if (option != null)
            {
                // Only the next argument binds to the option, e.g. "-o out a" gives o=out and
                // value a.
                this.options[option] = arg;
                option = null;
            }
            else
            {
                this.values.Add(arg);
            }
        }
    }

    public string GetValue() => this.values.FirstOrDefault() ?? String.Empty;

    public bool ContainsOption(string name) => this.options.ContainsKey(name);

    public string GetOptionValue(string name) => this.options.GetValueOrDefault(name, String.Empty);

    private readonly Dictionary<string, string> options = new();
    private readonly List<string> values = new();
}
