// Stand-in for the CommandLine parser library's 1.9 API (NuGet serves only 2.x, which lacks it).
// Only what Program.cs and Install.cs use: verbs chosen by [VerbOption] properties, their options
// filled from [Option] attributes, help from the [HelpOption] / [HelpVerbOption] methods.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine
{
    /// <summary>
    /// Only names and help text are kept here; the library's option attribute also has Required and
    /// DefaultValue, so this parser never checks that an option was given and never fills a
    /// default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(string longName) : this(null, longName)
        {
        }

        public OptionAttribute(char shortName, string longName) : this((char?)shortName, longName)
        {
        }

        private OptionAttribute(char? shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char? ShortName { get; }
        public string LongName { get; }
        public string HelpText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class VerbOptionAttribute : Attribute
    {
        public VerbOptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string LongName { get; }
        public string HelpText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpVerbOptionAttribute : Attribute
    {
    }

    public class ParserSettings
    {
        public bool CaseSensitive { get; set; } = true;
        /// <summary>
        /// Stored but never read in this stub; the library uses it to reject options that share a
        /// MutuallyExclusiveSet.
        /// </summary>
        public bool MutuallyExclusive { get; set; }
        public TextWriter HelpWriter { get; set; }
        public CultureInfo ParsingCulture { get; set; } = CultureInfo.InvariantCulture;
    }

    public class Parser
    {
        private readonly ParserSettings _settings = new ParserSettings();

        public Parser(Action<ParserSettings> configuration)
        {
            configuration(_settings);
        }

        private bool Same(string a, string b) =>
            string.Equals(a, b, _settings.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

        public bool ParseArguments(string[] args, object options, Action<string, object> onVerbCommand)
        {
            var verbs = options.GetType().GetProperties()
                .Select(p => new { Property = p, Verb = p.GetCustomAttribute<VerbOptionAttribute>() })
                .Where(v => v.Verb != null).ToList();
            var verb = args.Length > 0 ? verbs.FirstOrDefault(v => Same(v.Verb.LongName, args[0])) : null;
            if (verb == null)
            {
                var helpFor = args.Length > 1 && Same(args[0], "help") ? verbs.FirstOrDefault(v => Same(v.Verb.LongName, args[1])) : null;
                if (helpFor != null)
                    WriteHelp(helpFor.Property.GetValue(options), typeof(HelpVerbOptionAttribute), helpFor.Verb.LongName);
                else
                    WriteHelp(options, typeof(HelpOptionAttribute));
                return false;
            }

            var subOptions = verb.Property.GetValue(options) ?? Activator.CreateInstance(verb.Property.PropertyType);
            verb.Property.SetValue(options, subOptions);
            if (!FillOptions(subOptions, args.Skip(1).ToArray()))
            {
                WriteHelp(subOptions, typeof(HelpVerbOptionAttribute), verb.Verb.LongName);
                return false;
            }

            onVerbCommand(verb.Verb.LongName, subOptions);
            return true;
        }

        private bool FillOptions(object target, string[] args)
        {
            var options = target.GetType().GetProperties()
                .Select(p => new { Property = p, Option = p.GetCustomAttribute<OptionAttribute>() })
                .Where(o => o.Option != null).ToList();
            for (var i = 0; i < args.Length; i++)
            {
                string name = null, value = null;
                var isLong = args[i].StartsWith("--");
                if (isLong || args[i].StartsWith("-"))
                {
                    name = args[i].Substring(isLong ? 2 : 1);
                    var split = isLong ? name.IndexOf('=') : (name.Length > 1 ? 1 : -1);
                    if (split >= 0)
                    {
                        value = name.Substring(split + (isLong ? 1 : 0));
                        name = name.Substring(0, split);
                    }
                }

                var option = name == null ? null : options.FirstOrDefault(o => isLong
                    ? Same(o.Option.LongName, name)
                    : o.Option.ShortName.HasValue && Same(o.Option.ShortName.ToString(), name));
                if (option == null) return false;

                var type = option.Property.PropertyType;
                if (type == typeof(bool) && value == null)
                {
                    option.Property.SetValue(target, true);
                    continue;
                }

                if (value == null)
                {
                    if (++i >= args.Length) return false;
                    value = args[i];
                }

                try
                {
                    option.Property.SetValue(target, Convert.ChangeType(value, type, _settings.ParsingCulture));
                }
                catch (FormatException)
                {
                    return false;
                }
            }

            return true;
        }

        private void WriteHelp(object options, Type helpAttribute, params object[] verb)
        {
            var method = options.GetType().GetMethods().FirstOrDefault(m => m.IsDefined(helpAttribute));
            if (_settings.HelpWriter != null && method != null)
                _settings.HelpWriter.WriteLine(method.Invoke(options, verb));
        }
    }
}

namespace CommandLine.Text
{
    public static class HelpText
    {
        public static string AutoBuild(object options) => AutoBuild(options, null);

        public static string AutoBuild(object options, string verb)
        {
            var text = new StringBuilder();
            var assembly = Assembly.GetEntryAssembly() ?? options.GetType().Assembly;
            text.AppendLine($"{assembly.GetName().Name} {assembly.GetName().Version}");
            if (verb != null) text.AppendLine($"Usage: {verb} [options]");
            text.AppendLine();
            foreach (var property in options.GetType().GetProperties())
            {
                if (property.GetCustomAttribute<VerbOptionAttribute>() is VerbOptionAttribute v)
                    text.AppendLine($"  {v.LongName,-24}{v.HelpText}");
                if (property.GetCustomAttribute<OptionAttribute>() is OptionAttribute o)
                    text.AppendLine($"  {(o.ShortName.HasValue ? "-" + o.ShortName + ", " : "")}--{o.LongName,-20}{o.HelpText}");
            }

            return text.ToString();
        }
    }
}
