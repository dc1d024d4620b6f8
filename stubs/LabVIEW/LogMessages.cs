// Stand-in for the log messages that the LabVIEW distribution interface raises
// (NationalInstruments.TestStand.InterProcessCommunication.Common.LogMessages): a message with its code, level and an
// optional table of details (column headers are resource symbols; each row holds values and child rows).
using System.Collections.Generic;
using NationalInstruments.PackageBuilder.Engine;

namespace NationalInstruments.TestStand.InterProcessCommunication.Common.LogMessages
{
    public class LdiLogMessage
    {
        public LdiLogMessage(string message, int code, LogLevel level, LdiLogDetails details = null)
        {
            Message = message;
            Code = code;
            Level = level;
            Details = details;
        }

        public string Message { get; }
        public int Code { get; }
        public LogLevel Level { get; }
        public LdiLogDetails Details { get; }
    }

    public class LdiLogDetails
    {
        public LdiLogDetails(IEnumerable<string> columnHeaders, LdiLogDetailData root)
        {
            ColumnHeaders = columnHeaders;
            Root = root;
        }

        public IEnumerable<string> ColumnHeaders { get; }
        public LdiLogDetailData Root { get; }
    }

    public class LdiLogDetailData
    {
        public LdiLogDetailData(params string[] value)
        {
            Value = value;
        }

        public IEnumerable<string> Value { get; }
        public List<LdiLogDetailData> Children { get; } = new List<LdiLogDetailData>();
    }
}

namespace IpcHelpers.Common
{
    // The plug-in imports this namespace; nothing from it is used.
    internal static class NamespacePlaceholder
    {
    }
}
