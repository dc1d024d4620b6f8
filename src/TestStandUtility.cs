using System;
using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.PackageBuilder.Engine.Models;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.AdapterAPI;
using System.Globalization;
using Step = NationalInstruments.TestStand.Interop.API.Step;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    /// <summary>
    /// A utility class for interacting with TestStand.
    /// </summary>
    public static class TestStandUtility
    {
        /// <summary>
        /// Determines whether an environment file is valid.
        /// </summary>
        /// <param name="environmentFilePath">The environment file path.</param>
        /// <param name="additionalDetails">Any additional error details.</param>
        /// <returns><be>True</be> if the environment file is valid, otherwise <be>False</be>.</returns>
        public static bool ValidateEnvironmentFile(string environmentFilePath, out string additionalDetails)
        {
            // Empty file effectively resets the environment to TestStand default. Don't bother validating it.
            if (string.IsNullOrEmpty(environmentFilePath))
            {
                additionalDetails = null;
                return true; // valid
            }

            try
            {
                // The file is read into a separate environment object, so validating it does not
                // change the engine's active environment.
                EngineEnvironment engineEnvironment = new EngineEnvironment();
                engineEnvironment.ReadFile(environmentFilePath);

                // We want to make sure our environment file, which must be relative, doesn't have absolute paths.
                TestStandPaths[] pathsToCheckForAbsolute = { TestStandPaths.ComponentFilesSearchDir, TestStandPaths.AdapterLoadList };
                // Only these two settings are checked. A rooted value in either one makes the
                // whole file invalid, and the first one found is reported.
                foreach (var pathKind in pathsToCheckForAbsolute)
                {
                    var path = engineEnvironment.GetTestStandPath(pathKind, false);
                    if (NiLongPath.IsPathRooted(path))
                    {
                        // The message includes both the setting kind and its value, so the user
                        // can see which entry to make relative.
                        additionalDetails = "The value for {0} in the environment file is \"{1}\". Package Builder requires it to be a relative path.".FormatUserText(pathKind, path);
                        return false; // invalid
                    }
                }

                additionalDetails = null;
                return true; // valid
            }
            catch (Exception ex)
            {
                // Any failure while reading or querying the file counts as invalid. Only the
                // exception message goes into the details, not its inner exceptions.
                additionalDetails = "The file cannot be loaded. Additional details: {0}".FormatUserText(ex.Message);
                return false; // invalid
            }
        }

        /// <summary>
        /// Gets the sequence file properties.
        /// </summary>
        /// <param name="filePath">The sequence file path.</param>
        /// <param name="tsEngineAccessor">The TestStand engine accessor.</param>
        /// <param name="logger">The logger used to log exceptions, if file loading fails.</param>
        /// <returns>The sequence file properties.</returns>
        public static SequenceFile GetSequenceFileForInspection(string filePath, ITestStandEngine tsEngineAccessor, ILogger logger)
        {
            // A null result from the inspection call leads to a second attempt through the edit
            // path. Any file opened that way is released in the finally block and returned for
            // inspection.
            SequenceFile sequenceFile = tsEngineAccessor.GetSequenceFileForInspection(filePath);
            if (sequenceFile == null)
            {
                try
                {
                    sequenceFile = GetSequenceFileForEditing(filePath, tsEngineAccessor);
                }
                catch (Exception ex)
                {
                    // A load failure is logged instead of rethrown, so callers must handle a null
                    // result.
                    logger.LogMessage(MessageMetadata.CouldNotLoadATeststandSequenceFile, Operation.Build, Duration.None, null, null,
                        LogDetails.CreateTable(GetDetailsForGetSequenceFileException(filePath, ex), false));
                }
                finally
                {
                    // The finally block runs on success and on failure, so a file opened for
                    // editing here is never left open.
                    if (sequenceFile != null)
                    {
                        tsEngineAccessor.ReleaseSequenceFileOpenedForEditing(sequenceFile);
                    }
                }
            }

            return sequenceFile;
        }

        /// <summary>
        /// Opens the sequence file for editing.
        /// </summary>
        /// <param name="filePath">The sequence file path.</param>
        /// <param name="tsEngineAccessor">The TestStand engine accessor.</param>
        /// <returns>The sequence file opened for editing.</returns>
        public static SequenceFile GetSequenceFileForEditing(string filePath, ITestStandEngine tsEngineAccessor)
        {
            SequenceFile sequenceFile;
            try
            {
                // Any accessor failure is wrapped with the file path so the message names the
                // file. The original error is kept as the inner exception.
                sequenceFile = tsEngineAccessor.GetSequenceFileForEditing(filePath);
            }
            catch (Exception ex)
            {
                throw new Exception("Error opening sequence file to edit: {0}".FormatUserText(filePath), ex);
            }

            // A null return without an exception is also treated as an error, so callers never
            // receive null from this method.
            if (sequenceFile == null)
            {
                throw new Exception("Error opening sequence file to edit: {0}".FormatUserText(filePath));
            }

            return sequenceFile;
        }

        /// <summary>
        /// Releases the sequence file that has been opened for editing.
        /// </summary>
        /// <param name="sequenceFile">The sequence file to release.</param>
        /// <param name="tsEngineAccessor">The TestStand engine accessor.</param>
        public static void ReleaseSequenceFileOpenedForEditing(SequenceFile sequenceFile, ITestStandEngine tsEngineAccessor)
        {
            tsEngineAccessor.ReleaseSequenceFileOpenedForEditing(sequenceFile);
        }

        /// <summary>
        /// Saves the sequence file.
        /// </summary>
        /// <param name="sequenceFile">The sequence file to save.</param>
        public static void SaveSequenceFile(SequenceFile sequenceFile)
        {
            // The empty string is passed as the path argument of Save.
            sequenceFile.Save(string.Empty);
        }

        /// <summary>
        /// Determines whether a path is a TestStand sequence file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns><b>True</b> if the file is a sequence file, <b>False</b> otherwise.</returns>
        public static bool IsSequenceFile(string path)
        {
            // The extension comparison ignores case, so ".SEQ" and ".seq" both match. The same
            // holds for every extension check below.
            return NiLongPath.GetExtension(path).OrdinalEquals(TestStandConstants.TsSequenceFileExtension, true);
        }

        /// <summary>
        /// Determines whether a path is a TestStand workspace file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns><b>True</b> if the file is a workspace file, <b>False</b> otherwise.</returns>
        public static bool IsWorkspaceFile(string path)
        {
            return NiLongPath.GetExtension(path).OrdinalEquals(TestStandConstants.TsWorkspaceFileExtension, true);
        }

        /// <summary>
        /// Determines whether a path is a TestStand project file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns><b>True</b> if the file is a project file, <b>False</b> otherwise.</returns>
        public static bool IsProjectFile(string path)
        {
            return NiLongPath.GetExtension(path).OrdinalEquals(TestStandConstants.TsProjectFileExtension, true);
        }

        /// <summary>
        /// Determines whether path is a LabVIEW project file.
        /// </summary>
        /// <param name="path">The path.</param>
        public static bool IsLabVIEWProjectFile(string path)
        {
            return NiLongPath.GetExtension(path).OrdinalEquals(".lvproj", true);
        }

        /// <summary>
        /// Determines whether path is a LabVIEW class file.
        /// </summary>
        /// <param name="path">The path.</param>
        public static bool IsLabVIEWClassFile(string path)
        {
            return NiLongPath.GetExtension(path).OrdinalEquals(".lvclass", true);
        }

        /// <summary>
        /// Determines whether path is a LabVIEW VI file.
        /// </summary>
        /// <param name="path">The path.</param>
        public static bool IsLabVIEWVIFile(string path)
        {
            return NiLongPath.GetExtension(path).OrdinalEquals(".vi", true);
        }

        /// <summary>
        /// Determines whether path is a LabVIEW LLB file.
        /// </summary>
        /// <param name="path">The path.</param>
        public static bool IsLabVIEWLlb(string path)
        {
            return NiLongPath.GetExtension(path).OrdinalEquals(".llb", true);
        }

        /// <summary>
        /// Determines whether path is a LabVIEW PPL file.
        /// </summary>
        /// <param name="path">The path.</param>
        public static bool IsLabVIEWPackedLibrary(string path)
        {
            return NiLongPath.GetExtension(path).OrdinalEquals(".lvlibp", true);
        }

        /// <summary>
        /// Determines whether path is a LabVIEW library file.
        /// </summary>
        /// <param name="path">The path.</param>
        public static bool IsLabVIEWLibrary(string path)
        {
            return NiLongPath.GetExtension(path).OrdinalEquals(".lvlib", true);
        }

        /// <summary>
        /// Determines whether a LabVIEW Module in a sequence file is configured to reference a LabVIEW PPL override.
        /// </summary>
        /// <param name="module">The LabVIEW Module.</param>
        public static bool IsStepConfiguredForPplOverride(LabVIEWModule module)
        {
            // Any non-empty build specification name counts as configured; the name itself is not
            // validated.
            return !string.IsNullOrEmpty(module.BuildSpecificationName);
        }

        /// <summary>
        /// Determines whether an adapter key name refers to the C-CVI or DLL adapters.
        /// </summary>
        /// <param name="adapterKeyName">The adapter key name.</param>
        public static bool IsCviOrDllAdapter(string adapterKeyName)
        {
            // The adapter key names are compared exactly and case-sensitively.
            return adapterKeyName == "DLL Flexible Prototype Adapter"
                || adapterKeyName == "C/CVI Flexible Prototype Adapter"
                || adapterKeyName == "C/CVI Std Prototype Adapter";
        }

        /// <summary>
        /// Determines whether an adapter key name refers to the LabVIEW adapters.
        /// </summary>
        /// <param name="adapterKeyName">The adapter key name.</param>
        public static bool IsLabVIEWAdapter(string adapterKeyName)
        {
            return adapterKeyName == "G Flexible VI Adapter"
                || adapterKeyName == "G Std Prototype Adapter"
                || adapterKeyName == "G Std Prototype Adapter";
        }

        /// <summary>
        /// Determines whether an adapter key name refers to the sequence adapter.
        /// </summary>
        /// <param name="adapterKeyName">The adapter key name.</param>
        public static bool IsSequenceAdapter(string adapterKeyName)
        {
            return adapterKeyName == "Sequence Adapter";
        }

        /// <summary>
        /// Determines whether an adapter key name refers to the .NET adapter.
        /// </summary>
        /// <param name="adapterKeyName">The adapter key name.</param>
        public static bool IsDotNetAdapter(string adapterKeyName)
        {
            return adapterKeyName == "DotNet Adapter";
        }

        /// <summary>
        /// Determines whether an adapter key name refers to the HT BASIC adapter.
        /// </summary>
        /// <param name="adapterKeyName">The adapter key name.</param>
        public static bool IsHtBasicAdapter(string adapterKeyName)
        {
            return adapterKeyName == "HTBasic Adapter";
        }

        /// <summary>
        /// Determines whether an adapter key name refers to the Automation adapter.
        /// </summary>
        /// <param name="adapterKeyName">The adapter key name.</param>
        public static bool IsAutomationAdapter(string adapterKeyName)
        {
            return adapterKeyName == "Automation Adapter";
        }

        /// <summary>
        /// Determines whether an adapter key name refers to the None adapter.
        /// </summary>
        /// <param name="adapterKeyName">The adapter key name.</param>
        public static bool IsNoneAdapter(string adapterKeyName)
        {
            return adapterKeyName == "None Adapter";
        }

        /// <summary>
        /// Determines whether an adapter key name refers to the Python adapter.
        /// </summary>
        /// <param name="adapterKeyName">The adapter key name.</param>
        public static bool IsPythonAdapter(string adapterKeyName)
        {
            return adapterKeyName == "Python Adapter";
        }

        /// <summary>
        /// Determines whether the given step is a LabVIEW Run VI Asynchronously step.
        /// </summary>
        /// <param name="step">The step.</param>
        public static bool IsRunVIAsynchronouslyStep(Step step)
        {
            return step.StepType.Name == "NI_LV_RunVIAsynchronously";
        }

        /// <summary>
        /// Determines whether the given step is a Property Loader step.
        /// </summary>
        /// <param name="step">The step.</param>
        public static bool IsPropertyLoaderStep(Step step)
        {
            return step.StepType.Name == "NI_PropertyLoader";
        }

        /// <summary>
        /// Determines whether the given step is a Property Loader step.
        /// </summary>
        /// <remarks>
        /// See "Variable and Property Loader Step" in TestStand.InfoTopics.chm for more information.
        /// </remarks>
        /// <param name="step">The step.</param>
        public static bool IsLegacyPropertyLoaderStep(Step step)
        {
            return step.StepType.Name == "NI_VariableAndPropertyLoader";
        }

        /// <summary>
        /// Determines whether the given step is a deploy library step.
        /// </summary>
        /// <param name="step">The step.</param>
        public static bool IsDeployLibraryStep(Step step)
        {
            return step.StepType.Name == "NI_LV_DeployLibrary";
        }

        /// <summary>
        /// Determines whether a step is a Call Executable step.
        /// </summary>
        /// <param name="step">The Call Executable step.</param>
        public static bool IsCallExecutableStep(Step step)
        {
            return step.StepType.Name == "CallExecutable";
        }

        /// <summary>
        /// Determines whether a step is a CSV (New CSV File Input Record Stream) step.
        /// </summary>
        /// <param name="step">The CSV step.</param>
        public static bool IsCsvStep(Step step)
        {
            return step.StepType.Name == "NI_NewCsvFileInputRecordStream";
        }

        /// <summary>
        /// Determines whether a step is a custom TestStand step.
        /// </summary>
        /// <param name="step">The custom step.</param>
        public static bool IsCustomStepType(this Step step)
        {
            return false;
        }

        /// <summary>
        /// Determines whether a LabVIEW module call type is a Property Node call type.
        /// </summary>
        /// <param name="module">The LabVIEW module.</param>
        public static bool IsLabVIEWModuleAPropertyNode(LabVIEWModule module)
        {
            return module.CallType == LabVIEWCallTypes.PropertyNode;
        }

        /// <summary>
        /// Determines whether a LabVIEW module VI type is an Express VI type.
        /// </summary>
        /// <param name="module">The LabVIEW module.</param>
        public static bool IsLabVIEWModuleAnExpressVI(LabVIEWModule module)
        {
            return module.VIType == LabVIEWVITypes.Express;
        }

        /// <summary>
        /// Determines whether a path is in a container.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="pathToContainer">The absolute path to the container, if in a container; or <c>null</c> otherwise.</param>
        /// <param name="pathInContainer">The path to the file in the container, if in a container; or <c>null</c> otherwise.</param>
        /// <param name="containerType">The type of container the path is in, if in a container; or <see cref="ContainerType.None"/> otherwise.</param>
        public static bool IsPathInContainer(string path, out string pathToContainer, out string pathInContainer, out ContainerType containerType)
        {
            // The check runs before the path is split into directories, so a bad path fails with a
            // HandledException naming the path rather than with an error from the split. A null
            // path throws from IndexOfAny.
            ThrowIfPathHasInvalidCharacters(path);
            return InnerIsLvFileInContainer(null, path, out pathToContainer, out pathInContainer, out containerType);
        }

        /// <summary>
        /// Determines whether an absolute LabVIEW file path is in an LLB or Packed Library that exists on disk.
        /// </summary>
        /// <param name="fileSystemAccessor">The accessor to the file system.</param>
        /// <param name="absolutePath">The absolute LabVIEW file path.</param>
        /// <param name="absolutePathToContainer">The absolute path to the unitary container file on disk, if the file is in an LLB or Packed Library and it and its container exist.</param>
        /// <param name="pathInContainer">The path of the file within its unitary container file on disk, if it is in an LLB or Packed Library.</param>
        /// <param name="containerType">The type of container the file is in, if any.</param>
        /// <returns><c>true</c> if the file is in a container; <c>false</c> otherwise.</returns>
        public static bool IsLvFileInContainer(IFileSystemAccessor fileSystemAccessor, string absolutePath, out string absolutePathToContainer, out string pathInContainer, out ContainerType containerType)
        {
            if (fileSystemAccessor == null)
            {
                throw new ArgumentNullException("fileSystemAccessor");
            }

            // The same character check as IsPathInContainer, applied after the accessor is
            // verified non-null.
            ThrowIfPathHasInvalidCharacters(absolutePath);
            return InnerIsLvFileInContainer(fileSystemAccessor, absolutePath, out absolutePathToContainer, out pathInContainer, out containerType);
        }

        // Inner implementation of IsPathInContainer and IsLvFileInContainer, with optional logic for checking
        // whether the container exists.
        private static bool InnerIsLvFileInContainer(IFileSystemAccessor fileSystemAccessor, string path, out string pathToContainer, out string pathInContainer,
            out ContainerType containerType)
        {
            // previousPath keeps the full original path for the whole walk, so pathInContainer
            // becomes everything below the container found. For "C:\a\lib.llb\sub\x.vi" the walk
            // stops at "C:\a\lib.llb" and the result is "sub\x.vi".
            string previousPath = path;
            bool checkFileSystem;

            // Walk up one parent directory at a time. Each level is checked for an LLB before the
            // loop condition checks it for a packed library, so the innermost container wins.
            do 
            {
                path = NiLongPath.GetDirectoryName(path);
                // An empty or null parent means the root has been passed without finding a
                // container. All out values get their "not in a container" defaults here.
                if (string.IsNullOrEmpty(path))
                {
                    containerType = ContainerType.None;
                    pathInContainer = null;
                    pathToContainer = null;
                    return false;
                }

                // A null accessor means the path is judged by its extension alone. A non-null
                // accessor also requires the container to exist as a file, so a folder merely
                // named "x.llb" is skipped and the walk goes on upward.
                checkFileSystem = fileSystemAccessor != null;

                if (IsLabVIEWLlb(path) && (!checkFileSystem || fileSystemAccessor.IsFile(path)))
                {
                    containerType = ContainerType.Llb;
                    // The +1 skips the directory separator after the container name, so the inner
                    // path has no leading separator.
                    pathInContainer = previousPath.Substring(path.Length + 1);
                    pathToContainer = path;
                    return true;
                }
            } while (!IsLabVIEWPackedLibrary(path) || (checkFileSystem && !fileSystemAccessor.IsFile(path)));

            // Reached only when the loop condition found a qualifying packed library at the
            // current level.
            containerType = ContainerType.PackedLibrary;
            pathInContainer = previousPath.Substring(path.Length + 1);
            pathToContainer = path;
            return true;
        }

        private static void ThrowIfPathHasInvalidCharacters(string path)
        {
            // Any single invalid path character rejects the whole path.
            if (path.IndexOfAny(NiLongPath.GetInvalidPathChars()) >= 0)
            {
                string message = "Invalid characters in path: \"{0}\". Files with illegal characters in LLBs are not supported.".FormatUserText(path);
                // The inner ArgumentException carries the same message as the outer
                // HandledException.
                throw new HandledException(message, new ArgumentException(message));
            }
        }

        /// <summary>
        /// Determines whether a SequenceCall call's file referred can preferably be to a different file, as opposed to the same "current" source file of the module and/or must be statically discoverable.
        /// </summary>
        /// <param name="module">The module.</param>
        public static bool CanSequenceCallBeToADiscoverableDifferentFile(SequenceCallModule module)
        {
            // True only when the call names a fixed file other than the current one, not one
            // computed by an expression.
            return !module.UseCurrentFile && !module.SpecifyByExpression;
        }

        /// <summary>
        /// Gets the steps of a <see cref="SequenceFile"/>.
        /// </summary>
        /// <param name="sequenceFile">The sequence file.</param>
        public static IEnumerable<Step> GetSteps(this SequenceFile sequenceFile)
        {
            // Lazily yields every step of every sequence, in order by sequence and then by each
            // StepGroups value, so a caller that stops early never touches the remaining
            // sequences.
            for (int seqIdx = 0; seqIdx < sequenceFile.NumSequences; seqIdx++)
            {
                Sequence seq = sequenceFile.GetSequence(seqIdx);
                // Every value of the StepGroups enumeration is visited, so steps in all groups are
                // included.
                foreach (var stepGroup in EnumExtensions.GetValues<StepGroups>())
                {
                    int numStepsInGroup = seq.GetNumSteps(stepGroup);
                    for (int stepIndex = 0; stepIndex < numStepsInGroup; stepIndex++)
                    {
                        Step step = seq.GetStep(stepIndex, stepGroup);
                        yield return step;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the substeps of a <see cref="Step"/>.
        /// </summary>
        /// <param name="step">The step.</param>
        public static IEnumerable<Step> GetSubSteps(this Step step)
        {
            // Substeps come from the step type, so all steps of one type yield the same substeps.
            var stepType = step.StepType;
            for (int i = 0; i < stepType.NumSubsteps; i++)
            {
                yield return stepType.GetSubstep(i);
            }
        }

        /// <summary>
        /// Gets the Property Loader Sources object of a Property Loader <see cref="Step"/>.
        /// </summary>
        /// <param name="step">The step.</param>
        public static PropertyObject GetPropertyLoaderSources(Step step)
        {
            // Looks up the fixed "PropertyLoaderSources" property on the step.
            return step.AsPropertyObject().GetPropertyObject("PropertyLoaderSources", (int)PropertyOptions.PropOption_NoOptions);
        }

        /// <summary>
        /// Tries to evaluate a string expression.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="expression">The expression text to evaluate.</param>
        /// <param name="tsEngineAccessor">The TestStand engine accessor.</param>
        /// <param name="logger">The logger used to log a failure, if evaluation fails.</param>
        /// <param name="operation">The operation that will be performed.</param>
        /// <param name="findFile">Indicates whether or not the evaluated path should be searched for in TestStand.</param>
        public static string EvaluatePathExpression(Step step, string expression, ITestStandEngine tsEngineAccessor, ILogger logger, 
            Operation operation, bool findFile)
        {
            // The step's sequence is tried first and the sequence file edit context second, so
            // names that resolve in the sequence take precedence.
            var stepProperties = step.Sequence.AsPropertyObject();
            var sequenceFileProperties = step.Sequence.SequenceFile.NewEditContext().AsPropertyObject();
            var propertyObjects = new[] { stepProperties, sequenceFileProperties };
            string pathEvaluated;
            bool isConstant;
            if (!TryEvaluateExpression(expression, propertyObjects, tsEngineAccessor, out pathEvaluated, out isConstant))
            {
                // Failures are logged only during a build; other operations return null silently.
                if (operation == Operation.Build)
                {
                    var stepDetails = LogDetails.CreateTable(GetStepDetailsForExpressionEvaluationLogMessage(step, expression), false);
                    logger.LogMessage(MessageMetadata.TeststandStepReferencesFilesByExpression, operation, Duration.None, null, null, stepDetails);
                }

                return null;
            }

            // Search for the evaluated path in the search directories of the TestStand engine.
            if (findFile)
            {
                // The current sequence file is passed so the engine can also resolve paths
                // relative to it.
                var currentSequenceFile = step.Sequence?.SequenceFile;
                string foundPath;
                if (tsEngineAccessor.FindFile(pathEvaluated, out foundPath, currentSequenceFile))
                {
                    // On success the evaluated text is replaced by the path the engine found.
                    pathEvaluated = foundPath;
                }
                else
                {
                    if (operation == Operation.Build)
                    {
                        var stepDetails = LogDetails.CreateTable(GetStepDetailsForExpressionEvaluationLogMessage(step, expression), false);
                        logger.LogMessage(MessageMetadata.TeststandStepReferencesFilesByExpression, operation, Duration.None, null, null, stepDetails);
                    }

                    // When a search was requested and found nothing, the method returns null even
                    // though the expression evaluated.
                    return null;
                }
            }

            // A non-constant expression still returns its value, but during a build a message is
            // logged that the step cannot be updated, since the path comes from a variable rather
            // than a literal.
            if (!isConstant && operation == Operation.Build)
            {
                List<string[]> details = GetStepDetailsForExpressionEvaluationLogMessage(step, expression);
                logger.LogMessage(MessageMetadata.TeststandCannotUpdateStepSpecifiedByVariableExpression, Operation.Build, Duration.None, null, null,
                    LogDetails.CreateTable(details, false));
            }

            return pathEvaluated;
        }

        /// <summary>
        /// Tries to evaluate an expression text.
        /// </summary>
        /// <param name="expressionText">The expression text.</param>
        /// <param name="evaluationContexts">The property object evaluation contexts.</param>
        /// <param name="tsEngineAccessor">The TestStand engine accessor.</param>
        /// <param name="result">The result, if evaluation succeeds.</param>
        /// <param name="isConstant">A value indicating whether or not the expression is constant and could be replaced by the result.</param>
        public static bool TryEvaluateExpression(this string expressionText, PropertyObject[] evaluationContexts, ITestStandEngine tsEngineAccessor,
            out string result, out bool isConstant)
        {
            // The expression object is created outside the try block, so a failure in
            // NewExpression or in setting Text propagates to the caller instead of returning
            // false.
            var expression = tsEngineAccessor.NewExpression();
            expression.Text = expressionText;
            try
            {
                PropertyObject returnValue;

                // The context that succeeded is not needed here, so it is discarded.
                returnValue = EvaluateExpression(expression, evaluationContexts, out var _);

                // A non-null constant value whose root exists marks the expression as constant. A
                // null value means the expression depends on runtime data.
                var constantValue = expression.GetConstantValue();

                if (constantValue != null)
                {
                    isConstant = constantValue.Exists(string.Empty, (int)PropertyOptions.PropOption_NoOptions);
                }
                else
                {
                    isConstant = false;
                }

                // The value is read as a string whatever its type. A non-string result may throw
                // here and then take the catch path.
                result = returnValue.GetValString(string.Empty, (int)PropertyOptions.PropOption_NoOptions);

                return true;
            }
            catch
            {
                isConstant = false;
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Tries each context in array order and returns the first result that evaluates without
        /// throwing; later contexts are never tried after a success. If every context fails, all
        /// the collected exceptions go into one AggregateException. An empty array throws an empty
        /// AggregateException.
        /// </summary>
        private static PropertyObject EvaluateExpression(Expression expression, PropertyObject[] evaluationContexts, out PropertyObject contextUsed)
        {
            List<Exception> exceptions = new List<Exception>();
            foreach (var context in evaluationContexts)
            {
                try
                {
                    var result = expression.Evaluate(context, 0);
                    contextUsed = context;
                    return result;
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            throw new AggregateException(exceptions);
        }

        /// <summary>
        /// Gets the evaluated path of a library of a Deploy Library step.
        /// </summary>
        /// <param name="library">The library.</param>
        /// <param name="step">the step.</param>
        /// <param name="tsEngineAccessor">the TestStand engine accessor.</param>
        /// <param name="logger">Callback to log a warning if the library path can't be evaluated.</param>
        /// <param name="operation">the operation.</param>
        /// <param name="findFile">Indicates whether or not the evaluated path should be searched for in TestStand.</param>
        public static string GetLibraryPath(PropertyObject library, Step step, ITestStandEngine tsEngineAccessor, ILogger logger, 
            Operation operation, bool findFile)
        {
            // The library path is stored as an expression, so it goes through the same evaluation,
            // search and logging as other step paths. A null return means it could not be
            // resolved.
            var expression = library.GetValString("LibraryPath", (int)PropertyOptions.PropOption_NoOptions);
            return EvaluatePathExpression(step, expression, tsEngineAccessor, logger, operation, findFile);
        }

        /// <summary>
        /// Gets the libraries property object of a Deploy Library step.
        /// </summary>
        /// <param name="step">The step.</param>
        public static PropertyObject GetLibrariesPropertyObject(Step step)
        {
            return step.AsPropertyObject().GetPropertyObject("Libraries", (int)PropertyOptions.PropOption_NoOptions);
        }

        /// <summary>
        /// Determines whether a <see cref="LabVIEWModule"/> of a step is a Property Node that operates on a LV Class.
        /// </summary>
        /// <param name="module">The LabVIEW module.</param>
        public static bool LabVIEWPropertyNodeCallsClass(LabVIEWModule module)
        {
            // Only the extension of the node class data name is checked, ignoring case.
            if (NiLongPath.GetExtension(module.NodeClassDataName).OrdinalEquals(".lvclass", true))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether a <see cref="LabVIEWModule"/> of a step has an override binary context explicitly referring to a LABVIEW PPL.
        /// </summary>
        /// <param name="module">The LabVIEW module.</param>
        public static bool HasLabVIEWOverridePplCallingContextProject(LabVIEWModule module)
        {
            return !string.IsNullOrEmpty(module.OverrideBinaryProjectPath);
        }

        /// <summary>
        /// Determines whether a <see cref="LabVIEWModule"/> of a step has project path containing a LABVIEW PPL.
        /// </summary>
        /// <param name="module">The LabVIEW module.</param>
        public static bool HasLabVIEWProject(LabVIEWModule module)
        {
            return !string.IsNullOrEmpty(module.ProjectPath);
        }

        /// <summary>
        /// Gets the sequence file path, step sequence name, step name and step unique ID as table rows for a log message.
        /// </summary>
        /// <param name="step">The step that must have been loaded with <c>LoadSequence()</c>.</param>
        /// <param name="sequenceFilePathOverride">
        /// The optional path of the sequence file to use. If <c>null</c>, then the sequence file path is determined from the step.
        /// </param>
        public static List<string[]> GetDetailsOfStepForLogMessage(Step step,
            string sequenceFilePathOverride = null)
        {
            // Always returns four rows in a fixed order. A null step, or any null link from step
            // to sequence file, gives empty values instead of an exception. A non-null override
            // replaces only the file path.
            var result = new List<string[]>();

            result.Add(new[] { "Sequence file:", sequenceFilePathOverride ?? step?.Sequence?.SequenceFile?.Path ?? string.Empty });

            result.Add(new[] { "Sequence:", step?.Sequence?.Name ?? string.Empty });

            result.Add(new[] { "Step Name:", step?.Name ?? string.Empty });

            result.Add(new[] { "Step ID:", step?.UniqueStepId ?? string.Empty });

            return result;
        }

        /// <summary>
        /// Gets step name table detail for a log message, with an optional missing file.
        /// </summary>
        /// <param name="step">The step that must have been loaded with <c>LoadSequence()</c>.</param>
        /// <param name="missingFilePath">The path of the file the step references that serves as the first row. If not provided, uses the scenario of the step not referencing a file.</param>
        public static string[] GetStepNameDetailForLogMessage(Step step, string missingFilePath = null)
        {
            // A null step gives a single-cell row instead of a label and value pair.
            if (step == null)
            {
                return new[] { string.Empty };
            }

            if (string.IsNullOrEmpty(missingFilePath))
            {
                return new[] { "File not found in step:", step?.Name ?? string.Empty };
            }

            // Formatting uses the invariant culture so the text does not depend on the machine's
            // culture settings. For example, "a.vi" and "Step1" give "'a.vi' Missing in Step
            // 'Step1'".
            return new[] {
                        "File not found in step:",
                        string.Format(CultureInfo.InvariantCulture, "'{0}' Missing in Step '{1}'", missingFilePath, step.Name)
                    };
        }

        /// <summary>
        /// Gets step name, step sequence name and step unique ID as table rows for a log message.
        /// </summary>
        /// <param name="step">The step loaded with <c>LoadSequence()</c>.</param>
        public static List<string[]> GetStepDetailsForLogMessage(Step step)
        {
            // The name row is inserted at the front, so the table reads: name, then sequence file,
            // sequence, step name and ID.
            var results = GetDetailsOfStepForLogMessage(step);
            results.Insert(0, GetStepNameDetailForLogMessage(step));
            return results;
        }

        /// <summary>
        /// Gets step name, step sequence name and step unique ID as table rows for a log message, where an expression has failed to evaluate in the step.
        /// </summary>
        /// <param name="step">The step that must have been loaded with <c>LoadSequence()</c>.</param>
        /// <param name="expression">The evaluated expression that failed.</param>
        public static List<string[]> GetStepDetailsForExpressionEvaluationLogMessage(Step step,
            string expression)
        {
            List<string[]> details = GetStepDetailsForLogMessage(step);
            // The expression row is appended last, after the step rows.
            details.Add(new[] { "Expression evaluated:", expression });
            return details;
        }

        /// <summary>
        /// Creates detail rows (to be logged as a table) from an exception encountered opening a sequence file.
        /// </summary>
        /// <param name="filePath">The file path of the sequence file.</param>
        /// <param name="ex">The exception encountered.</param>
        public static IEnumerable<IEnumerable<string>> GetDetailsForGetSequenceFileException(string filePath, Exception ex)
        {
            // The first row always names the file, even when the exception has no message.
            var result = new List<string[]>
            {
                new[] { "Sequence file:", filePath }
            };
            // Walks the whole inner exception chain. Only the outermost message gets the label,
            // and the deeper ones get a blank label, so they appear as continuation lines.
            for (var innerEx = ex; innerEx != null; innerEx = innerEx.InnerException)
            {
                if (ReferenceEquals(innerEx, ex))
                {
                    result.Add(new[] { "Additional details: ", innerEx.Message });
                }
                else
                {
                    result.Add(new[] { string.Empty, innerEx.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the distribution file item, referring to the source file item that has the given transient dependency source path.
        /// </summary>
        /// <param name="transientDependencySourceFullPath">The transient dependency source full path.</param>
        /// <param name="distributionFileItems">The distribution file items.</param>
        /// <returns>The distribution file item; or <c>null</c> if there is no corresponding file item.</returns>
        public static IDistributionFileItem GetDistributionFileItemContainingTransientDependency(string transientDependencySourceFullPath,
            IEnumerable<IDistributionFileItem> distributionFileItems)
        {
            // Returns the first item whose source item knows the path, so order matters when more
            // than one item matches. No match, or an empty sequence, gives null.
            foreach (var fileItem in distributionFileItems)
            {
                if (fileItem.SourceItem.TryFindTransientDependencyFromSourcePath(transientDependencySourceFullPath, out var _))
                {
                    return fileItem;
                }
            }

            return null;
        }
    }
}
