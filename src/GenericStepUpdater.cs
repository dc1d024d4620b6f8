/*
 * Reads and rewrites the file path stored on a TestStand step, where the path is held either as a
 * literal string or as an expression that must be evaluated. Each static preset pairs a
 * literal-path property name, an expression property name and a predicate that picks between them
 * for a given step object. GetStepPath uses the predicate to either evaluate the expression
 * through TestStandUtility or read the literal string. SetStepPath uses the same predicate to
 * choose the property to write, so reading and writing always agree on where the path lives.
 */
using System;
using NationalInstruments.PackageBuilder.Engine;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    public class GenericStepUpdater
    {
        /// <summary>
        /// Null for PropertyLoader, whose predicate always returns true, so it is never read or
        /// written for that preset.
        /// </summary>
        private string PathPropertyPath { get; }
        /// <summary>
        /// Null for LegacyPropertyLoader, whose predicate always returns false, so it is never read
        /// or written for that preset.
        /// </summary>
        private string PathByExpressionPropertyPath { get; }
        /// <summary>
        /// Consulted on every read and write rather than cached, so it reflects the step's current
        /// flag each time.
        /// </summary>
        private Func<PropertyObject, bool> IsPathSpecifiedByExpression { get; }

        /// <summary>
        /// Private, so the static presets below are the only instances.
        /// </summary>
        private GenericStepUpdater(string pathPropertyPath, string pathByExpressionPropertyPath, Func<PropertyObject, bool> isPathSpecifiedByExpression)
        {
            PathPropertyPath = pathPropertyPath;
            PathByExpressionPropertyPath = pathByExpressionPropertyPath;
            IsPathSpecifiedByExpression = isPathSpecifiedByExpression;
        }

        // Note that these are NOT installation-specific paths, they're defined in the TestStand API.
        public static readonly GenericStepUpdater Csv = new GenericStepUpdater(
            pathPropertyPath: "CsvFilePath",
            pathByExpressionPropertyPath: "CsvFilePathExpr",
            isPathSpecifiedByExpression: (prop) => GetBooleanPropertyIfExists(prop, "SpecifyPathByExpr"));

        public static readonly GenericStepUpdater Executable = new GenericStepUpdater(
            pathPropertyPath: "Executable",
            pathByExpressionPropertyPath: "ExecutableExpr",
            isPathSpecifiedByExpression: (prop) => GetBooleanPropertyIfExists(prop, "SpecifyExeByExpr"));

        /// <summary>
        /// Legacy loader steps are treated as always holding a literal path.
        /// </summary>
        public static readonly GenericStepUpdater LegacyPropertyLoader = new GenericStepUpdater(
            pathPropertyPath: "file.path",
            pathByExpressionPropertyPath: null,
            isPathSpecifiedByExpression: (prop) => false);

        /// <summary>
        /// Property loader steps are treated as always holding an expression, so their path is
        /// always evaluated.
        /// </summary>
        public static readonly GenericStepUpdater PropertyLoader = new GenericStepUpdater(
            pathPropertyPath: null,
            pathByExpressionPropertyPath: "Options.CommonOptions.Source.Location",
            isPathSpecifiedByExpression: (prop) => true);

        /// <summary>
        /// Used by the Csv and Executable predicates, so a step without the flag property is
        /// treated as holding a literal path.
        /// </summary>
        private static bool GetBooleanPropertyIfExists(PropertyObject propertyObject, string propertyPath)
        {
            // An empty property name, or a property the object lacks, gives false without reading
            // the property.
            return !string.IsNullOrEmpty(propertyPath) && propertyObject.Exists(propertyPath, (int)PropertyOptions.PropOption_NoOptions) && propertyObject.GetValBoolean(propertyPath, (int)PropertyOptions.PropOption_NoOptions);
        }

        private string GetExpressionStringForPathByExpression(PropertyObject stepPropertyObject)
        {
            return stepPropertyObject.GetValString(PathByExpressionPropertyPath, (int)PropertyOptions.PropOption_NoOptions);
        }

        /// <summary>
        /// On the expression branch, findFile and the step are passed to the evaluator. On the
        /// literal branch the stored string is returned unchanged, and step, engine and logger are
        /// not used. specifiedByExpression tells the caller which branch ran.
        /// </summary>
        public string GetStepPath(Step step, PropertyObject sourcePropertyObject, ITestStandEngine tsEngineAccessor, Operation operation, ILogger logger, bool findFile, out bool specifiedByExpression)
        {
            specifiedByExpression = IsPathSpecifiedByExpression(sourcePropertyObject);
            if (specifiedByExpression)
            {
                var expressionString = GetExpressionStringForPathByExpression(sourcePropertyObject);
                return TestStandUtility.EvaluatePathExpression(step, expressionString, tsEngineAccessor, logger, operation, findFile);
            }
            return GetPath(sourcePropertyObject);
        }

        private string GetPath(PropertyObject stepPropertyObject)
        {
            return stepPropertyObject.GetValString(PathPropertyPath, (int)PropertyOptions.PropOption_NoOptions);
        }

        private string GetSettablePath(PropertyObject stepPropertyObject, string path)
        {
            // When writing to an expression property, the path is wrapped as an @-prefixed string
            // literal, so C:\tools\run.exe is stored as @"C:\tools\run.exe". Literal properties
            // get the path as is.
            return IsPathSpecifiedByExpression(stepPropertyObject) ? "@\"" + path + "\"" : path;
        }

        internal void SetStepPath(ISequenceFileStepUpdater sequenceFileStepUpdater, PropertyObject sourcePropertyObject, string path)
        {
            var newPath = GetSettablePath(sourcePropertyObject, path);
            // Both this choice and newPath are computed before anything is written, so they agree
            // with each other.
            var propertyToUpdate = IsPathSpecifiedByExpression(sourcePropertyObject) ? PathByExpressionPropertyPath : PathPropertyPath;

            // newPath and propertyToUpdate are captured by the lambda, so whenever the updater
            // invokes the action it writes the values decided here.
            sequenceFileStepUpdater.UpdatePathInStepAction(
                newPath,
                (p) =>
                {
                    // The lambda ignores its argument and always writes to the source property
                    // object captured above.
                    sourcePropertyObject.SetValString(propertyToUpdate, (int)PropertyOptions.PropOption_NoOptions, newPath);
                });
        }
    }
}
