using System;

namespace RensaRen.FirmwareFlasher
{
    /// <summary>
    /// Restarts the ESP32-S3 into its own firmware over the USB serial control lines. RTS drives
    /// EN and DTR drives IO0: IO0 stays released while EN is pulsed, so the chip boots from flash
    /// and not into the ROM download mode.
    /// </summary>
    internal static class UsbVerificationReset
    {
        public static void Run(Action<bool> setDtr, Action<bool> setRts, Action<int> sleep)
        {
            setDtr(false);
            setRts(true);
            sleep(100);
            setRts(false);
            // The firmware needs about a second before it answers on the serial port again.
            sleep(1200);
        }
    }
}
