namespace proxy
{
    using System;

    /// <summary>
    /// Raised when no Bluetooth radio or listener could be set up.
    /// </summary>
    public class BluetoothInitializationException:
        Exception
    {
        public BluetoothInitializationException()
        {
        }
    }
}
