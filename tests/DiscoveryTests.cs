/*
 * Exercises the plug-in's dependency discovery on sequence files, workspaces, project files and
 * unsupported files, all written into a temporary machine folder by TestHost. Each test writes its
 * fixture files, runs DiscoverDependencies on one path through Discover, and flattens the returned
 * item with Tree so a whole dependency tree is checked by a single string comparison. Tree walks
 * DependentItems recursively through AddTree, and before each item's dependents it lists that
 * item's transient dependencies through AddTransient, so the expected strings encode both nesting
 * and order. Log assertions read what the plug-in wrote through the host's logger during the same
 * discovery.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.PackageBuilder.Engine;
using Xunit;

namespace Tests
{
    /// <summary>Dependency discovery of sequence files, workspaces and other files.</summary>
    public class DiscoveryTests
    {
        /// <summary>
        /// Roots the given path in the machine folder and returns the out item unchanged, so a null
        /// item reaches the test and can be asserted.
        /// </summary>
        private static ISourceItem Discover(TestHost host, string path)
        {
            host.Plugin.DiscoverDependencies(Path.Combine(host.Machine, path), new SourceItemCreator(), CancellationToken.None, out var sourceItem);
            return sourceItem;
        }

        /// <summary>The tree as lines of paths relative to the machine folder, indented by depth; "~" marks transient dependencies.</summary>
        private static string Tree(TestHost host, ISourceItem item)
        {
            var lines = new List<string>();
            AddTree(host, item, string.Empty, lines);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// An item's own line comes first, then its transient dependencies, then its dependents,
        /// both two spaces deeper; for example Lib.lvproj at depth one prints "  Lib.lvproj"
        /// followed by "    ~VIs/InProject.vi".
        /// </summary>
        private static void AddTree(TestHost host, ISourceItem item, string indent, List<string> lines)
        {
            lines.Add(indent + Relative(host, item.AbsolutePath));
            AddTransient(host, item.TransientDependencies, indent + "  ", lines);
            foreach (var dependent in item.DependentItems)
            {
                AddTree(host, dependent, indent + "  ", lines);
            }
        }

        /// <summary>
        /// Transient dependencies carry a SourcePath rather than an AbsolutePath and are marked
        /// with "~"; only their own transient dependencies are nested, two more spaces in, since
        /// they have no dependent items to walk.
        /// </summary>
        private static void AddTransient(TestHost host, IEnumerable<ITransientDependency> dependencies, string indent, List<string> lines)
        {
            foreach (var dependency in dependencies)
            {
                lines.Add(indent + "~" + Relative(host, dependency.SourcePath));
                AddTransient(host, dependency.TransientDependencies, indent + "  ", lines);
            }
        }

        private static string Relative(TestHost host, string path)
        {
            // Drops the machine folder and one separator and turns backslashes into slashes, so
            // the expected trees read the same on every platform; for example Machine +
            // "/bin/c.dll" becomes "bin/c.dll". The path must lie under the machine folder, or
            // Substring gives a wrong result or throws.
            return path.Substring(host.Machine.Length + 1).Replace('\\', '/');
        }

        private static void WriteFiles(TestHost host, params string[] paths)
        {
            foreach (var path in paths)
            {
                // Project files get a well-formed empty project document; every other fixture only
                // has to exist, so its text just names it.
                host.Write(path, path.EndsWith(".lvproj") ? "<Project/>" : "content of " + path);
            }
        }

        [Fact]
        public void DiscoverDependencies_OfASequenceFile_FollowsEveryAdapterAndStepType()
        {
            using (var host = new TestHost())
            {
                // VIs/NotThere.vi, Lib/Tools.llb/Tool.vi and the GAC assembly are never written,
                // so the tree shows what each step type adds without relying on those files.
                WriteFiles(host, "bin/c.dll", "src/c.c", "src/c.prj", "src/c.cws", "Lib.lvproj", "VIs/InProject.vi", "VIs/Loose.vi",
                    "Classes/Meter.lvclass", "Classes/Read.vi", "Lib/Tools.llb", "bin/Net.dll", "bin/Sub.htb", "bin/Auto.dll", "py/run.py",
                    "data/limits.csv", "data/legacy.ini", "data/stream.csv", "tools/report.exe", "tools/old.exe", "Libs/Deploy.lvlib", "VIs/Async.vi", "bin/sub.dll");
                // Sub.seq has its own code module, so the expected tree shows discovery descending
                // into a referenced sequence file.
                host.Write("Sub.seq", "<SequenceFile><Sequence Name=\"Sub\"><Step Name=\"s\" Adapter=\"C/CVI Flexible Prototype Adapter\"><Module ModulePath=\"bin/sub.dll\"/></Step></Sequence></SequenceFile>");
                // One step per adapter or step type across the setup, main and cleanup groups;
                // paths come as plain backslash paths, quoted expressions and one forward-slash
                // expression, and all show up normalized in the expected tree.
                host.Write("Main.seq", @"<SequenceFile>
  <FileGlobals><Property Name=""SubFile"" Value=""Sub.seq""/></FileGlobals>
  <Sequence Name=""MainSequence"">
    <Step Name=""C"" Group=""Setup"" Adapter=""DLL Flexible Prototype Adapter""><Module ModulePath=""bin\c.dll"" SourceFilePath=""src\c.c"" ProjectFilePath=""src\c.prj"" WorkspaceFilePath=""src\c.cws""/></Step>
    <Step Name=""VI in project"" Adapter=""G Flexible VI Adapter""><Module CallType=""VI"" VIPath=""VIs\InProject.vi"" ProjectPath=""Lib.lvproj""/></Step>
    <Step Name=""Loose VI"" Adapter=""G Flexible VI Adapter""><Module CallType=""VI"" VIPath=""VIs\Loose.vi""/></Step>
    <Step Name=""VI in LLB"" Adapter=""G Flexible VI Adapter""><Module CallType=""VI"" VIPath=""Lib\Tools.llb\Tool.vi""/></Step>
    <Step Name=""Member"" Adapter=""G Flexible VI Adapter""><Module CallType=""ClassMember"" ClassPath=""Classes\Meter.lvclass"" VIPath=""Read.vi""/></Step>
    <Step Name=""Express"" Adapter=""G Flexible VI Adapter""><Module CallType=""VI"" VIType=""Express"" VIPath=""VIs\NotThere.vi""/></Step>
    <Step Name=""Sub"" Adapter=""Sequence Adapter""><Module SequenceFilePath=""Sub.seq""/></Step>
    <Step Name=""Sub by expression"" Adapter=""Sequence Adapter""><Module SequenceFilePath=""FileGlobals.SubFile"" SpecifyByExpression=""true""/></Step>
    <Step Name=""Same file"" Adapter=""Sequence Adapter""><Module UseCurrentFile=""true""/></Step>
    <Step Name=""Async"" Adapter=""Sequence Adapter"" Type=""NI_LV_RunVIAsynchronously""><Property Name=""VIModule""><Module CallType=""VI"" VIPath=""VIs\Async.vi""/></Property></Step>
    <Step Name=""Net"" Adapter=""DotNet Adapter""><Module AssemblyLocation=""File"" AssemblyPath=""bin\Net.dll""/></Step>
    <Step Name=""Gac"" Adapter=""DotNet Adapter""><Module AssemblyLocation=""GAC"" AssemblyPath=""System.Xml""/></Step>
    <Step Name=""HT"" Adapter=""HTBasic Adapter""><Module SubroutineFilePath=""bin\Sub.htb""/></Step>
    <Step Name=""Auto"" Adapter=""Automation Adapter""><Module FilePath=""bin\Auto.dll""/></Step>
    <Step Name=""Py"" Adapter=""Python Adapter""><Module ModulePath=""py\run.py"" PythonVirtualEnvironmentPath=""venv""/></Step>
    <Step Name=""Limits"" Adapter=""None Adapter"" Type=""NI_PropertyLoader""><Property Name=""PropertyLoaderSources""><Element><Property Name=""Options.CommonOptions.Source.Location"" Value=""@&quot;data\limits.csv&quot;""/></Element></Property></Step>
    <Step Name=""Legacy"" Adapter=""None Adapter"" Type=""NI_VariableAndPropertyLoader""><Property Name=""file.path"" Value=""data\legacy.ini""/></Step>
    <Step Name=""Deploy"" Adapter=""None Adapter"" Type=""NI_LV_DeployLibrary""><Property Name=""Libraries""><Element><Property Name=""LibraryPath"" Value=""&quot;Libs\\Deploy.lvlib&quot;""/></Element></Property></Step>
    <Step Name=""Exe"" Adapter=""None Adapter"" Type=""CallExecutable""><Property Name=""Executable"" Value=""tools\report.exe""/><Property Name=""SpecifyExeByExpr"" Value=""false""/></Step>
    <Step Name=""Older exe"" Adapter=""None Adapter"" Type=""CallExecutable""><Property Name=""Executable"" Value=""tools\old.exe""/></Step>
    <Step Name=""Csv"" Group=""Cleanup"" Adapter=""None Adapter"" Type=""NI_NewCsvFileInputRecordStream""><Property Name=""CsvFilePathExpr"" Value=""&quot;data/stream.csv&quot;""/><Property Name=""SpecifyPathByExpr"" Value=""true""/></Step>
  </Sequence>
</SequenceFile>");

                var item = Discover(host, "Main.seq");

                // The expected order follows the step order. The project VI becomes a transient
                // dependency of Lib.lvproj, the LLB member one of Lib/Tools.llb, and Read.vi one
                // of the class, resolved beside Meter.lvclass. Sub.seq is referenced both directly
                // and through FileGlobals.SubFile yet appears once, and the Express, GAC,
                // same-file and virtual-environment entries add nothing.
                Assert.Equal(string.Join("\n",
                    "Main.seq",
                    "  bin/c.dll", "  src/c.c", "  src/c.prj", "  src/c.cws",
                    "  Lib.lvproj", "    ~VIs/InProject.vi",
                    "  VIs/Loose.vi",
                    "  Lib/Tools.llb", "    ~Lib/Tools.llb/Tool.vi",
                    "  Classes/Meter.lvclass", "    ~Classes/Read.vi",
                    "  Sub.seq", "    bin/sub.dll",
                    "  VIs/Async.vi", "  bin/Net.dll", "  bin/Sub.htb", "  bin/Auto.dll", "  py/run.py",
                    "  data/limits.csv", "  data/legacy.ini", "  Libs/Deploy.lvlib", "  tools/report.exe", "  tools/old.exe", "  data/stream.csv"),
                    Tree(host, item));
                // A loose VI is marked for the plug-in to stage, while an executable is left for
                // staging outside the plug-in.
                Assert.True(item.DependentItems.Single(d => d.AbsolutePath.EndsWith("Loose.vi")).PluginWillStage);
                Assert.False(item.DependentItems.Single(d => d.AbsolutePath.EndsWith("report.exe")).PluginWillStage);
                // The virtual environment is not a tree entry; it only shows up in the log, with
                // two spaces after the colon.
                Assert.Contains("Python Virtual Environment:  venv", host.Log);
            }
        }

        [Fact]
        public void DiscoverDependencies_OfAWorkspace_WalksItsTreeAndAddsTheOptionsFile()
        {
            using (var host = new TestHost())
            {
                // Line.tso is written beside the workspace but not listed in it; the expected tree
                // still ends with it, as the file sharing the workspace's base name.
                WriteFiles(host, "ws/Line.tpj", "ws/Line.tso", "ws/bin/a.dll", "ws/doc.txt");
                // The module path is relative to the sequence file's own folder, so ../bin/a.dll
                // resolves to ws/bin/a.dll.
                host.Write("ws/seq/Test.seq", "<SequenceFile><Sequence Name=\"M\"><Step Name=\"a\" Adapter=\"DLL Flexible Prototype Adapter\"><Module ModulePath=\"../bin/a.dll\"/></Step></Sequence></SequenceFile>");
                // doc.txt is listed twice, inside the project and as a code module, yet the
                // expected tree holds it once, after the folder.
                host.Write("ws/Line.tsw", "<Workspace><Project Path=\"Line.tpj\"><File Path=\"doc.txt\"/></Project><Folder Name=\"Tests\"><SequenceFile Path=\"seq/Test.seq\"/></Folder><CodeModule Path=\"doc.txt\"/></Workspace>");

                var item = Discover(host, "ws/Line.tsw");

                // The Tests folder appears as a path under the workspace file itself, with its
                // sequence file and that file's DLL nested beneath it; the project file gets no
                // children even though the workspace lists one inside it.
                Assert.Equal(string.Join("\n",
                    "ws/Line.tsw", "  ws/Line.tpj", "  ws/Line.tsw/Tests", "    ws/seq/Test.seq", "      ws/bin/a.dll", "  ws/doc.txt", "  ws/Line.tso"),
                    Tree(host, item));
            }
        }

        [Fact]
        public void DiscoverDependencies_ReportsWhatItCannotFollow()
        {
            using (var host = new TestHost())
            {
                // Only ok.dll exists among the referenced modules; src\x.c and bin\gone.dll are
                // never written.
                WriteFiles(host, "bin/ok.dll", "Tests.tpj", "notes.txt");
                host.Write("Main.seq", @"<SequenceFile><Sequence Name=""Main"">
    <Step Name=""Broken"" Adapter=""DLL Flexible Prototype Adapter""><Module SourceFilePath=""src\x.c""/></Step>
    <Step Name=""Missing"" Adapter=""DLL Flexible Prototype Adapter""><Module ModulePath=""bin\gone.dll""/></Step>
    <Step Name=""Fine"" Adapter=""DLL Flexible Prototype Adapter""><Module ModulePath=""bin\ok.dll""/></Step>
  </Sequence></SequenceFile>");
                // The text is not XML, so opening it as a workspace is expected to fail.
                host.Write("Bad.tsw", "not a workspace");

                // A step that fails is logged and the following steps are still visited; a missing file is reported
                // and kept in the tree below the sequence file's path.
                Assert.Equal("Main.seq\n  Main.seq/bin/gone.dll\n  bin/ok.dll", Tree(host, Discover(host, "Main.seq")));
                // A step with a source file but no module path produces both a message naming the
                // step and a line giving the reason.
                Assert.Contains("Could not discover the dependencies of Broken.", host.Log);
                Assert.Contains("The code module path was not specified.", host.Log);
                // The missing dependency is logged as the step wrote it, backslash kept, while its
                // tree entry is normalized by Relative.
                Assert.Contains("The dependency bin\\gone.dll was not found.", host.Log);

                // A project file is returned alone and logged; a workspace that cannot be opened, and other files, give null.
                Assert.Equal("Tests.tpj", Tree(host, Discover(host, "Tests.tpj")));
                // Single requires exactly one log line that starts with "Message:" and mentions a
                // project, and that line must name the file.
                Assert.Contains("Tests.tpj", host.Log.Split('\n').Single(line => line.StartsWith("Message:") && line.Contains("project")));
                Assert.Null(Discover(host, "Bad.tsw"));
                // Unlike the step message, which names the step, this failure message names the
                // rooted path of the file.
                Assert.Contains("Could not discover the dependencies of " + Path.Combine(host.Machine, "Bad.tsw"), host.Log);
                // The .txt extension is outside the plug-in's list checked in PluginTests, and
                // such a file gives null without throwing.
                Assert.Null(Discover(host, "notes.txt"));
            }
        }
    }
}
