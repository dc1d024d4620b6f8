// Stand-in for the LabVIEW distribution interface (NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport),
// the component that has LabVIEW stage VIs, projects and libraries for a build. LabVIEW itself is not rebuilt: this
// stand-in copies the files into the stage under the build options and relinks them, reading them in these plain
// formats of its own:
// - Settings: the environment variable LABVIEW_DIR names the LabVIEW folder, which holds LabVIEW.xml,
//   <LabVIEW Version="19.0f2" Bitness="64"/>, and the vi.lib, user.lib and instr.lib folders.
// - A VI (.vi, .vit, .ctl) is a text file. Lines "SubVI=<path>" name the VIs it calls (relative to its folder, rooted,
//   or below <vilib>, <userlib> or <instrlib>, LabVIEW's libraries), "Password=<text>" its password and
//   "Diagram=<text>" its block diagram; other lines are kept as they are.
// - An LLB or packed library (.llb, .lvlibp) is a file; a path below it ("x.llb/a.vi") names a member.
// - A LabVIEW project (.lvproj) is XML: <Item Name= Type= URL=> elements, URL relative to the project's folder; build
//   specifications are <Item Type="Packed Library"> elements under the item of Type "Build", with
//   <Property Name="Bld_localDestDir"> and <Property Name="Bld_targetName">.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.TestStand.Interop.AdapterAPI;
using NationalInstruments.TestStand.InterProcessCommunication.Common.LogMessages;

namespace NationalInstruments.PackageBuilder.Plugins.LVDistributionSupport
{
    public enum LVAppBitness
    {
        Bits32,
        Bits64
    }

    public interface ILVDistributionInterface
    {
        event EventHandler<MessageLoggedEventArgs> MessageLogged;

        IEnumerable<IEnumerable<string>> InitializationDetails { get; }

        LVAppBitness Bitness { get; }

        string LabVIEWVersionYear { get; }

        string LabVIEWVersionString { get; }

        bool ValidSession();

        void StageDistribution(LVProject[] projects, LVCodeFile[] looseVIs, TopLevelItemPath[] topLevelItemPaths, BuildOptions buildOptions,
            CancellationToken token, out Dictionary<string, PathTransform[]> pathTransformsByProject, out string[] dependencyPackageNames,
            out List<string> messages);

        void GetVIsInProject(string projectPath, out List<LVCodeFile> codeFiles, out List<string> notIncludedFiles);

        void UpdateBuildSpecificationOutputPath(string lvProjectPath, string buildSpecificationName, string outputDirectory);
    }

    public class MessageLoggedEventArgs : EventArgs
    {
        public MessageLoggedEventArgs(LdiLogMessage message)
        {
            Message = message;
        }

        public LdiLogMessage Message { get; }
    }

    /// <summary>
    /// A VI, control, class, library or other LabVIEW file to stage. A project item whose destination is empty keeps
    /// its place relative to its project; staging then fills the destination in.
    /// </summary>
    public class LVCodeFile
    {
        public LVCodeFile(LabVIEWCallTypes callType, string sourcePath, string classPath, string destinationRelativePath,
            string destinationBinaryPath = "", string callingSequenceFilePath = "", string callingStepId = "", bool isExportedVi = false)
        {
            CallType = callType;
            SourcePath = sourcePath;
            ClassPath = classPath;
            DestinationRelativePath = destinationRelativePath;
            DestinationBinaryPath = destinationBinaryPath;
            CallingSequenceFilePath = callingSequenceFilePath;
            CallingStepId = callingStepId;
            IsExportedVi = isExportedVi;
        }

        public LabVIEWCallTypes CallType { get; }
        public string SourcePath { get; }
        public string ClassPath { get; }
        /// <summary>Relative to the target root directory.</summary>
        public string DestinationRelativePath { get; internal set; }
        public string DestinationBinaryPath { get; }
        public string CallingSequenceFilePath { get; }
        public string CallingStepId { get; }
        public bool IsExportedVi { get; }
    }

    public class LVProject
    {
        private readonly List<LVCodeFile> _projectItems;

        public LVProject(string sourcePath, string destinationRelativePath, IEnumerable<LVCodeFile> projectItems)
        {
            SourcePath = sourcePath;
            DestinationRelativePath = destinationRelativePath;
            _projectItems = projectItems.ToList();
        }

        public string SourcePath { get; }
        /// <summary>Relative to the target root directory.</summary>
        public string DestinationRelativePath { get; }
        public IEnumerable<LVCodeFile> ProjectItems => _projectItems;

        public void AddProjectItem(LVCodeFile projectItem)
        {
            _projectItems.Add(projectItem);
        }

        public void AddProjectItems(IEnumerable<LVCodeFile> projectItems)
        {
            // Materialized first: the caller's sequence may read ProjectItems while it is enumerated.
            _projectItems.AddRange(projectItems.ToList());
        }
    }

    /// <summary>A VI that is a distribution item itself, in the target root it is staged to by its own call.</summary>
    public class TopLevelItemPath
    {
        public TopLevelItemPath(string sourceAbsolutePath, string targetRootDirectory)
        {
            SourceAbsolutePath = sourceAbsolutePath;
            TargetRootDirectory = targetRootDirectory;
        }

        public string SourceAbsolutePath { get; }
        public string TargetRootDirectory { get; }
    }

    public class BuildOptions
    {
        public BuildOptions(string stageDataDirectory, string targetRootDirectory)
        {
            StageDataDirectory = stageDataDirectory;
            TargetRootDirectory = targetRootDirectory;
        }

        public string StageDataDirectory { get; }
        /// <summary>The NI path name of the target root directory, relative to the stage directory.</summary>
        public string TargetRootDirectory { get; }
        public bool OutputPpls { get; set; }
        public bool RemoveBlockDiagrams { get; set; }
        public bool CheckForBrokenVis { get; set; }
        public bool ApplyNewPassword { get; set; }
        public string NewPassword { get; set; }
        /// <summary>Where support VIs go, relative to the target root; an LLB when it ends with ".llb".</summary>
        public string ViDirectory { get; set; }
        public PplOptions PplOptions { get; } = new PplOptions();
        public LVOptions LVOptions { get; } = new LVOptions();
        public LVOptimizations LVOptimizations { get; } = new LVOptimizations();
    }

    public class PplOptions
    {
        public bool MakeDebuggablePpl { get; set; }
        public bool PplDist_IncludeUserLib { get; set; }
        public bool PplDist_IncludeViLib { get; set; }
        public bool PplDist_IncludeInstrLib { get; set; }
        public string PplLegalCopyright { get; set; }
        public string PplCompanyName { get; set; }
        public bool SetPplVersionIndependent { get; set; }
        public bool PplIncludeSource { get; set; }
        /// <summary>Where the PPL's source files go, relative to the target root.</summary>
        public string PplSourceTargetRoot { get; set; }
    }

    public class LVOptions
    {
        public bool ExcludeViLib { get; set; }
        public bool ExcludeUserLib { get; set; }
        public bool ExcludeInstrLib { get; set; }
        public bool RemoveUnusedMembersOfProjectLibraries { get; set; }
        public bool ModifyProjectAfterRemovingMembers { get; set; }
    }

    public class LVOptimizations
    {
        public bool RemoveUnusedComponents { get; set; }
    }

    /// <summary>Where a source file ended up in the stage.</summary>
    public class PathTransform
    {
        public PathTransform(string originalPath, string newPath)
        {
            OriginalPath = originalPath;
            NewPath = newPath;
        }

        public string OriginalPath { get; }
        /// <summary>The absolute staged path; for a member of a container, the container's path plus the member.</summary>
        public string NewPath { get; }
    }

    /// <summary>Thrown when a call into LabVIEW fails.</summary>
    public class ViCallException : Exception
    {
        public ViCallException(string message) : base(message)
        {
        }
    }

    /// <summary>Times steps of an initialization; the rows cross AppDomains, so they are kept as plain arrays.</summary>
    [Serializable]
    public class TimingDetailsContainer
    {
        private readonly List<string[]> _details = new List<string[]>();
        [NonSerialized]
        private Stopwatch _stopwatch = new Stopwatch();

        public IEnumerable<IEnumerable<string>> Details => _details.ToArray();

        public void Restart()
        {
            _stopwatch.Restart();
        }

        public void Add(string label)
        {
            _details.Add(new[] { label, _stopwatch.Elapsed.TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s" });
        }
    }

    public sealed class LVDistributionInterface : ILVDistributionInterface, IDisposable
    {
        public const string SettingName = "LABVIEW_DIR";
        // Shown when a message's details are files that could not be staged.
        private const int FilesNotStagedCode = -19053;
        private static readonly string[] _viExtensions = { ".vi", ".vit", ".ctl" };

        private readonly IFileSystemAccessor _fileSystemAccessor;
        private readonly ILogger _logger;
        private readonly string _labviewDirectory;
        private bool _disposed;

        /// <param name="disableOverridePpls">Packed libraries are staged the same way either way.</param>
        public LVDistributionInterface(IFileSystemAccessor fileSystemAccessor, ILogger logger, string nipbSupportBaseDirectory, bool disableOverridePpls)
        {
            _fileSystemAccessor = fileSystemAccessor;
            _logger = logger;
            _labviewDirectory = Environment.GetEnvironmentVariable(SettingName);
            var settingsPath = string.IsNullOrEmpty(_labviewDirectory) ? null : Path.Combine(_labviewDirectory, "LabVIEW.xml");
            if (settingsPath == null || !File.Exists(settingsPath))
            {
                throw new DetailedException("LabVIEW is not installed: " + SettingName + " must name a LabVIEW folder that holds LabVIEW.xml.");
            }

            var settings = XDocument.Load(settingsPath).Root;
            LabVIEWVersionString = (string)settings.Attribute("Version") ?? string.Empty;
            LabVIEWVersionYear = "20" + LabVIEWVersionString.Split('.')[0];
            Bitness = (string)settings.Attribute("Bitness") == "32" ? LVAppBitness.Bits32 : LVAppBitness.Bits64;
            InitializationDetails = new[]
            {
                new[] { "LabVIEW:", _labviewDirectory },
                new[] { "Support files:", nipbSupportBaseDirectory }
            };
        }

        public event EventHandler<MessageLoggedEventArgs> MessageLogged;

        public IEnumerable<IEnumerable<string>> InitializationDetails { get; }

        public LVAppBitness Bitness { get; }

        public string LabVIEWVersionYear { get; }

        public string LabVIEWVersionString { get; }

        public bool ValidSession()
        {
            return !_disposed;
        }

        public void Dispose()
        {
            _disposed = true;
        }

        public void StageDistribution(LVProject[] projects, LVCodeFile[] looseVIs, TopLevelItemPath[] topLevelItemPaths, BuildOptions buildOptions,
            CancellationToken token, out Dictionary<string, PathTransform[]> pathTransformsByProject, out string[] dependencyPackageNames,
            out List<string> messages)
        {
            var staging = new Staging(this, buildOptions, topLevelItemPaths);
            foreach (var project in projects)
            {
                token.ThrowIfCancellationRequested();
                staging.StageProject(project);
            }

            foreach (var looseVI in looseVIs)
            {
                token.ThrowIfCancellationRequested();
                staging.StageCodeFile(looseVI, string.Empty);
            }

            staging.StageSupportVIsAndRelink();
            pathTransformsByProject = staging.Transforms.ToDictionary(entry => entry.Key, entry => entry.Value.ToArray());
            // The stand-in knows no packages that the staged files need.
            dependencyPackageNames = new string[0];
            messages = staging.Messages;

            Raise(new LdiLogMessage("Staged " + staging.StagedFileCount + " LabVIEW files into " + staging.TargetRoot, 0, LogLevel.Info));
            if (staging.FilesNotStaged.Any())
            {
                var root = new LdiLogDetailData();
                root.Children.AddRange(staging.FilesNotStaged.Select(path => new LdiLogDetailData(path)));
                Raise(new LdiLogMessage("Some LabVIEW files could not be staged.", FilesNotStagedCode, LogLevel.Warning,
                    new LdiLogDetails(new[] { "LOG_HEADER_FILE" }, root)));
            }
        }

        public void GetVIsInProject(string projectPath, out List<LVCodeFile> codeFiles, out List<string> notIncludedFiles)
        {
            codeFiles = new List<LVCodeFile>();
            notIncludedFiles = new List<string>();
            foreach (var itemPath in GetProjectItemPaths(projectPath))
            {
                if (File.Exists(itemPath))
                {
                    codeFiles.Add(new LVCodeFile(LabVIEWCallTypes.kNormal, itemPath, string.Empty, string.Empty));
                }
                else
                {
                    notIncludedFiles.Add(itemPath);
                }
            }
        }

        public void UpdateBuildSpecificationOutputPath(string lvProjectPath, string buildSpecificationName, string outputDirectory)
        {
            var project = XDocument.Load(lvProjectPath.NormalizePathSeparators());
            var buildSpecification = GetBuildSpecifications(project).FirstOrDefault(item => (string)item.Attribute("Name") == buildSpecificationName)
                ?? throw new ViCallException("The project " + lvProjectPath + " has no build specification named \"" + buildSpecificationName + "\".");
            SetProperty(buildSpecification, "Bld_localDestDir", outputDirectory);
            project.Save(lvProjectPath.NormalizePathSeparators());
        }

        private void Raise(LdiLogMessage message)
        {
            MessageLogged?.Invoke(this, new MessageLoggedEventArgs(message));
        }

        private static IEnumerable<XElement> GetBuildSpecifications(XDocument project)
        {
            return project.Descendants("Item").Where(item => (string)item.Attribute("Type") == "Build").Elements("Item");
        }

        private static void SetProperty(XElement item, string name, string value)
        {
            var property = item.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == name);
            if (property == null)
            {
                item.Add(new XElement("Property", new XAttribute("Name", name), value));
            }
            else
            {
                property.Value = value;
            }
        }

        /// <summary>The full paths of the project's file items, build specifications left out.</summary>
        private static IEnumerable<string> GetProjectItemPaths(string projectPath)
        {
            var projectDirectory = Path.GetDirectoryName(projectPath.NormalizePathSeparators());
            var project = XDocument.Load(projectPath.NormalizePathSeparators());
            return project.Descendants("Item")
                .Where(item => item.Attribute("URL") != null && !item.Ancestors("Item").Any(a => (string)a.Attribute("Type") == "Build"))
                .Select(item => Path.GetFullPath(Path.Combine(projectDirectory, ((string)item.Attribute("URL")).NormalizePathSeparators())));
        }

        /// <summary>A "SubVI=" line's path: relative to the calling VI's folder, rooted, or in &lt;vilib&gt;, &lt;userlib&gt; or &lt;instrlib&gt;.</summary>
        private string ResolveSubVI(string callerPath, string line)
        {
            var path = line.Substring("SubVI=".Length).NormalizePathSeparators();
            foreach (var library in new[] { "vi.lib", "user.lib", "instr.lib" })
            {
                var symbol = "<" + library.Replace(".", string.Empty) + ">";
                if (path.StartsWith(symbol, StringComparison.OrdinalIgnoreCase))
                {
                    return Path.Combine(_labviewDirectory, library) + path.Substring(symbol.Length);
                }
            }

            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(callerPath), path));
        }

        private static bool IsVI(string path)
        {
            return _viExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Splits a path below an existing .llb or .lvlibp file into the container and the member.</summary>
        private static bool TrySplitContainer(string path, out string container, out string member)
        {
            for (var parent = Path.GetDirectoryName(path); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
            {
                var extension = Path.GetExtension(parent);
                if ((extension.Equals(".llb", StringComparison.OrdinalIgnoreCase) || extension.Equals(".lvlibp", StringComparison.OrdinalIgnoreCase)) && File.Exists(parent))
                {
                    container = parent;
                    member = path.Substring(parent.Length + 1);
                    return true;
                }
            }

            container = member = null;
            return false;
        }

        /// <summary>One staging call: what was copied where, and what is left to report.</summary>
        private sealed class Staging
        {
            private readonly LVDistributionInterface _ldi;
            private readonly BuildOptions _options;
            private readonly TopLevelItemPath[] _topLevelItemPaths;
            // Source path -> staged path, for relinking.
            private readonly Dictionary<string, string> _stagedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            private readonly List<(string Source, string Staged)> _stagedVIs = new List<(string Source, string Staged)>();
            private int _stagedFileCount;

            public Staging(LVDistributionInterface ldi, BuildOptions options, TopLevelItemPath[] topLevelItemPaths)
            {
                _ldi = ldi;
                _options = options;
                _topLevelItemPaths = topLevelItemPaths;
                TargetRoot = Path.Combine(options.StageDataDirectory.NormalizePathSeparators(), options.TargetRootDirectory.NormalizePathSeparators());
            }

            public string TargetRoot { get; }
            public Dictionary<string, List<PathTransform>> Transforms { get; } = new Dictionary<string, List<PathTransform>>();
            public List<string> Messages { get; } = new List<string>();
            public List<string> FilesNotStaged { get; } = new List<string>();
            public int StagedFileCount => _stagedFileCount;

            /// <summary>
            /// Stages the project's items, then the project, relinked to where its items went. An item without a destination
            /// keeps its place relative to the project.
            /// </summary>
            public void StageProject(LVProject project)
            {
                var key = _options.OutputPpls ? project.SourcePath : string.Empty;
                var projectSourceDirectory = Path.GetDirectoryName(project.SourcePath.NormalizePathSeparators());
                var projectDestinationDirectory = GetDirectoryName(project.DestinationRelativePath);
                foreach (var item in project.ProjectItems)
                {
                    if (string.IsNullOrEmpty(item.DestinationRelativePath))
                    {
                        item.DestinationRelativePath = Path.Combine(projectDestinationDirectory, GetPathInProject(projectSourceDirectory, item.SourcePath));
                    }

                    StageCodeFile(item, key);
                }

                var stagedProject = StageFile(project.SourcePath, project.DestinationRelativePath, key);
                if (stagedProject != null && _options.OutputPpls)
                {
                    BuildPackedLibrary(project, key);
                }
            }

            public void StageCodeFile(LVCodeFile codeFile, string key)
            {
                if (string.IsNullOrEmpty(codeFile.ClassPath))
                {
                    StageFile(codeFile.SourcePath, codeFile.DestinationRelativePath, key);
                    return;
                }

                // A class member: the class goes to the destination, its member VI beside it.
                StageFile(codeFile.ClassPath, codeFile.DestinationRelativePath, key);
                StageFile(codeFile.SourcePath, Path.Combine(GetDirectoryName(codeFile.DestinationRelativePath), Path.GetFileName(codeFile.SourcePath.NormalizePathSeparators())), key);
            }

            /// <summary>Support VIs are the VIs that staged VIs call and that are not staged themselves.</summary>
            public void StageSupportVIsAndRelink()
            {
                for (var i = 0; i < _stagedVIs.Count; i++)
                {
                    var (sourceVI, stagedVI) = _stagedVIs[i];
                    var lines = File.ReadAllLines(stagedVI).ToList();
                    for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
                    {
                        lines[lineIndex] = ProcessLine(lines[lineIndex], sourceVI, stagedVI);
                    }

                    File.WriteAllLines(stagedVI, lines.Where(line => line != null));
                }
            }

            private string ProcessLine(string line, string sourceVI, string stagedVI)
            {
                if (line.StartsWith("Diagram=", StringComparison.Ordinal) && _options.RemoveBlockDiagrams)
                {
                    return null;
                }

                if (line.StartsWith("Password=", StringComparison.Ordinal) && _options.ApplyNewPassword)
                {
                    return "Password=" + _options.NewPassword;
                }

                if (!line.StartsWith("SubVI=", StringComparison.Ordinal))
                {
                    return line;
                }

                var subVI = _ldi.ResolveSubVI(sourceVI, line);
                if (GetExcludedLibraryPath(subVI) is string libraryPath)
                {
                    return "SubVI=" + libraryPath;
                }

                var stagedSubVI = GetStagedPath(subVI) ?? StageSupportVI(subVI, sourceVI);
                return stagedSubVI == null ? line : "SubVI=" + Path.GetDirectoryName(stagedVI).MakeRelativePathTo(stagedSubVI);
            }

            private string GetStagedPath(string sourcePath)
            {
                if (_stagedPaths.TryGetValue(sourcePath, out var stagedPath))
                {
                    return stagedPath;
                }

                return TrySplitContainer(sourcePath, out var container, out var member) && _stagedPaths.TryGetValue(container, out var stagedContainer)
                    ? Path.Combine(stagedContainer, member)
                    : null;
            }

            /// <returns>Where the VI was staged, or null when it is left where it is.</returns>
            private string StageSupportVI(string sourcePath, string callerPath)
            {
                if (_topLevelItemPaths.Any(item => string.Equals(item.SourceAbsolutePath.NormalizePathSeparators(), sourcePath, StringComparison.OrdinalIgnoreCase)))
                {
                    // Staged by its own call, in its own target root.
                    return null;
                }

                if (!File.Exists(sourcePath) && !TrySplitContainer(sourcePath, out _, out _))
                {
                    if (_options.CheckForBrokenVis)
                    {
                        Messages.Add("The VI " + callerPath + " is broken: the VI " + sourcePath + " that it calls is missing.");
                    }

                    return null;
                }

                var viDirectory = (_options.ViDirectory ?? string.Empty).NormalizePathSeparators();
                if (Path.GetExtension(viDirectory).Equals(".llb", StringComparison.OrdinalIgnoreCase))
                {
                    return AddToLlb(sourcePath, viDirectory);
                }

                return StageFile(sourcePath, Path.Combine(viDirectory, Path.GetFileName(sourcePath)), string.Empty);
            }

            /// <returns>The symbolic path, such as "&lt;vilib&gt;/x.vi", of a VI in a library the options exclude; else null.</returns>
            private string GetExcludedLibraryPath(string sourcePath)
            {
                var excludedLibraries = new[]
                {
                    _options.LVOptions.ExcludeViLib ? "vi.lib" : null,
                    _options.LVOptions.ExcludeUserLib ? "user.lib" : null,
                    _options.LVOptions.ExcludeInstrLib ? "instr.lib" : null
                };
                var library = excludedLibraries.FirstOrDefault(l => l != null
                    && sourcePath.StartsWith(Path.Combine(_ldi._labviewDirectory, l) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                return library == null ? null : "<" + library.Replace(".", string.Empty) + ">" + sourcePath.Substring(Path.Combine(_ldi._labviewDirectory, library).Length);
            }

            /// <summary>Support VIs in an LLB: the LLB lists its members, each followed by the member's lines.</summary>
            private string AddToLlb(string sourcePath, string llbRelativePath)
            {
                var llbPath = Path.Combine(TargetRoot, llbRelativePath);
                var memberName = Path.GetFileName(sourcePath);
                var lines = File.ReadAllLines(sourcePath);
                Directory.CreateDirectory(Path.GetDirectoryName(llbPath));
                File.AppendAllLines(llbPath, new[] { "Member=" + memberName }.Concat(lines.Select(line => "  " + line)));
                var stagedPath = Path.Combine(llbPath, memberName);
                _stagedPaths[sourcePath] = stagedPath;
                _stagedFileCount++;
                AddTransform(string.Empty, sourcePath, stagedPath);
                // Members call each other by name inside the LLB, so their links stay as they are.
                foreach (var line in lines.Where(l => l.StartsWith("SubVI=", StringComparison.Ordinal)))
                {
                    var subVI = _ldi.ResolveSubVI(sourcePath, line);
                    if (GetStagedPath(subVI) == null && GetExcludedLibraryPath(subVI) == null)
                    {
                        StageSupportVI(subVI, sourcePath);
                    }
                }

                return stagedPath;
            }

            /// <returns>The staged path, or null when the source is missing.</returns>
            private string StageFile(string sourcePath, string destinationRelativePath, string key)
            {
                sourcePath = sourcePath.NormalizePathSeparators();
                var destinationPath = Path.Combine(TargetRoot, destinationRelativePath.NormalizePathSeparators());
                if (_stagedPaths.TryGetValue(sourcePath, out var stagedPath))
                {
                    return stagedPath;
                }

                var copyFrom = sourcePath;
                var copyTo = destinationPath;
                if (!File.Exists(sourcePath))
                {
                    if (!TrySplitContainer(sourcePath, out copyFrom, out var member) || !destinationPath.EndsWith(member, StringComparison.OrdinalIgnoreCase))
                    {
                        FilesNotStaged.Add(sourcePath);
                        Messages.Add("Could not stage " + sourcePath + ": the file does not exist.");
                        return null;
                    }

                    // A member of a container: the container is copied.
                    copyTo = destinationPath.Substring(0, destinationPath.Length - member.Length - 1);
                }

                _ldi._fileSystemAccessor.CreateDirectoryForFilePath(copyTo);
                _ldi._fileSystemAccessor.CopyFile(copyFrom, copyTo);
                _stagedFileCount++;
                _stagedPaths[copyFrom] = copyTo;
                _stagedPaths[sourcePath] = destinationPath;
                if (IsVI(copyTo))
                {
                    _stagedVIs.Add((copyFrom, copyTo));
                }
                else if (Path.GetExtension(copyTo).Equals(".lvproj", StringComparison.OrdinalIgnoreCase))
                {
                    RelinkProject(copyFrom, copyTo);
                }

                AddTransform(key, sourcePath, destinationPath);
                return destinationPath;
            }

            /// <summary>Points the staged project's items at where they were staged.</summary>
            private void RelinkProject(string sourceProjectPath, string stagedProjectPath)
            {
                var project = XDocument.Load(stagedProjectPath);
                var sourceDirectory = Path.GetDirectoryName(sourceProjectPath);
                foreach (var item in project.Descendants("Item").Where(i => i.Attribute("URL") != null))
                {
                    var itemSourcePath = Path.GetFullPath(Path.Combine(sourceDirectory, ((string)item.Attribute("URL")).NormalizePathSeparators()));
                    var itemStagedPath = GetStagedPath(itemSourcePath);
                    if (itemStagedPath != null)
                    {
                        item.SetAttributeValue("URL", Path.GetDirectoryName(stagedProjectPath).MakeRelativePathTo(itemStagedPath));
                    }
                }

                project.Save(stagedProjectPath);
            }

            /// <summary>
            /// A packed library beside the staged project, holding the project's items; the items' source goes to
            /// the PPL source folder when the options include it.
            /// </summary>
            private void BuildPackedLibrary(LVProject project, string key)
            {
                var projectDestinationDirectory = GetDirectoryName(project.DestinationRelativePath);
                var pplPath = Path.Combine(TargetRoot, projectDestinationDirectory, Path.GetFileNameWithoutExtension(project.SourcePath.NormalizePathSeparators()) + ".lvlibp");
                var members = project.ProjectItems.Select(item => Path.GetFileName(item.SourcePath.NormalizePathSeparators())).ToList();
                File.WriteAllLines(pplPath, new[]
                {
                    "Company=" + _options.PplOptions.PplCompanyName,
                    "Copyright=" + _options.PplOptions.PplLegalCopyright,
                    "Debuggable=" + _options.PplOptions.MakeDebuggablePpl
                }.Concat(members.Select(member => "Member=" + member)));
                foreach (var item in project.ProjectItems)
                {
                    AddTransform(key, item.SourcePath, Path.Combine(pplPath, Path.GetFileName(item.SourcePath.NormalizePathSeparators())));
                    if (_options.PplOptions.PplIncludeSource && File.Exists(item.SourcePath.NormalizePathSeparators()))
                    {
                        var sourceCopy = Path.Combine(TargetRoot, (_options.PplOptions.PplSourceTargetRoot ?? string.Empty).NormalizePathSeparators(), Path.GetFileName(item.SourcePath.NormalizePathSeparators()));
                        _ldi._fileSystemAccessor.CreateDirectoryForFilePath(sourceCopy);
                        _ldi._fileSystemAccessor.CopyFile(item.SourcePath.NormalizePathSeparators(), sourceCopy);
                    }
                }
            }

            private void AddTransform(string key, string originalPath, string newPath)
            {
                if (!Transforms.ContainsKey(key))
                {
                    Transforms.Add(key, new List<PathTransform>());
                }

                Transforms[key].Add(new PathTransform(originalPath, newPath));
            }

            private static string GetPathInProject(string projectDirectory, string itemPath)
            {
                itemPath = itemPath.NormalizePathSeparators();
                return itemPath.StartsWith(projectDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    ? itemPath.Substring(projectDirectory.Length + 1)
                    : Path.GetFileName(itemPath);
            }

            private static string GetDirectoryName(string relativePath)
            {
                return Path.GetDirectoryName(relativePath.NormalizePathSeparators()) ?? string.Empty;
            }
        }
    }
}
