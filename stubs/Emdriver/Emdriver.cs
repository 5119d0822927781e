// Stand-in for the monitors' vendor SDK (Libmctrl, EmError) and its firmware library
// (Libfwupdate), which drive the monitors over USB. Not the vendor's code: it holds only the
// members this program calls. The connected monitors come from the environment variable
// EMDRIVER_MONITORS, entries "serial,product" separated by ';', read afresh by each EmFindEx.
using System;
using System.Collections.Generic;
using System.Text;

namespace Emdriver
{
    public static class EmError
    {
        public static bool EmSUCCEEDED(int result)
        {
            return result >= 0;
        }
    }

    public static class Libmctrl
    {
        internal const int EM_SUCCESS = 0;
        internal const int EM_ERROR = -1;

        // Each monitor entry keeps its handle across finds; found holds the entries of the last find.
        private static readonly Dictionary<string, UIntPtr> handles = new Dictionary<string, UIntPtr>();
        private static List<string> found = new List<string>();

        public static int EmReleaseEx(int interfaceType)
        {
            return EM_SUCCESS;
        }

        public static int EmFindEx(int interfaceType)
        {
            string list = Environment.GetEnvironmentVariable("EMDRIVER_MONITORS") ?? "";
            found = new List<string>(list.Split(';', StringSplitOptions.RemoveEmptyEntries));
            foreach (string entry in found)
            {
                if (!handles.ContainsKey(entry))
                    handles[entry] = (UIntPtr)(handles.Count + 1);
            }
            return found.Count;
        }

        public static int EmRetrieveEx(int interfaceType, int index, ref UIntPtr handle)
        {
            if (index < 0 || index >= found.Count)
                return EM_ERROR;
            handle = handles[found[index]];
            return EM_SUCCESS;
        }

        /// <summary>
        /// The entry that the handle names, or null once that monitor is gone from the last find.
        /// </summary>
        internal static string Entry(UIntPtr handle)
        {
            return found.Find(entry => handles[entry] == handle);
        }
    }
}

namespace FirmwareUpdateTool
{
    using Emdriver;

    public enum FW_OSD_STATUS { FW_OSD_NONDISPLAY, FW_OSD_DISPLAY }

    public static class Libfwupdate
    {
        public static int FWMonitorGetSerialProduct(UIntPtr handle, StringBuilder serial, StringBuilder product)
        {
            string[] fields = (Libmctrl.Entry(handle) ?? "").Split(',', 2);
            if (fields.Length < 2 || fields[0].Length == 0 || fields[1].Length == 0)
                return Libmctrl.EM_ERROR;
            serial.Clear().Append(fields[0]);
            product.Clear().Append(fields[1]);
            return Libmctrl.EM_SUCCESS;
        }

        public static int FWMonitorSetOSDStatus(UIntPtr handle, int status)
        {
            string entry = Libmctrl.Entry(handle);
            if (entry == null)
                return Libmctrl.EM_ERROR;
            Console.WriteLine("OSD " + entry.Split(',')[0] + " " + (FW_OSD_STATUS)status);
            return Libmctrl.EM_SUCCESS;
        }
    }
}
