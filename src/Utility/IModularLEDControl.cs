using Keysight.SA.InstConfInterfaces;


namespace Agilent.Sa.Utility
{
    /// <summary>
    /// Defines an interface for classes to be called by impelementation of modular led control specific to HAL or LA
    /// </summary>
    /// <remarks>This interface is shared with HAL and LA. Only change it if the changes do not modify the class shared with HAL and LA</remarks>
    public interface IModularLEDControl
    {
        /// <summary>
        /// Controls the status of the modular instrument led.
        /// Works in 4 different ways, depending upon the overload being called.
        /// 1. If only one processor module is present in system and if led for atleast one module is ON or BLINK, make all non-processor led's same as processor led.
        /// 2. If multiple processor modules are present in system, all led's will follow the status of the modular led.
        /// 3. Controls the status of the specified module number. Even if it is a off processor module, it will control the led with the specified status. Keep the primary modular led in same state as other non-processor modules.
        /// 3. Controls the status of the led for entire xSA/Ev2.
        /// </summary>
        /// <param name="status">Ledstatus enumeration specifying OFF/ON/BLINK/QUICKLINK</param>
        void ModularLedBlink(ModularLEDStatus status);



        /// <summary>
        /// Controls the status of the led for the specified module index.
        /// </summary>
        /// <param name="status">Ledstatus enumeration specifying OFF/ON/BLINK/QUICKLINK</param>
        /// <param name="moduleIndex">The module's index</param>
        void ModularLedBlink(ModularLEDStatus status, int moduleIndex);



        /// <summary>
        /// Controls the status of the led for the specified process configuration.
        /// </summary>
        /// <param name="status">Ledstatus enumeration specifying OFF/ON/BLINK/QUICKLINK</param>
        /// <param name="xsaProcConfig">A process config proxy to the process configuration</param>
        void ModularLedBlink(ModularLEDStatus status, IxSAProcessConfiguration xsaProcConfig);
    }
}
