// Stand-in for the host program's API (NationalInstruments.PackageBuilder.Engine and .ErrorCodes): the
// exceptions a plug-in throws or the host logs, and the marker for error string literals.
using System;

namespace NationalInstruments.PackageBuilder.Engine
{
    /// <summary>
    /// The error is already logged; the host stops the operation without logging it again.
    /// </summary>
    public class HandledException : Exception
    {
        public HandledException(string message)
            : base(message)
        {
        }

        public HandledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// An error whose message is meant for the user as it stands.
    /// </summary>
    public class DetailedException : Exception
    {
        public DetailedException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A plug-in cannot work on this computer; the host reports it and goes on without it.
    /// </summary>
    public class PluginFailedException : Exception
    {
        public PluginFailedException(string message)
            : base(message)
        {
        }
    }
}

namespace NationalInstruments.PackageBuilder.ErrorCodes
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ErrorStringLiteralAttribute : Attribute
    {
    }
}
