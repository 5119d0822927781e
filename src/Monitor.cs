using System;

namespace FirmwareUpdateTool
{
    /// <summary>
    /// One connected monitor as the SDK reports it. Handle is the SDK handle that the firmware
    /// library calls take.
    /// </summary>
    public class Monitor
    {
        public string Serial { get; private set; }
        public string Product { get; private set; }
        public UIntPtr Handle { get; private set; }

        public Monitor(string serial, string product, UIntPtr handle)
        {
            Serial = serial;
            Product = product;
            Handle = handle;
        }

        /// <summary>
        /// Shown by the combo box, which has no item template.
        /// </summary>
        public override string ToString()
        {
            return Product + " (" + Serial + ")";
        }
    }
}
