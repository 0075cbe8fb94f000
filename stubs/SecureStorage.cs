// Stand-in for the controller's secure storage (a device). This machine has none, so it holds no
// manufacturing model number.
using System;

namespace Keysight.SA.Ccl.Pal
{
    /// <summary>
    /// Values kept in the controller's secure storage
    /// </summary>
    public static class SecureStorage
    {
        public static bool IsManufacturingModelNumberValid
        {
            get { return false; }
        }

        public static string ManufacturingModelNumber
        {
            get { throw new InvalidOperationException("No secure storage on this controller"); }
        }
    }
}
