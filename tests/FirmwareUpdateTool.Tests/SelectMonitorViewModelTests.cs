using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace FirmwareUpdateTool.Tests
{
    /// <summary>
    /// Drives the view model as SelectMonitorWindow creates it, over the Emdriver stand-in. One
    /// class, so the tests do not share EMDRIVER_MONITORS and Console.Out at the same time.
    /// </summary>
    public class SelectMonitorViewModelTests : IDisposable
    {
        const int WM_DEVICECHANGE = 0x219;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private readonly TextWriter consoleOut = Console.Out;
        private readonly StringWriter output = new StringWriter();

        public SelectMonitorViewModelTests()
        {
            // Redirected per test instance, since xUnit constructs the class anew for each test.
            Console.SetOut(output);
        }

        public void Dispose()
        {
            // Restores the writer and clears the variable, so a later find in another test sees no
            // monitors.
            Console.SetOut(consoleOut);
            Environment.SetEnvironmentVariable("EMDRIVER_MONITORS", null);
        }

        private string[] TakeOutput()
        {
            string[] lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            output.GetStringBuilder().Clear();
            return lines;
        }

        private static void SendDeviceChange(SelectMonitorViewModel viewModel, int eventType, string deviceName)
        {
            var broadcast = new SelectMonitorViewModel.DEV_BROADCAST_DEVICEINTERFACE();
            broadcast.dbcc_size = Marshal.SizeOf(broadcast);
            broadcast.dbcc_devicetype = 5;
            broadcast.dbcc_name = deviceName;

            // The structure is copied to unmanaged memory because OnMessage receives it as an
            // lParam pointer, as a real window message delivers it; the finally frees it even if
            // OnMessage throws.
            IntPtr lParam = Marshal.AllocHGlobal(broadcast.dbcc_size);
            try
            {
                Marshal.StructureToPtr(broadcast, lParam, false);
                bool handled = false;
                viewModel.OnMessage(IntPtr.Zero, WM_DEVICECHANGE, (IntPtr)eventType, lParam, ref handled);
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
            }
        }

        [Fact]
        public void ListsReadableMonitorsAndMarksTheSelectedOne()
        {
            // The middle entry has an empty serial, so FWMonitorGetSerialProduct fails for it and
            // only two of the three found monitors are listed.
            Environment.SetEnvironmentVariable("EMDRIVER_MONITORS", "11111111,EV2785;,Unreadable;22222222,CG319X");

            var viewModel = new SelectMonitorViewModel();

            Assert.Equal(new[] { "11111111", "22222222" }, viewModel.Monitors.Select(m => m.Serial));
            Assert.Equal(new[] { "EV2785", "CG319X" }, viewModel.Monitors.Select(m => m.Product));
            Assert.Same(viewModel.Monitors[0], viewModel.SelectedMonitor);
            // Construction selects the first monitor and turns its OSD on.
            Assert.Equal(new[] { "OSD 11111111 FW_OSD_DISPLAY" }, TakeOutput());

            viewModel.SelectedMonitor = viewModel.Monitors[1];

            // Reselecting turns the old monitor's OSD off before the new one's on.
            Assert.Equal(new[] { "OSD 11111111 FW_OSD_NONDISPLAY", "OSD 22222222 FW_OSD_DISPLAY" }, TakeOutput());
        }

        [Fact]
        public void DeviceChangeRebuildsTheListAndKeepsTheSelection()
        {
            Environment.SetEnvironmentVariable("EMDRIVER_MONITORS", "33333333,EV2495;44444444,EV2795");
            var viewModel = new SelectMonitorViewModel();
            viewModel.SelectedMonitor = viewModel.Monitors[1];
            // Drops the construction and selection lines so the check after the rebuild sees only
            // its own.
            TakeOutput();

            Environment.SetEnvironmentVariable("EMDRIVER_MONITORS", "55555555,CS2740;44444444,EV2795");
            SendDeviceChange(viewModel, DBT_DEVICEARRIVAL, @"\\?\hid#vid_056d&pid_4065#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}");

            Assert.Equal(new[] { "55555555", "44444444" }, viewModel.Monitors.Select(m => m.Serial));
            Assert.Equal("44444444", viewModel.SelectedMonitor.Serial);
            Assert.Equal("EV2795", viewModel.SelectedMonitor.Product);
            Assert.Equal("OSD 44444444 FW_OSD_DISPLAY", TakeOutput().Last());

            // After this find 44444444 is gone, so the selection is expected to become null.
            Environment.SetEnvironmentVariable("EMDRIVER_MONITORS", "55555555,CS2740");
            SendDeviceChange(viewModel, DBT_DEVICEREMOVECOMPLETE, @"\\?\HID#VID_0440&PID_0001#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}");

            Assert.Equal(new[] { "55555555" }, viewModel.Monitors.Select(m => m.Serial));
            Assert.Null(viewModel.SelectedMonitor);
        }

        [Fact]
        public void OtherBroadcastsLeaveTheListAsItWas()
        {
            Environment.SetEnvironmentVariable("EMDRIVER_MONITORS", "66666666,EV2760");
            var viewModel = new SelectMonitorViewModel();
            Monitor selected = viewModel.SelectedMonitor;

            Environment.SetEnvironmentVariable("EMDRIVER_MONITORS", "77777777,EV3285");
            // Neither this device name nor the zero lParam below is expected to trigger a rebuild,
            // even though the variable has changed.
            SendDeviceChange(viewModel, DBT_DEVICEARRIVAL, @"\\?\HID#VID_046D&PID_C52B#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}");
            bool handled = false;
            viewModel.OnMessage(IntPtr.Zero, WM_DEVICECHANGE, (IntPtr)DBT_DEVICEARRIVAL, IntPtr.Zero, ref handled);

            Assert.Equal(new[] { "66666666" }, viewModel.Monitors.Select(m => m.Serial));
            Assert.Same(selected, viewModel.SelectedMonitor);
        }
    }
}
