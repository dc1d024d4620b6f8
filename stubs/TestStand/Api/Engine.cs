// Stand-in for the TestStand engine API (NationalInstruments.TestStand.Interop.API): the engine and its small companions.
//
// The engine reads the installation from the folder named by the environment variable TESTSTAND_DIR (the TsApp
// folder). Its settings file, <TESTSTAND_DIR>/TestStand.xml, is the stand-in's own:
//     <TestStand Version="19.0.0.170">
//       <Folder Kind="TestStandPublicDocumentsDir" Path="../Public"/>     <!-- optional; default TsApp/Public -->
//       <Folder Kind="ApplicationDataDir" Path="../AppData"/>             <!-- optional; default TsApp/AppData -->
//       <SearchDirectory Path="Components"/>                              <!-- zero or more, searched by FindFile -->
//     </TestStand>
// Paths are relative to TESTSTAND_DIR or absolute. Version is "major.minor[.patch[.build]]"; a major of 2000 or more is
// a year (2019 -> 19). Resource strings come from <TESTSTAND_DIR>/Components/Language/English/*.ini:
//     [SECTION]
//     SYMBOL = "text"
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.AdapterAPI;

namespace NationalInstruments.TestStand.Interop.API
{
    public interface IEngine
    {
        string VersionString { get; }
        int MajorVersion { get; }
        int MinorVersion { get; }
        int BuildVersion { get; }
        WorkspaceFile CurrentWorkspaceFile { get; set; }
        bool IsUIMessageQueueEmpty { get; }
        bool UIMessagePollingEnabled { get; set; }
        bool PersistConfigFile { get; set; }
        bool RequireUserLogin { get; set; }
        StationOptions StationOptions { get; }

        string GetTestStandPath(TestStandPaths pathType);
        // The sixth argument is always false in the plug-in; it is not used here.
        bool FindFile(string fileToFind, out string absolutePath, out bool changed, FindFilePromptOptions promptOptions,
            FindFileSearchListOptions searchListOptions, bool unused, object currentSequenceFile);
        SequenceFile GetSequenceFileEx(string path, int flags, TypeConflictHandlerTypes handlerType);
        bool ReleaseSequenceFileEx(SequenceFile sequenceFile, int options);
        WorkspaceFile OpenWorkspaceFile(string path, int options, TypeConflictHandlerTypes handlerType);
        Expression NewExpression();
        string GetEnvironmentPath();
        void LoadEnvironment(string environmentPath);
        string GetResourceString(string section, string symbol, string defaultString, out object found);
        Adapter GetAdapterByKeyName(string keyName);
        PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeName, int options);
        Execution NewExecution(SequenceFile sequenceFile, string sequenceName, SequenceFile processModel, bool breakAtFirstStep,
            int executionTypeMask, object sequenceArgs, object editArgs, object interactiveArgs);
        void UnloadAllModules();
        UIMessage GetUIMessage();
        void ShutDown(bool final);
        void SetInternalOption(InternalOptions option, object value);
        void LoadTypePaletteFilesEx(TypeConflictHandlerTypes handlerType, int options);
    }

    public class EngineClass : TestStandObject, IEngine
    {
        private readonly string _tsApp;
        private readonly string _publicDocumentsDir;
        private readonly string _applicationDataDir;
        private readonly List<string> _searchDirectories = new List<string>();
        private readonly Dictionary<string, Adapter> _adapters = new Dictionary<string, Adapter>();
        private readonly ConcurrentQueue<UIMessage> _messages = new ConcurrentQueue<UIMessage>();
        private Dictionary<string, string> _resources;
        private EngineEnvironment _environment;
        private string _environmentPath = string.Empty;
        private bool _shutDown;

        public EngineClass()
        {
            var folder = Environment.GetEnvironmentVariable("TESTSTAND_DIR");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw StandIn.Fail($"TestStand is not installed: set TESTSTAND_DIR to the TestStand folder (now '{folder}').");
            }

            _tsApp = FileLocator.Normalize(folder);
            var settingsPath = Path.Combine(_tsApp, "TestStand.xml");
            var settings = StandIn.Load(settingsPath, "TestStand", "TestStand settings file").Root;
            VersionString = (string)settings.Attribute("Version");
            var version = (VersionString ?? string.Empty).Split('.');
            var numbers = version.Select(part => int.TryParse(part, out var number) && number >= 0 ? number : -1).ToArray();
            if (version.Length < 2 || version.Length > 4 || numbers.Contains(-1))
            {
                throw StandIn.Fail($"The TestStand settings file '{settingsPath}' has an invalid Version '{VersionString}'.");
            }

            MajorVersion = numbers[0] >= 2000 ? numbers[0] - 2000 : numbers[0];
            MinorVersion = numbers[1];
            BuildVersion = numbers.Length > 3 ? numbers[3] : 0;

            _publicDocumentsDir = Path.Combine(_tsApp, "Public");
            _applicationDataDir = Path.Combine(_tsApp, "AppData");
            foreach (var entry in settings.Elements())
            {
                var kind = (string)entry.Attribute("Kind");
                var path = (string)entry.Attribute("Path");
                var isFolder = entry.Name == "Folder"
                    && (kind == nameof(TestStandPaths.TestStandPublicDocumentsDir) || kind == nameof(TestStandPaths.ApplicationDataDir));
                if (string.IsNullOrEmpty(path) || !(isFolder || (entry.Name == "SearchDirectory" && kind == null)))
                {
                    throw StandIn.Fail($"The TestStand settings file '{settingsPath}' has an invalid entry: {entry}");
                }

                var fullPath = FileLocator.Combine(_tsApp, path);
                if (!isFolder)
                {
                    _searchDirectories.Add(fullPath);
                }
                else if (kind == nameof(TestStandPaths.TestStandPublicDocumentsDir))
                {
                    _publicDocumentsDir = fullPath;
                }
                else
                {
                    _applicationDataDir = fullPath;
                }
            }

            foreach (var keyName in Module.AdapterKeyNames)
            {
                _adapters[keyName] = keyName == "Sequence Adapter" ? new SequenceAdapter(this)
                    : keyName == "G Flexible VI Adapter" ? new LabVIEWAdapter()
                    : new Adapter();
            }
        }

        public string VersionString { get; }
        public int MajorVersion { get; }
        public int MinorVersion { get; }
        public int BuildVersion { get; }
        public WorkspaceFile CurrentWorkspaceFile { get; set; }
        public bool UIMessagePollingEnabled { get; set; }
        public bool PersistConfigFile { get; set; }
        public bool RequireUserLogin { get; set; }
        public StationOptions StationOptions { get; } = new StationOptions();
        public bool IsUIMessageQueueEmpty => _messages.IsEmpty;

        public string GetTestStandPath(TestStandPaths pathType)
        {
            var redirected = _environment?.GetResolvedPath(pathType);
            if (redirected != null)
            {
                return redirected;
            }

            switch (pathType)
            {
                case TestStandPaths.TsApp:
                    return _tsApp;
                case TestStandPaths.BinDir:
                    return Path.Combine(_tsApp, "Bin");
                case TestStandPaths.TestStandPublicDocumentsDir:
                case TestStandPaths.UsersPublicDocumentsDir:
                    return _publicDocumentsDir;
                case TestStandPaths.ApplicationDataDir:
                case TestStandPaths.AppDataDir:
                    return _applicationDataDir;
                case TestStandPaths.DefaultConfigurationDir:
                    return Path.Combine(GetTestStandPath(TestStandPaths.ApplicationDataDir), "Cfg");
                case TestStandPaths.GlobalConfigurationDir:
                    return Path.Combine(_applicationDataDir, "Cfg");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// promptOptions is ignored and changed is always false, so this stub never asks the user
        /// for a file; TestStand can prompt for it when FindFilePromptForFile is given.
        /// </summary>
        public bool FindFile(string fileToFind, out string absolutePath, out bool changed, FindFilePromptOptions promptOptions,
            FindFileSearchListOptions searchListOptions, bool unused, object currentSequenceFile)
        {
            changed = false;
            var besideFile = searchListOptions.HasFlag(FindFileSearchListOptions.SearchCurrentSequenceFile) ? currentSequenceFile as SequenceFile : null;
            absolutePath = Locate(fileToFind, besideFile);
            return absolutePath != null;
        }

        /// <summary>
        /// flags and handlerType are ignored, and each call parses the file again into a new
        /// SequenceFile; TestStand instead keeps loaded sequence files in its cache and hands back
        /// the cached file.
        /// </summary>
        public SequenceFile GetSequenceFileEx(string path, int flags, TypeConflictHandlerTypes handlerType)
        {
            return LoadSequenceFile(path);
        }

        /// <summary>
        /// Always returns true and releases nothing, since this stub keeps no file cache, unlike
        /// TestStand, which releases its cached reference to the file.
        /// </summary>
        public bool ReleaseSequenceFileEx(SequenceFile sequenceFile, int options)
        {
            return true;
        }

        public WorkspaceFile OpenWorkspaceFile(string path, int options, TypeConflictHandlerTypes handlerType)
        {
            ThrowIfShutDown();
            return new WorkspaceFile(path);
        }

        public Expression NewExpression()
        {
            return new Expression();
        }

        public string GetEnvironmentPath()
        {
            return _environmentPath;
        }

        public void LoadEnvironment(string environmentPath)
        {
            EngineEnvironment environment = null;
            if (!string.IsNullOrEmpty(environmentPath))
            {
                environment = new EngineEnvironment();
                environment.ReadFile(environmentPath);
            }

            _environment = environment;
            _environmentPath = environmentPath ?? string.Empty;
        }

        /// <summary>
        /// Only the English resource folder is read, whatever language the station uses, where
        /// TestStand reads the files of its current language; found receives a boxed bool.
        /// </summary>
        public string GetResourceString(string section, string symbol, string defaultString, out object found)
        {
            _resources = _resources ?? LoadResources();
            var isFound = _resources.TryGetValue(section + "\n" + symbol, out var text);
            found = isFound;
            return isFound ? text : defaultString;
        }

        public Adapter GetAdapterByKeyName(string keyName)
        {
            return keyName != null && _adapters.TryGetValue(keyName, out var adapter) ? adapter : null;
        }

        /// <summary>
        /// All four arguments are ignored: the result is always an empty Property element with no
        /// owner file or step, where TestStand creates a property of the requested value type,
        /// array form or named type.
        /// </summary>
        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeName, int options)
        {
            return new PropertyObject(new System.Xml.Linq.XElement("Property"), null, null);
        }

        /// <summary>
        /// TestStand starts a new execution of the sequence here; this stub always throws, whatever
        /// the arguments.
        /// </summary>
        public Execution NewExecution(SequenceFile sequenceFile, string sequenceName, SequenceFile processModel, bool breakAtFirstStep,
            int executionTypeMask, object sequenceArgs, object editArgs, object interactiveArgs)
        {
            throw new NotSupportedException("Executions are not part of the TestStand stand-in.");
        }

        public void UnloadAllModules()
        {
            // No code modules are ever loaded.
        }

        public UIMessage GetUIMessage()
        {
            return _messages.TryDequeue(out var message) ? message : throw StandIn.Fail("The UI message queue is empty.");
        }

        // Each pass posts the shut-down-complete message; after the final pass the engine loads no more files.
        public void ShutDown(bool final)
        {
            _messages.Enqueue(new UIMessage(UIMessageCodes.UIMsg_ShutDownComplete));
            _shutDown = final;
        }

        /// <summary>
        /// Empty body: the option and its value are dropped, where TestStand applies them to the
        /// engine.
        /// </summary>
        public void SetInternalOption(InternalOptions option, object value)
        {
        }

        public void LoadTypePaletteFilesEx(TypeConflictHandlerTypes handlerType, int options)
        {
            // The stand-in has no type palettes.
        }

        // The engine's file search: a rooted path as it is; a relative one beside the given sequence file, then in the
        // search directories. Null when not found.
        internal string Locate(string path, SequenceFile besideFile, params string[] moreFolders)
        {
            var folders = new List<string>();
            if (besideFile != null)
            {
                folders.Add(Path.GetDirectoryName(besideFile.Path));
            }

            folders.AddRange(_searchDirectories);
            folders.AddRange(moreFolders);
            return FileLocator.Find(path, folders);
        }

        internal SequenceFile LoadSequenceFile(string path)
        {
            ThrowIfShutDown();
            var fullPath = string.IsNullOrEmpty(path) ? path : FileLocator.Normalize(path);
            var document = StandIn.Load(fullPath, "SequenceFile", "sequence file", System.Xml.Linq.LoadOptions.PreserveWhitespace);
            var groups = new[] { null, "Setup", "Main", "Cleanup" };
            foreach (var sequence in document.Root.Elements("Sequence"))
            {
                var invalid = string.IsNullOrEmpty((string)sequence.Attribute("Name")) ? sequence : sequence.Elements("Step").FirstOrDefault(step =>
                    string.IsNullOrEmpty((string)step.Attribute("Name")) || string.IsNullOrEmpty((string)step.Attribute("Adapter"))
                    || !groups.Contains((string)step.Attribute("Group")));
                if (invalid != null)
                {
                    throw StandIn.Fail($"The sequence file '{fullPath}' is invalid: a Sequence needs a Name, a Step needs a Name, an Adapter "
                        + $"and a Group of Setup, Main or Cleanup (default Main). Found: <{invalid.Name} {string.Join(" ", invalid.Attributes())}>");
                }
            }

            return new SequenceFile(this, fullPath, document);
        }

        private void ThrowIfShutDown()
        {
            if (_shutDown)
            {
                throw StandIn.Fail("The TestStand engine has been shut down.");
            }
        }

        private Dictionary<string, string> LoadResources()
        {
            var resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var folder = Path.Combine(_tsApp, "Components", "Language", "English");
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.ini").OrderBy(file => file, StringComparer.Ordinal) : Enumerable.Empty<string>();
            foreach (var file in files)
            {
                var section = string.Empty;
                foreach (var line in File.ReadAllLines(file).Select(text => text.Trim()))
                {
                    var equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (equals > 0 && !line.StartsWith(";"))
                    {
                        var value = line.Substring(equals + 1).Trim();
                        resources[section + "\n" + line.Substring(0, equals).Trim()] = StandIn.TryParseStringLiteral(value, out var text) ? text : value;
                    }
                }
            }

            return resources;
        }
    }

    public interface IEngineInitializationSettings
    {
        void SetEnvironmentPath(string environmentPath);
    }

    public class EngineInitializationSettingsClass : TestStandObject, IEngineInitializationSettings
    {
        public void SetEnvironmentPath(string environmentPath)
        {
            // The stand-in's engine takes its environment from LoadEnvironment only.
        }
    }

    public class StationOptions : TestStandObject
    {
        public bool EnableUserPrivilegeChecking { get; set; } = true;
        public int PreloadProgressDelay { get; set; }
        public int DebugOptions { get; set; }
        public int ExecutionMask { get; set; }
        public RTEOptions RTEOption { get; set; }
    }

    public class UIMessage : TestStandObject
    {
        internal UIMessage(UIMessageCodes code)
        {
            Event = code;
        }

        public UIMessageCodes Event { get; }

        public void Acknowledge()
        {
        }
    }

    // Adapters are looked up by key name; the sequence and LabVIEW adapters are subclasses in the adapter API.
    public class Adapter : TestStandObject
    {
        internal Adapter()
        {
        }
    }

    // A return type only: the stand-in creates no executions.
    public class Execution : TestStandObject
    {
        private Execution()
        {
        }
    }
}
