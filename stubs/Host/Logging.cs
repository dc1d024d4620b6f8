// Stand-in for the host program's API (NationalInstruments.PackageBuilder.Engine): the logger contract and
// the log model (operations, durations, levels, detail tables and lists).
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.PackageBuilder
{
    // Outside Engine so that plug-in files importing System.Windows (which has its own Duration) see no clash.
    public enum Duration
    {
        None,
        Zero,
        Quick,
        Medium,
        OneSecond
    }
}

namespace NationalInstruments.PackageBuilder.Engine
{
    public enum Operation
    {
        NonSpecificOperation,
        Prepare,
        Discover,
        Stage,
        Build,
        DistributionBuildToSourcePluginStep
    }

    public enum LogLevel
    {
        Verbose,
        Trace,
        Info,
        Success,
        Warning,
        Error,
        Failure,
        Internal
    }

    /// <summary>
    /// The callers use two sets of parameter names for the same calls, hence the paired overloads.
    /// </summary>
    public interface ILogger
    {
        bool LogToScreen { get; }
        void LogMessage(MessageMetadata messageMetadata, Operation operation = Operation.NonSpecificOperation, Duration duration = Duration.None, string pathOrVariable = null, object[] args = null, ILogDetails details = null);
        // arguments is a single string, a string[] or an object[].
        void LogMessage(MessageMetadata messageMetadata, Operation operation, Duration duration, object arguments = null, ILogDetails logDetails = null);
        void Info(string message, Operation operation, Duration duration = Duration.None, int errorCode = 0, Exception exceptionWithWarningLevel = null, ILogDetails details = null);
        void Info(string message, Operation operation, Duration duration, ILogDetails logDetails);
        void Warn(string message, Operation operation, Duration duration = Duration.None, int errorCode = 0, Exception exception = null, ILogDetails details = null);
        void Error(string message, Operation operation, Duration duration = Duration.None, int errorCode = 0, Exception exception = null, ILogDetails details = null);
        void Internal(string message, ILogDetails logDetails = null);
        void LogDetailedException(DetailedException exception, Operation operation, Duration duration);
        void LogExceptionInternally(string message, Exception exception);
    }

    public interface ILogDetails
    {
        /// <summary>
        /// The details as text lines, each starting with indent.
        /// </summary>
        string Render(string indent);
    }

    /// <summary>
    /// Details attached to a log message: a table of rows, a tree of rows, or a bulleted list.
    /// The rows are taken when the details are created; ILogDetailData trees are read when rendered.
    /// </summary>
    public sealed class LogDetails : ILogDetails
    {
        private const string CellSeparator = "  ";
        private readonly Func<string, IEnumerable<string>> _lines;

        private LogDetails(Func<string, IEnumerable<string>> lines)
        {
            _lines = lines;
        }

        // hasHeader: the first row holds column names; rendered like the other rows.
        public static LogDetails CreateTable(IEnumerable<IEnumerable<string>> rows, bool hasHeader = true)
        {
            var table = rows.Select(row => row.ToList()).ToList();
            return new LogDetails(indent => table.Select(row => indent + string.Join(CellSeparator, row)));
        }

        public static LogDetails CreateTable(IEnumerable<ILogDetailData> rows)
        {
            var data = rows.ToList();
            return new LogDetails(indent => data.SelectMany(row => DataLines(row, indent)));
        }

        public static LogDetails CreateTable(IEnumerable<string> columnHeaders, IEnumerable<ILogDetailData> rows)
        {
            var headers = string.Join(CellSeparator, columnHeaders);
            var data = rows.ToList();
            return new LogDetails(indent => new[] { indent + headers }.Concat(data.SelectMany(row => DataLines(row, indent))));
        }

        // The padding flag is a layout hint for a graphical log; a console list ignores it.
        public static LogDetails CreateList(IEnumerable<string> items, bool addExtraSpacePaddingForNestedListsWithoutBullets = true)
        {
            var list = items.ToList();
            return new LogDetails(indent => list.Select(item => indent + "- " + item));
        }

        public static LogDetails CreateList(IEnumerable<ILogDetailsPayload> items)
        {
            var list = items.ToList();
            return new LogDetails(indent => list.SelectMany(payload =>
                new[] { indent + "- " + payload.Header }.Concat(payload.Items.Select(item => indent + "  - " + item))));
        }

        public string Render(string indent)
        {
            return string.Join(Environment.NewLine, _lines(indent));
        }

        public override string ToString()
        {
            return Render(string.Empty);
        }

        private static IEnumerable<string> DataLines(ILogDetailData data, string indent)
        {
            return new[] { indent + string.Join(CellSeparator, data.Values) }
                .Concat(data.Children.SelectMany(child => DataLines(child, indent + CellSeparator)));
        }
    }

    public interface ILogDetailData
    {
        IEnumerable<string> Values { get; }
        IEnumerable<ILogDetailData> Children { get; }
    }

    /// <summary>
    /// One row of a detail tree. The flags are display hints of a graphical log (header cell,
    /// expanded row, ...); a console rendering shows every row the same way.
    /// </summary>
    public class LogDetailData : ILogDetailData
    {
        private readonly List<ILogDetailData> _children = new List<ILogDetailData>();

        public LogDetailData(IEnumerable<string> values, bool hasHeader = false, bool isExpanded = false, bool flag3 = false, bool flag4 = false)
        {
            Values = values.ToList();
        }

        public LogDetailData(IEnumerable<string> values, IEnumerable<ILogDetailData> children, bool hasHeader, bool isExpanded)
            : this(values, hasHeader, isExpanded)
        {
            AddChildren(children);
        }

        public IEnumerable<string> Values { get; }

        public IEnumerable<ILogDetailData> Children => _children;

        public void AddChild(ILogDetailData child)
        {
            _children.Add(child);
        }

        public void AddChildren(IEnumerable<ILogDetailData> children)
        {
            _children.AddRange(children);
        }

        public bool ContainsChild(ILogDetailData child)
        {
            return _children.Contains(child);
        }
    }

    public interface ILogDetailsPayload
    {
        string Header { get; }
        IEnumerable<string> Items { get; }
    }

    /// <summary>
    /// A list entry with a header and the items listed under it.
    /// </summary>
    public class LogDetailsPayload : ILogDetailsPayload
    {
        public LogDetailsPayload(string header, IEnumerable<string> items)
        {
            Header = header;
            Items = items.ToList();
        }

        public string Header { get; }
        public IEnumerable<string> Items { get; }
    }
}
