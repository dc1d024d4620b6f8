/*
 * Base class for objects shared across application domains through remoting. Each object stays
 * reachable until it is disposed or finalized, and is then disconnected from remoting.
 */
using System;

namespace NationalInstruments.PackageBuilder.Plugins.TestStand
{
    abstract class CrossAppDomainObject : MarshalByRefObject, IDisposable
    {
        private bool _disposed;

        ~CrossAppDomainObject()
        {
            Dispose(false);
        }

        /// <summary>
        /// A null lease means the remoting proxy never expires by itself, so Dispose or the
        /// finalizer is what ends it.
        /// </summary>
        public sealed override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            Disconnect();
            _disposed = true;
        }

        private void Disconnect()
        {
            System.Runtime.Remoting.RemotingServices.Disconnect(this);
        }
    }
}
