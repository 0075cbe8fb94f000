using System;
using Agilent.Sa.SystemBase;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.Sa.Utility
{
    /// <summary>
    /// This class wraps entry point access to LedControl.dll used in physics for blinking the 
    /// LED on a modular product, CXA_VMxx09A or PXA-Series.
    /// </summary>
    public class ModularSweptSALEDControl : IModularLEDControl
    {
        /// <summary>
        /// This method for blinking the module's LED.
        /// This method is intended for use by xSA.
        /// In the case of Swept_SA physical modules we use the current process config to 
        /// blink the modules LED.
        /// </summary>
        /// <param name="status">On, Off, Blink, QuickBlink</param>
        public void ModularLedBlink(ModularLEDStatus status)
        {
            Module.Control.LedControl ledc = Module.Control.LedControl.Instance;
            // Set physical modular hardware LED and return.
            if (ledc != null)
            {
                // The bus and device numbers from the current process configuration pick the
                // physical module. This requires a loaded configuration, because unlike the TRx
                // path nothing checks xSAConfiguration.IsLoaded first.
                Module.Control.ILedControlModule module = ledc.GetCurrentModule((int)xSAConfiguration.Instance.CurrentProcessConfig.BusNumber,
                                                                                        (int)xSAConfiguration.Instance.CurrentProcessConfig.DeviceNumber);
                // If no module matches the bus and device numbers, no LED is changed.
                if (module != null)
                {
                    module.LedBlink(ToPhysicsEnum(status));
                }
            }
        }

        /// <summary>
        /// This method for placing the module's LED in the the desired state.
        /// This method is intended for use by xSA.
        /// In the case of Swept_SA physical modules we use the module index to place the LED in the desired state.
        /// </summary>
        /// <param name="status">On, Off, Blink, QuickBlink</param>
        /// <param name="moduleIndex">Swept_SA, CXA-VM - not used, Index for module selection in the control class</param>
        public void ModularLedBlink(ModularLEDStatus status, int moduleIndex)
        {
            Module.Control.LedControl ledc = Module.Control.LedControl.Instance;
            // Set physical modular hardware LED and return.
            if (ledc == null)
            {
                return;
            }

            // Check range of index, make sure it is valid
            if (moduleIndex < 0 || moduleIndex >= ledc.Modules.Count)
            {
                return;
            }

            // Get and set the module for the index selection
            Module.Control.ILedControlModule module = ledc.Modules[moduleIndex];
            if (module != null)
            {
                module.LedBlink(ToPhysicsEnum(status));
            }
        }

        /// <summary>
        /// This overload does nothing here, because Swept_SA modules are selected by bus and device
        /// number or by index.
        /// </summary>
        public void ModularLedBlink(ModularLEDStatus status, IxSAProcessConfiguration xsaProcConfig)
        {
            // Irrelevant in Swept_SA devices
            return;
        }

        /// <summary>
        /// Maps the shared status onto the physics LED enum. Blink becomes BlinkNormal and
        /// QuickBlink becomes BlinkRapid. Any value outside the four known ones turns the LED off.
        /// </summary>
        private Module.Control.LedStatus ToPhysicsEnum(ModularLEDStatus status)
        {
            Module.Control.LedStatus eStat = Module.Control.LedStatus.Off;

            switch (status)
            {
                case ModularLEDStatus.Off:
                    {
                        eStat = Module.Control.LedStatus.Off;
                        break;
                    }
                case ModularLEDStatus.On:
                    {
                        eStat = Module.Control.LedStatus.On;
                        break;
                    }
                case ModularLEDStatus.Blink:
                    {
                        eStat = Module.Control.LedStatus.BlinkNormal;
                        break;
                    }
                case ModularLEDStatus.QuickBlink:
                    {
                        eStat = Module.Control.LedStatus.BlinkRapid;
                        break;
                    }
                default:
                    {
                        eStat = Module.Control.LedStatus.Off;
                        break;
                    }
            }
            return eStat;
        }

    }
}
