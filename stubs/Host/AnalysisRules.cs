// Stand-in for the host program's API (NationalInstruments.PackageBuilder.Engine): analysis rules that
// plug-ins hand to the host, and the reports they return.
using System.Threading;

namespace NationalInstruments.PackageBuilder.Engine
{
    public interface IAnalysisRule
    {
    }

    public interface IAnalysisRule<T> : IAnalysisRule
    {
        /// <summary>
        /// Null when there is nothing to report.
        /// </summary>
        IAnalysisReport Execute(T item, CancellationToken token);
    }

    public interface IAnalysisReport
    {
        MessageMetadata MessageMetadata { get; }
        LogDetails Details { get; }
    }

    public class AnalysisReport : IAnalysisReport
    {
        public AnalysisReport(MessageMetadata messageMetadata, LogDetails details)
        {
            MessageMetadata = messageMetadata;
            Details = details;
        }

        public MessageMetadata MessageMetadata { get; }
        public LogDetails Details { get; }
    }
}
