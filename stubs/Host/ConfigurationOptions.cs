// Stand-in for the host program's configuration options (NationalInstruments.PackageBuilder.Engine): options
// plug-ins define for a solution or its items, their values, and the path container a path value holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.PackageBuilder.Engine
{
    public interface IConfigurationOption
    {
        ConfigurationOptionDefinition Definition { get; }
        IConfigurationOptionValue Value { get; }
        // Whether the option applies to an item (the host passes an item's source path).
        bool AppliesTo(object item);
    }

    public class ConfigurationOption : IConfigurationOption
    {
        private readonly Func<object, bool> _appliesTo;

        public ConfigurationOption(ConfigurationOptionDefinition definition, IConfigurationOptionValue value, Func<object, bool> appliesTo = null)
        {
            Definition = definition;
            Value = value;
            _appliesTo = appliesTo;
        }

        public ConfigurationOptionDefinition Definition { get; }
        public IConfigurationOptionValue Value { get; }

        public bool AppliesTo(object item)
        {
            return _appliesTo?.Invoke(item) ?? true;
        }
    }

    /// <summary>
    /// Name of an option and the plug-in (Source) that defines it.
    /// </summary>
    public class ConfigurationOptionDefinition
    {
        public ConfigurationOptionDefinition(string name, string source)
        {
            Name = name;
            Source = source;
        }

        public string Name { get; }
        public string Source { get; }
    }

    public interface IConfigurationOptionValue
    {
        object GetValue();
        void SetValue(object value);
    }

    public class BooleanConfigurationOptionValue : IConfigurationOptionValue
    {
        private bool _value;

        public BooleanConfigurationOptionValue(bool value)
        {
            _value = value;
        }

        public object GetValue()
        {
            return _value;
        }

        public void SetValue(object value)
        {
            _value = (bool)value;
        }
    }

    public class StringConfigurationOptionValue : IConfigurationOptionValue
    {
        private string _value;

        public StringConfigurationOptionValue(string value)
        {
            _value = value;
        }

        public object GetValue()
        {
            return _value;
        }

        public void SetValue(object value)
        {
            _value = (string)value;
        }
    }

    /// <summary>
    /// Holds a PathContainer. The hint (a browse filter in a graphical host) is not used here.
    /// </summary>
    public class PathConfigurationOptionValue : IConfigurationOptionValue
    {
        private PathContainer _value;

        public PathConfigurationOptionValue(string path, string hint)
        {
            _value = new PathContainer(null, null, path);
        }

        public object GetValue()
        {
            return _value;
        }

        public void SetValue(object value)
        {
            _value = (PathContainer)value;
        }
    }

    public interface IDialogConfigurationOptionValues : IConfigurationOptionValue
    {
        IList<IConfigurationOptionValue> Values { get; }
    }

    /// <summary>
    /// A list of values that a plug-in edits in its own dialog.
    /// </summary>
    public class DialogConfigurationOptionValues : IDialogConfigurationOptionValues
    {
        public DialogConfigurationOptionValues(IList<IConfigurationOptionValue> values, Func<IList<IConfigurationOptionValue>, object, Task> showDialogAsync)
        {
            Values = values;
            ShowDialog = showDialogAsync;
        }

        public IList<IConfigurationOptionValue> Values { get; }

        /// <summary>
        /// The plug-in's dialog callback: (values, model), where the model is the solution.
        /// </summary>
        public Func<IList<IConfigurationOptionValue>, object, Task> ShowDialog { get; }

        public object GetValue()
        {
            return Values;
        }

        public void SetValue(object value)
        {
            var values = ((IEnumerable<IConfigurationOptionValue>)value).ToList();
            Values.Clear();
            foreach (var item in values)
            {
                Values.Add(item);
            }
        }
    }

    /// <summary>
    /// A path as the user gave it. AbsolutePath resolves a relative path, when read, against the
    /// folder of the current solution file, or the current directory when there is none.
    /// </summary>
    public class PathContainer
    {
        private readonly ISolutionProvider _solutionProvider;

        // The source root mapper is part of the host's signature; resolving needs only the solution.
        public PathContainer(ISolutionProvider solutionProvider, ISourceRootDirectoryMapper sourceRootDirectoryMapper, string path)
        {
            _solutionProvider = solutionProvider;
            Path = path;
        }

        public string Path { get; }

        public string AbsolutePath
        {
            get
            {
                if (string.IsNullOrEmpty(Path))
                {
                    return string.Empty;
                }

                if (NiLongPath.IsPathRooted(Path))
                {
                    return Path;
                }

                var solutionFile = _solutionProvider?.Solution?.FilePath;
                var baseDirectory = string.IsNullOrEmpty(solutionFile)
                    ? Directory.GetCurrentDirectory()
                    : System.IO.Path.GetDirectoryName(solutionFile);
                return System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDirectory, Path.NormalizePathSeparators()));
            }
        }
    }
}
