// Stand-in for the TRx module library (module identity and LED), a device. The transceivers are
// the enabled process configurations with a host id (model and serial number) in the instrument
// configuration loaded when they are first asked for; each reports every LED state it is given to
// Trace.
using System.Collections.Generic;
using System.Diagnostics;
using Xsa.InstConfiguration;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    public enum TRxLEDstatus
    {
        LED_OFF,
        LED_ON,
        LED_BLINKING,
    }

    /// <summary>
    /// One TRx module
    /// </summary>
    public class Transceiver
    {
        public Transceiver(string modelNumber, string serialNumber)
        {
            ModelNumber = modelNumber;
            SerialNumber = serialNumber;
        }

        public string ModelNumber { get; private set; }
        public string SerialNumber { get; private set; }

        public void SetLEDStatus(int status)
        {
            Trace.WriteLine(string.Format("TRx {0} {1} LED: {2}", ModelNumber, SerialNumber, (TRxLEDstatus)status), "TRxModule");
        }
    }

    public static class ModuleUtility
    {
        private static List<Transceiver> _modules;

        /// <summary>
        /// The TRx modules present, or null when there are none
        /// </summary>
        public static List<Transceiver> GetSupportedModelList()
        {
            if (_modules == null)
            {
                IxSAConfiguration config = xSAConfigMaintenance.GetReadOnlyInterface();
                List<Transceiver> modules = new List<Transceiver>();
                if (config != null)
                {
                    foreach (string name in config.GetEnabledConfigurationNames(config.PhysicsImplementation))
                    {
                        IxSAProcessConfiguration process = config.GetConfiguration(name);
                        if (process.HostIdEnabled)
                        {
                            modules.Add(new Transceiver(process.HostIdModel, process.HostIdSerialNumber));
                        }
                    }
                }
                _modules = modules.Count > 0 ? modules : null;
            }
            return _modules;
        }
    }
}
