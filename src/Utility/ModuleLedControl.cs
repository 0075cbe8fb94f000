using System;
using System.Management;

using Agilent.Sa.SystemBase;
using Agilent.SA.SystemApplication;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.Sa.Utility
{
    /// <summary>
    /// This class wraps modular LED Contol functionallity.  
    /// </summary>
    public class ModuleLedControl
    {
        /// <summary>
        /// Holds the one shared wrapper. It is created lazily by Instance and is never reset, so
        /// the product family is read only once per process.
        /// </summary>
        private static ModuleLedControl m_LedControl = null;
        private IModularLEDControl m_modularLedControl = null;

        /// <summary>
        /// Protected rather than private, so a derived class can still be built. Callers are
        /// expected to use Instance.
        /// </summary>
        protected ModuleLedControl()
        {
            InitializeControlObject();
        }


        public static ModuleLedControl Instance
        {
            get
            {
                // This check-then-create is not locked. If two threads make the first call
                // together, each can build its own wrapper, and one of them is then replaced.
                if (m_LedControl == null)
                {
                    m_LedControl = new ModuleLedControl();
                }

                return m_LedControl;
            }
        }


        /// <summary>
        /// This method for placing the module's LED in the the desired state.
        /// No action wwill be performed is no modular hardware is present.
        /// </summary>
        /// <param name="status">On, Off, Blink, QuickBlink</param>
        public void LedBlink(ModularLEDStatus status)
        {
            if (m_modularLedControl != null)
            {
                m_modularLedControl.ModularLedBlink(status);
            }
        }

        /// <summary>
        /// This method for placing the module's LED in the the desired state.
        /// This method is intended for use by xSA.
        /// </summary>
        /// <param name="status">On, Off, Blink, QuickBlink</param>
        /// <param name="moduleIndex">Swept_SA, CXA-VM - not used, Index for module selection in the control class</param>
        public void LedBlink(ModularLEDStatus status, int moduleIndex)
        {
            if (m_modularLedControl != null)
            {
                m_modularLedControl.ModularLedBlink(status, moduleIndex);
            }        
        }

        /// <summary>
        /// This method for blinking the module's LED.
        /// This method is used when controlling a TRX modules' LEDs.
        /// </summary>
        /// <param name="status">On, Off, Blink, QuickBlink</param>
        /// <param name="xsaProcConfig">IxSAProcessConfiguration for xSA used to creat and intialize the LED controll class.</param>
        public void LedBlink(ModularLEDStatus status, IxSAProcessConfiguration xsaProcConfig)
        {
            if (m_modularLedControl != null)
            {
                m_modularLedControl.ModularLedBlink(status, xsaProcConfig);
            } 
        }

        /// <summary>
        /// Internal method to create and initialize the control class.
        /// </summary>
        private void InitializeControlObject()
        {
            // Only FormFactorSA and TrxModuleSA get a controller. For any other family the field
            // stays null and every LedBlink overload does nothing.
            if (SystemInfo.ProductFamily == ProductFamilyEnum.FormFactorSA)
            {
                // Create a Swept_SA LED control instance
                m_modularLedControl = new ModularSweptSALEDControl();
            }
            else if (SystemInfo.ProductFamily == ProductFamilyEnum.TrxModuleSA)
            {
                // Create a TRx LED control instance
                m_modularLedControl = new ModularTrxLEDControl();
            }
            else
            {
                m_modularLedControl = null;
            }
        }
    }
}
