using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Example;
using NationalInstruments.PackageBuilder.Engine;
using Xunit;

namespace Tests
{
    /// <summary>Staging (BuildPostCopy) and the analysis rules.</summary>
    public class BuildTests
    {
        /// <summary>
        /// The destination root used in most items; StagedPublicDocuments maps it to the folder it
        /// was staged into.
        /// </summary>
        private const string PublicDocuments = "[TestStand Public Documents]";

        // Option positions in the plug-in's list.
        private const int ApplyNewPassword = 2, NewPassword = 3, PutSupportVIsInLlb = 5, SupportVILibraryBaseName = 6, ExcludeFilesFromVILib = 7,
            UseEnvironmentFile = 13, EnvironmentFilePath = 14, UseEnvironmentForStaging = 15, EnvironmentTargetRootDirectory = 17,
            EnvironmentTargetRootSubdirectory = 18, LabVIEWFilesTargetDistributionName = 19, EnvironmentTargetDistributionName = 20;

        /// <summary>
        /// A station: Main.seq calls a DLL of the Drivers package and a VI of the Tests package; the VI calls a support VI
        /// and a VI of LabVIEW's vi.lib.
        /// </summary>
        private static Solution WriteStation(TestHost host, params (int, string)[] options)
        {
            host.Write("Station/bin/Measure.dll", "a DLL");
            // A VI here is plain lines: SubVI= links, then Password= and Diagram=. The LabVIEW
            // staging test checks these exact lines after the build, so the line order matters.
            host.Write("Station/VIs/Run.vi", "SubVI=../Support/Helper.vi\nSubVI=<vilib>/Utility/Error.vi\nPassword=old\nDiagram=runs");
            host.Write("Station/Support/Helper.vi", "Diagram=helps");
            host.Write(Path.Combine(host.LabVIEWDirectory, "vi.lib", "Utility", "Error.vi"), "Diagram=errors");
            // The step order fixes the order of the <Module> elements that the tests index: 0 is
            // the DLL, 1 is Run.vi, and 2 is the express VI, whose content is the element text
            // rather than a path.
            host.Write("Station/Main.seq", @"<SequenceFile><Sequence Name=""Main"">
                <Step Name=""Measure"" Adapter=""DLL Flexible Prototype Adapter""><Module ModulePath=""bin\Measure.dll""/></Step>
                <Step Name=""Run"" Adapter=""G Flexible VI Adapter""><Module CallType=""VI"" VIPath=""VIs\Run.vi""/></Step>
                <Step Name=""Express"" Adapter=""G Flexible VI Adapter""><Module CallType=""VI"" VIType=""Express"">Diagram=configured in the step</Module></Step>
              </Sequence></SequenceFile>");
            // Main.seq and Run.vi go to the Tests package under Station, while Measure.dll goes to
            // Drivers under a sibling folder. The staged sequence file must therefore reach the
            // DLL across packages.
            return host.WriteSolution("Station/Station.solution",
                "<Package Name=\"Tests\" Architecture=\"windows_x64\">" +
                "<Item Source=\"Main.seq\" Destination=\"" + PublicDocuments + "\\Station\\Main.seq\"/>" +
                "<Item Source=\"VIs/Run.vi\" Destination=\"" + PublicDocuments + "\\Station\\VIs\\Run.vi\"/></Package>" +
                "<Package Name=\"Drivers\" Architecture=\"windows_x64\"><Item Source=\"bin/Measure.dll\" Destination=\"" + PublicDocuments + "\\Drivers\\Measure.dll\"/></Package>",
                options);
        }

        private static string StagedPublicDocuments(TestHost host, string stage)
        {
            // The mapper is given a dummy file "x" under the root, and the "x" and the trailing
            // separator are cut off to leave the root's staged folder. For example,
            // "<stage>/PublicDocuments/x" becomes "<stage>/PublicDocuments".
            return host.TargetRootDirectoryMapper.GetTargetStagePath(stage, PublicDocuments + "\\x").TrimEnd('x').TrimEnd(Path.DirectorySeparatorChar);
        }

        private static Package GetPackage(Solution solution, string name)
        {
            // Single throws when no package, or more than one, has the name.
            return solution.Group.Distributions.OfType<Package>().Single(p => p.Name == name);
        }

        [Fact]
        public void Build_PointsTheStagedSequenceFileAtTheStagedFiles()
        {
            using (var host = new TestHost())
            {
                // Build returns the stage folder that the staged paths below are resolved against.
                var stage = host.Build(WriteStation(host));

                var stagedStation = Path.Combine(StagedPublicDocuments(host, stage), "Station");
                var modules = XDocument.Load(Path.Combine(stagedStation, "Main.seq")).Descendants("Module").ToList();
                // Drivers stages Measure.dll into a sibling of Station, so the rewritten link
                // climbs one level. Separators are normalized because the link may be written with
                // backslashes.
                Assert.Equal("../Drivers/Measure.dll", ((string)modules[0].Attribute("ModulePath")).Replace('\\', '/'));
                Assert.True(File.Exists(Path.Combine(stagedStation, "../Drivers/Measure.dll")));
                // Only that the rewritten VI link resolves to a staged file is checked, not its
                // exact text.
                Assert.True(File.Exists(Path.Combine(stagedStation, ((string)modules[1].Attribute("VIPath")).Replace('\\', '/'))));
                // The express VI is exported from its step, staged beside the sequence file and linked.
                Assert.Equal("Express.vi", (string)modules[2].Attribute("VIPath"));
                // The element text becomes the content of Express.vi, written as a single line.
                Assert.Equal(new[] { "Diagram=configured in the step" }, File.ReadAllLines(Path.Combine(stagedStation, "Express.vi")));
            }

            // This host's solution uses "[Public Documents]" instead of the TestStand root, so
            // files are staged under "<stage>/PublicDocuments".
            using (var host = new TestHost())
            {
                // In a host root, a step that calls a support VI is pointed at the folder the support VIs were staged into.
                WriteStation(host);
                var sequenceFile = Path.Combine(host.Machine, "Station", "Main.seq");
                var sequence = XDocument.Load(sequenceFile);
                // The appended step becomes modules[3]. Helper.vi is not an item of the solution,
                // so it is staged only as a support VI.
                sequence.Root.Element("Sequence").Add(XElement.Parse("<Step Name=\"Help\" Adapter=\"G Flexible VI Adapter\"><Module CallType=\"VI\" VIPath=\"Support\\Helper.vi\"/></Step>"));
                sequence.Save(sequenceFile);
                var stage = host.Build(host.WriteSolution("Station/Public.solution", "<Package Name=\"Tests\" Architecture=\"windows_x64\">" +
                    "<Item Source=\"Main.seq\" Destination=\"[Public Documents]\\Station\\Main.seq\"/><Item Source=\"VIs/Run.vi\" Destination=\"[Public Documents]\\Station\\VIs\\Run.vi\"/></Package>"));

                var stagedStation = Path.Combine(stage, "PublicDocuments", "Station");
                var modules = XDocument.Load(Path.Combine(stagedStation, "Main.seq")).Descendants("Module").ToList();
                Assert.Equal("../SupportVIs/Helper.vi", ((string)modules[3].Attribute("VIPath")).Replace('\\', '/'));
                Assert.True(File.Exists(Path.Combine(stagedStation, "../SupportVIs/Helper.vi")));
            }
        }

        /// <summary>
        /// Covers the OverridePpls toggle, both when the build specification exists and when it
        /// does not.
        /// </summary>
        [Fact]
        public void Build_RebuildsOverridePplsInTheStage()
        {
            // Only the build specification name varies. The override path points at a VI inside
            // Lib.lvlibp, which counts as existing when the .lvlibp file itself exists.
            Func<string, string> station = buildSpecification => @"<SequenceFile><Sequence Name=""Main"">
                <Step Name=""Run"" Adapter=""G Flexible VI Adapter""><Module CallType=""VI"" VIPath=""A.vi"" ProjectPath=""Lib.lvproj"" BuildSpecificationName=""" + buildSpecification + @""" OverrideBinaryVIPath=""Override\Lib.lvlibp\A.vi""/></Step>
              </Sequence></SequenceFile>";
            Func<TestHost, Solution> write = host =>
            {
                host.Write("Station/A.vi", "Diagram=a");
                host.Write("Station/Override/Lib.lvlibp", "Member=A.vi");
                // The project lists A.vi and B.vi, but only A.vi is written. This is why the log
                // reports that not all project files could be included.
                host.Write("Station/Lib.lvproj", "<Project><Item Name=\"My Computer\" Type=\"My Computer\"><Item Name=\"A.vi\" Type=\"VI\" URL=\"A.vi\"/><Item Name=\"B.vi\" Type=\"VI\" URL=\"B.vi\"/>" +
                    "<Item Name=\"Build Specifications\" Type=\"Build\"><Item Name=\"PPL\" Type=\"Packed Library\"><Property Name=\"Bld_localDestDir\">Override</Property>" +
                    "<Property Name=\"Bld_targetName\">Lib.lvlibp</Property></Item></Item></Item></Project>");
                // Option 24 and the item's "Include all files in LabVIEW project" option are both
                // turned on for this case.
                return host.WriteSolution("Station/Station.solution", "<Package Name=\"Tests\" Architecture=\"windows_x64\">" +
                    "<Item Source=\"Main.seq\" Destination=\"" + PublicDocuments + "\\Station\\Main.seq\"/>" +
                    "<Item Source=\"Lib.lvproj\" Destination=\"" + PublicDocuments + "\\Station\\Lib.lvproj\"><Option Source=\"TestStand Support\" Name=\"Include all files in LabVIEW project\">true</Option></Item>" +
                    "<Item Source=\"Override/Lib.lvlibp\" Destination=\"" + PublicDocuments + "\\Station\\Override\\Lib.lvlibp\"/></Package>", (24, "true"));
            };

            using (var host = new TestHost(featureToggles: "OverridePpls"))
            {
                host.Write("Station/Main.seq", station("PPL"));
                var stage = host.Build(write(host));

                // All files of the project are included; the one missing is reported.
                Assert.Contains("Not all files of the LabVIEW project " + PublicDocuments + "\\Station\\Lib.lvproj could be included.", host.Log);
                var stagedStation = Path.Combine(StagedPublicDocuments(host, stage), "Station");
                var stagedProject = XDocument.Load(Path.Combine(stagedStation, "Lib.lvproj"));
                // The first Property is Bld_localDestDir. After staging it holds the absolute
                // staged Override folder instead of the relative "Override".
                Assert.Equal(Path.Combine(stagedStation, "Override"), stagedProject.Descendants("Property").First().Value);
                // The staged Lib.lvlibp no longer holds "Member=A.vi" but lists A.vi and B.vi, one
                // per line.
                Assert.Equal(new[] { "A.vi", "B.vi" }, File.ReadAllLines(Path.Combine(stagedStation, "Override", "Lib.lvlibp")));
            }

            using (var host = new TestHost(featureToggles: "OverridePpls"))
            {
                // The sequence file's links are then left as they are, and the failure is logged.
                host.Write("Station/Main.seq", station("No such specification"));
                // The name matches no specification of the project. The build still completes,
                // because no exception is expected, and only the log records the failure.
                host.Build(write(host));
                Assert.Contains("The build specification No such specification of the LabVIEW project", host.Log);
                Assert.Contains("Additional details:   Failed to update PPL Override Build Specification", host.Log);
            }
        }

        [Fact]
        public void Build_StagesTheEnvironmentFileUnderItsTargetRootAndInItsPackage()
        {
            using (var host = new TestHost())
            {
                // The environment places TestStand Public Documents at "Public", relative to the
                // environment file.
                host.Write("Station/Station.tsenv", "<Environment><Path Kind=\"TestStandPublicDocumentsDir\">Public</Path></Environment>");
                var solution = WriteStation(host, (UseEnvironmentFile, "true"), (EnvironmentFilePath, "Station.tsenv"), (UseEnvironmentForStaging, "true"),
                    (EnvironmentTargetRootDirectory, "[ProgramData]"), (EnvironmentTargetRootSubdirectory, "Line 1"), (EnvironmentTargetDistributionName, "Drivers"));

                var stage = host.Build(solution);

                // [ProgramData] is staged as a "ProgramData" folder, followed by the subdirectory
                // and the file name.
                var environmentFile = Path.Combine(stage, "ProgramData", "Line 1", "Station.tsenv");
                Assert.True(File.Exists(environmentFile));
                // Comparing with a one-element array also proves the environment file is the only
                // file the plug-in added to Drivers.
                Assert.Equal(new[] { environmentFile }, GetPackage(solution, "Drivers").PluginAddedFiles);
                // The TestStand roots are staged where the environment puts them.
                Assert.Equal(Path.Combine(stage, "ProgramData", "Line 1", "Public"), StagedPublicDocuments(host, stage));
                Assert.True(File.Exists(Path.Combine(stage, "ProgramData", "Line 1", "Public", "Drivers", "Measure.dll")));
            }
        }

        /// <summary>
        /// Both support-VI layouts are run: loose files and a single LLB.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Build_StagesLabVIEWFilesWithTheSupportVIOptions(bool putSupportVIsInLlb)
        {
            using (var host = new TestHost())
            {
                // These options set the support VIs' layout and base name, apply a new password,
                // and place the LabVIEW files in Drivers.
                var solution = WriteStation(host, (PutSupportVIsInLlb, putSupportVIsInLlb ? "true" : "false"), (SupportVILibraryBaseName, "Support"),
                    (ExcludeFilesFromVILib, "true"), (ApplyNewPassword, "true"), (NewPassword, "new"), (LabVIEWFilesTargetDistributionName, "Drivers"));

                var stage = host.Build(solution);

                var stagedPublicDocuments = StagedPublicDocuments(host, stage);
                // With an LLB the support VIs are packed into "<base name>.LLB"; otherwise
                // Helper.vi is copied loose into SupportVIs.
                var supportFile = putSupportVIsInLlb ? Path.Combine(stagedPublicDocuments, "SupportVIs", "Support.LLB") : Path.Combine(stagedPublicDocuments, "SupportVIs", "Helper.vi");
                // Run.vi is staged in Station/VIs, two levels below the folder that holds
                // SupportVIs, so the link climbs twice.
                var helperLink = putSupportVIsInLlb ? "SubVI=../../SupportVIs/Support.LLB/Helper.vi" : "SubVI=../../SupportVIs/Helper.vi";
                Assert.True(File.Exists(supportFile));
                Assert.Contains(supportFile, GetPackage(solution, "Drivers").PluginAddedFiles);
                // Only the Helper.vi link is rewritten. The vi.lib link is kept as written, the
                // password becomes the new one, and the diagram is left as it was.
                Assert.Equal(new[] { helperLink, "SubVI=<vilib>/Utility/Error.vi", "Password=new", "Diagram=runs" },
                    File.ReadAllLines(Path.Combine(stagedPublicDocuments, "Station", "VIs", "Run.vi")));
                // The build summary's details report the LabVIEW version used for staging.
                Assert.Contains("LabVIEW version:  2019 (19.0f2) 64-bit", host.Plugin.GetBuildSummary().Single().Details.Render(string.Empty));
            }
        }

        [Fact]
        public void Build_StopsWhenLabVIEWFilesCannotBeStaged()
        {
            using (var host = new TestHost())
            {
                // No package named "Nowhere" exists in the solution, so the build stops with a
                // HandledException before staging.
                var exception = Assert.Throws<HandledException>(() => host.Build(WriteStation(host, (LabVIEWFilesTargetDistributionName, "Nowhere"))));
                Assert.Equal("The package specified for support VIs is not valid. Package specified: Nowhere.", exception.Message);
            }

            // TestStand 2020 needs the Package Builder support installed to stage LabVIEW files.
            using (var host = new TestHost("20.0.0.1"))
            {
                var exception = Assert.Throws<HandledException>(() => host.Build(WriteStation(host)));
                Assert.Equal(MessageMetadata.UnableToLoadLabVIEW.Message, exception.Message);
                Assert.Contains("Packaging LabVIEW files with TestStand 2020 requires NI Package Builder Support for TestStand 2020 (64-bit), which is not installed.", host.Log);
            }
        }

        /// <summary>
        /// One host serves both solutions, so the faulty report cannot be caused by different files
        /// on disk.
        /// </summary>
        [Fact]
        public void AnalysisRules_ReportAFaultyGroupAndStaySilentOnACleanOne()
        {
            using (var host = new TestHost(featureToggles: "OverridePpls"))
            {
                // Drivers.lvlibp exists but Missing.lvlibp does not; this is the only difference
                // between the two sequence files.
                host.Write("Station/Drivers.lvproj", "<Project/>");
                host.Write("Station/Override/Drivers.lvlibp", "a packed library");
                host.Write("Station/Tool.exe", "a tool");
                host.Write("Station/VIs/Run.vi", "Diagram=runs");
                host.Write("Station/bin/Measure.dll", "a DLL");
                Func<string, string> sequence = overridePpl => @"<SequenceFile><Sequence Name=""Main"">
                    <Step Name=""Measure"" Adapter=""DLL Flexible Prototype Adapter""><Module ModulePath=""bin\Measure.dll""/></Step>
                    <Step Name=""Run"" Adapter=""G Flexible VI Adapter""><Module CallType=""VI"" VIPath=""VIs\Run.vi"" ProjectPath=""Drivers.lvproj"" BuildSpecificationName=""PPL"" OverrideBinaryVIPath=""" + overridePpl + @"""/></Step>
                  </Sequence></SequenceFile>";
                host.Write("Station/Clean.seq", sequence(@"Override\Drivers.lvlibp\Run.vi"));
                host.Write("Station/Faulty.seq", sequence(@"Override\Missing.lvlibp\Run.vi"));
                // The clean solution includes the DLL the sequence calls, keeps every package on
                // windows_x64, and installs the tool under [Program Files].
                var clean = host.WriteSolution("Station/Clean.solution", "<Package Name=\"Tests\" Architecture=\"windows_x64\">" +
                    "<Item Source=\"Clean.seq\" Destination=\"" + PublicDocuments + "\\Clean.seq\"/><Item Source=\"bin/Measure.dll\" Destination=\"" + PublicDocuments + "\\bin\\Measure.dll\"/>" +
                    "<Item Source=\"Drivers.lvproj\" Destination=\"" + PublicDocuments + "\\Drivers.lvproj\"/></Package>" +
                    "<Package Name=\"Tools\" Architecture=\"windows_x64\"><Item Source=\"Tool.exe\" Destination=\"[Program Files]\\Tools\\Tool.exe\"/></Package>");
                // The faulty solution breaks one rule per report. It omits Measure.dll, mixes
                // windows_x86 with windows_x64, installs into [National Instruments (32-bit)], and
                // points at a missing override PPL.
                var faulty = host.WriteSolution("Station/Faulty.solution", "<Package Name=\"Tests\" Architecture=\"windows_x64\">" +
                    "<Item Source=\"Faulty.seq\" Destination=\"" + PublicDocuments + "\\Faulty.seq\"/><Item Source=\"Drivers.lvproj\" Destination=\"" + PublicDocuments + "\\Drivers.lvproj\"/></Package>" +
                    "<Package Name=\"Tools\" Architecture=\"windows_x86\"><Item Source=\"Tool.exe\" Destination=\"[National Instruments (32-bit)]\\Tools\\Tool.exe\"/></Package>");

                // Items are discovered for each solution before its rules are run on that
                // solution's group.
                Program.DiscoverItems(host.Plugin, clean);
                // Select is lazy, so the rules run while Assert.All enumerates. Each rule returns
                // null when it finds nothing to report.
                var cleanReports = host.Plugin.GetAnalysisRules().Cast<IAnalysisRule<IDistributionGroup>>().Select(rule => rule.Execute(clean.Group, CancellationToken.None));
                Assert.All(cleanReports, Assert.Null);

                Program.DiscoverItems(host.Plugin, faulty);
                // ToList runs each rule once, so the reports can be indexed below in the rules'
                // order.
                var faultyReports = host.Plugin.GetAnalysisRules().Cast<IAnalysisRule<IDistributionGroup>>()
                    .Select(rule => (AnalysisReport)rule.Execute(faulty.Group, CancellationToken.None)).ToList();
                // The null-conditional operator turns a missing report into null in the compared
                // sequence instead of throwing, so the assertion shows which rule stayed silent.
                Assert.Equal(new[] { MessageMetadata.TeststandDependencyNotIncluded, MessageMetadata.TeststandInvalidArchitectureCombination,
                    MessageMetadata.DistributionItemInNIDirectory, MessageMetadata.PackedProjectLibrariesDefinedInTeststandOverrideModuleDialogMustExistOnDisk },
                    faultyReports.Select(r => r?.MessageMetadata));
                // The dependency report names the source path of the DLL that was not included.
                Assert.Contains(Path.Combine(host.Machine, "Station", "bin", "Measure.dll"), faultyReports[0].Details.Render(string.Empty));
                Assert.Contains("[National Instruments (32-bit)]\\Tools\\Tool.exe", faultyReports[2].Details.Render(string.Empty));
                // The PPL report quotes the override path exactly as written in the step.
                Assert.Contains(@"Override\Missing.lvlibp\Run.vi", faultyReports[3].Details.Render(string.Empty));
            }
        }
    }
}
