// Stand-in for the TestStand adapter API (NationalInstruments.TestStand.Interop.AdapterAPI): the sequence and LabVIEW adapters.
using System;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.AdapterAPI
{
    public class SequenceAdapter : Adapter
    {
        private readonly EngineClass _engine;

        internal SequenceAdapter(EngineClass engine)
        {
            _engine = engine;
        }

        public SequenceFile GetSequenceFile(string path)
        {
            return _engine.LoadSequenceFile(path);
        }
    }

    // Starts as the process's bitness with the local development system "LabVIEW" as server.
    public class LabVIEWAdapter : Adapter
    {
        private LabVIEWServerTypes _serverType = LabVIEWServerTypes.LabVIEWServerTypes_LocalDevelopmentSystem;
        private string _server = "LabVIEW";

        internal LabVIEWAdapter()
        {
        }

        public LabVIEWDevelopmentEnvironmentBitnessOptions LabVIEWDevelopmentEnvironmentBitness { get; set; } = Environment.Is64BitProcess
            ? LabVIEWDevelopmentEnvironmentBitnessOptions.LabVIEWDevelopmentEnvironmentBitnessOptions_OnX64Development
            : LabVIEWDevelopmentEnvironmentBitnessOptions.LabVIEWDevelopmentEnvironmentBitnessOptions_On32BitDevelopment;

        public void GetServerInfo(out LabVIEWServerTypes serverType, out string server)
        {
            serverType = _serverType;
            server = _server;
        }

        public void SetServerInfo(LabVIEWServerTypes serverType, string server)
        {
            _serverType = serverType;
            _server = server;
        }
    }
}
