namespace Agilent.Sa.Utility
{
    /// <summary>
    /// Defines methods to control the status of a modular LED.
    /// </summary>
    public enum ModularLEDStatus
    {
        /// <summary>
        /// Off must stay first: as the default value it is what an unassigned status gives.
        /// </summary>
        Off,
        On,
        Blink,
        QuickBlink,
    }
}
