// Stand-in for the modular LED control library (LedControl.dll) of the physics layer, a device.
// Its modules are the enabled process configurations of the instrument configuration loaded when
// it is first asked for (in order, at their bus and device numbers); each module reports every state
// its LED is given to Trace.
using System.Collections.Generic;
using System.Diagnostics;
using Xsa.InstConfiguration;
using Keysight.SA.InstConfInterfaces;

namespace Module.Control
{
    public enum LedStatus
    {
        Off,
        On,
        BlinkNormal,
        BlinkRapid,
    }

    public interface ILedControlModule
    {
        void LedBlink(LedStatus status);
    }

    /// <summary>
    /// The LED of one module
    /// </summary>
    public class LedControlModule : ILedControlModule
    {
        public LedControlModule(int index, int bus, int device)
        {
            Index = index;
            Bus = bus;
            Device = device;
        }

        public int Index { get; private set; }
        public int Bus { get; private set; }
        public int Device { get; private set; }

        public void LedBlink(LedStatus status)
        {
            Trace.WriteLine(string.Format("Module {0} (bus {1}, device {2}) LED: {3}", Index, Bus, Device, status), "LedControl");
        }
    }

    /// <summary>
    /// The modules of the instrument; Instance is null when the instrument has none
    /// </summary>
    public class LedControl
    {
        private static LedControl _instance;

        private LedControl(List<ILedControlModule> modules)
        {
            Modules = modules;
        }

        public static LedControl Instance
        {
            get
            {
                if (_instance == null)
                {
                    List<ILedControlModule> modules = new List<ILedControlModule>();
                    IxSAConfiguration config = xSAConfigMaintenance.GetReadOnlyInterface();
                    if (config != null)
                    {
                        foreach (string name in config.GetEnabledConfigurationNames(config.PhysicsImplementation))
                        {
                            IxSAProcessConfiguration process = config.GetConfiguration(name);
                            modules.Add(new LedControlModule(modules.Count, process.BusNumber, process.DeviceNumber));
                        }
                    }
                    _instance = modules.Count > 0 ? new LedControl(modules) : null;
                }
                return _instance;
            }
        }

        public List<ILedControlModule> Modules { get; private set; }

        /// <summary>
        /// The module at the given bus and device numbers, or null
        /// </summary>
        public ILedControlModule GetCurrentModule(int bus, int device)
        {
            return Modules.Find(m => ((LedControlModule)m).Bus == bus && ((LedControlModule)m).Device == device);
        }
    }
}
