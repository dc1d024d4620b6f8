// Stand-in for the host program's logger (NationalInstruments.PackageBuilder.Engine): writes every message
// as one "<Level>: <text>" line, followed by its details and exception message, indented.
using System;
using System.IO;

namespace NationalInstruments.PackageBuilder.Engine
{
    public sealed class ConsoleLogger : ILogger
    {
        private const string Indent = "  ";
        private readonly TextWriter _writer;

        public ConsoleLogger(TextWriter writer = null)
        {
            _writer = writer ?? Console.Out;
        }

        public bool LogToScreen => true;

        public void LogMessage(MessageMetadata messageMetadata, Operation operation = Operation.NonSpecificOperation, Duration duration = Duration.None, string pathOrVariable = null, object[] args = null, ILogDetails details = null)
        {
            Write("Message", messageMetadata.Message.FormatUserText(args), details, pathOrVariable);
        }

        public void LogMessage(MessageMetadata messageMetadata, Operation operation, Duration duration, object arguments = null, ILogDetails logDetails = null)
        {
            // A string[] is an object[] by array covariance, so it spreads into the format arguments too.
            var args = arguments as object[] ?? (arguments == null ? null : new[] { arguments });
            Write("Message", messageMetadata.Message.FormatUserText(args), logDetails);
        }

        public void Info(string message, Operation operation, Duration duration = Duration.None, int errorCode = 0, Exception exceptionWithWarningLevel = null, ILogDetails details = null)
        {
            Write("Info", message, details, exceptionWithWarningLevel?.Message);
        }

        public void Info(string message, Operation operation, Duration duration, ILogDetails logDetails)
        {
            Write("Info", message, logDetails);
        }

        public void Warn(string message, Operation operation, Duration duration = Duration.None, int errorCode = 0, Exception exception = null, ILogDetails details = null)
        {
            Write("Warning", message, details, exception?.Message);
        }

        public void Error(string message, Operation operation, Duration duration = Duration.None, int errorCode = 0, Exception exception = null, ILogDetails details = null)
        {
            Write("Error", message, details, exception?.Message);
        }

        public void Internal(string message, ILogDetails logDetails = null)
        {
            Write("Internal", message, logDetails);
        }

        public void LogDetailedException(DetailedException exception, Operation operation, Duration duration)
        {
            Write("Error", exception.Message, null);
        }

        public void LogExceptionInternally(string message, Exception exception)
        {
            Write("Internal", message, null, exception.Message);
        }

        private void Write(string level, string text, ILogDetails details, string note = null)
        {
            lock (_writer)
            {
                _writer.WriteLine(level + ": " + text);
                if (!string.IsNullOrEmpty(note))
                {
                    _writer.WriteLine(Indent + note);
                }

                if (details != null)
                {
                    _writer.WriteLine(details.Render(Indent));
                }
            }
        }
    }
}
