using System;
using System.Collections.Generic;

using Agilent.Physics;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;
using Agilent.Sa.SystemBase;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.Sa.Utility
{
    /// <summary>
    /// This class wraps entry point access to TRx module's LED control methods.
    /// </summary>
    public class ModularTrxLEDControl : IModularLEDControl
    {
        /// <summary>
        /// This method for blinking the module's LED.
        /// This method is used when controlling a customer's modular device (TRx module) LEDs.
        /// </summary>
        /// <param name="status">On, Off, Blink, QuickBlink</param>
        public void ModularLedBlink(ModularLEDStatus status)
        {
            // If the current product is not a TRx, just return.
            if (!xSAConfiguration.IsLoaded)
            {
                return;
            }

            ModularLedBlink(status, xSAConfiguration.Instance.CurrentProcessConfig);
        }

        /// <summary>
        /// This method for placing the module's LED in the the desired state.
        /// No action for TRx devices.  Fuction required for TRx by interface.
        /// </summary>
        /// <param name="status">On, Off, Blink, QuickBlink</param>
        /// <param name="moduleIndex">Swept_SA, CXA-VM - not used, Index for module selection in the control class</param>
        public void ModularLedBlink(ModularLEDStatus status, int moduleIndex)
        {
            // Not used.  Refer to ModularLedBlink(ModuleLEDStatus, IxSAProcessConfiguration) for implementation.
            return;
        }

        /// <summary>
        /// This method for placing the module's LED in the the desired state.
        /// This method is intended for use by xSA to control TRx modules.
        /// TRx modules do not provide any index for selection.  We use the current process 
        /// config to select and place the module LED in the desired state.
        /// </summary>
        /// <param name="status">On, Off, Blink, QuickBlink</param>
        /// <param name="xsaProcConfig">IxSAProcessConfiguration for xSA used to creat and intialize the LED controll class.</param>
        public void ModularLedBlink(ModularLEDStatus status, IxSAProcessConfiguration xsaProcConfig)
        {
            // Set physical modular hardware LEDs and return.

            // Find all modules supported by this release of xSA.

            if (xsaProcConfig == null)
            {
                // A null configuration gives no host model or serial to match against.
                return;
            }

            // Only modules on the supported-model list can be driven. If the list is null, nothing
            // is done.
            List<Transceiver> modules = ModuleUtility.GetSupportedModelList();
            if (modules == null)
            {
                return;
            }

            // Get the process configuraion's host info for the modules selection.
            string model = ((IxSAHostID)xsaProcConfig).HostIdModel;
            string serial = ((IxSAHostID)xsaProcConfig).HostIdSerialNumber;

            // Find the supported model and serial specified and verify if supported with this release
            foreach (Transceiver module in modules)
            {
                // Entries with an empty model or serial are skipped, so an empty host ID can never
                // match them. Only the first module whose model and serial both match is set.
                if (!string.IsNullOrEmpty(module.ModelNumber) &&
                    !string.IsNullOrEmpty(module.SerialNumber) &&
                    module.ModelNumber == model &&
                    module.SerialNumber == serial)
                {
                    // Set the modules LED to the desired state
                    module.SetLEDStatus(ToPhysicsEnum(status));

                    // stop looking
                    break;
                }
            }

        }

        /// <summary>
        /// Returns the TRx LED code as an int because SetLEDStatus takes it in that form.
        /// QuickBlink maps to the same LED_BLINKING as Blink, so TRx has no rapid blink. Unknown
        /// values map to LED_OFF.
        /// </summary>
        private int ToPhysicsEnum(ModularLEDStatus status)
        {
            int eStat = (int)TRxLEDstatus.LED_OFF;

            switch (status)
            {
                case ModularLEDStatus.Off:
                    {
                        eStat = (int)TRxLEDstatus.LED_OFF;
                        break;
                    }
                case ModularLEDStatus.On:
                    {
                        eStat = (int)TRxLEDstatus.LED_ON;
                        break;
                    }
                case ModularLEDStatus.Blink:
                    {
                        eStat = (int)TRxLEDstatus.LED_BLINKING;
                        break;
                    }
                case ModularLEDStatus.QuickBlink:
                    {
                        eStat = (int)TRxLEDstatus.LED_BLINKING;
                        break;
                    }
                default:
                    {
                        eStat = (int)TRxLEDstatus.LED_OFF;
                        break;
                    }
            }
            return eStat;
            
        }
    }
}
