// Stands in for the command-line parser library that NodeSpeak was written for, whose API no
// served package has: only the members that NodeSpeak calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
    }

    public class Parser
    {
        /// <summary>
        /// Binds "-x value" or "--long value" to a string property and a bare "-x" or "--long" to a
        /// bool property; false when an argument names no option, a value is missing, or a required
        /// option is absent.
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            var given = new List<PropertyInfo>();
            for (int i = 0; i < args.Length; i++)
            {
                var property = FindProperty(options, args[i]);
                if (property == null)
                    return false;
                if (property.PropertyType == typeof(bool))
                    property.SetValue(options, true, null);
                else if (i + 1 < args.Length)
                    property.SetValue(options, args[++i], null);
                else
                    return false;
                given.Add(property);
            }

            foreach (var property in options.GetType().GetProperties())
            {
                var option = GetOption(property);
                if (option != null && option.Required && !given.Contains(property))
                    return false;
            }
            return true;
        }

        static PropertyInfo FindProperty(object options, string arg)
        {
            foreach (var property in options.GetType().GetProperties())
            {
                var option = GetOption(property);
                if (option != null && (arg == "-" + option.ShortName || arg == "--" + option.LongName))
                    return property;
            }
            return null;
        }

        static OptionAttribute GetOption(PropertyInfo property)
        {
            return (OptionAttribute)Attribute.GetCustomAttribute(property, typeof(OptionAttribute));
        }
    }
}

namespace CommandLine.Text
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpOptionAttribute : Attribute
    {
        public string HelpText { get; set; }
    }
}
