using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class BoardTests
    {
        /// <summary>
        /// The library example, started through the board stand-in's script: VEUCB's own port search
        /// finds the board, and the queued commands come back parsed with the stand-in's values.
        /// </summary>
        [Fact]
        public void BoardIsFoundOnTheSerialPortsAndRunsQueuedCommands()
        {
            // Four levels up from bin/<configuration>/net10.0 of the test project is the
            // repository root. The configuration, such as Debug, is the name of the base
            // directory's parent, so the example is taken from a build with the same configuration
            // as the tests.
            var root = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "../../../.."));
            var configuration = new DirectoryInfo(System.AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
            var example = Path.Combine(root, "001_DeviceServiceDevices/example/bin", configuration, "net10.0/Example.dll");
            // The script gets the command to run as its arguments, here dotnet and the example's
            // DLL.
            var start = new ProcessStartInfo(Path.Combine(root, "stubs/UcbBoard/start-board.sh")) { RedirectStandardOutput = true };
            start.ArgumentList.Add("dotnet");
            start.ArgumentList.Add(example);
            using var process = Process.Start(start);
            // Reading all output before waiting keeps the child from stalling on a full output
            // pipe.
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000));
            Assert.Contains("UCB FOUND ON PORT /dev/ttyS0", output);
            Assert.Contains("Status: Response=01;500;F72;H0;S0;R1;E1 | Status=READY | DoorOpen=False | Credit=5 |", output);
            Assert.Contains("Sell progress: VEND_WAIT", output);
            Assert.Contains("Sell: Response= | Status=SELECTION_OK | Credit=3.35 | SecondaryStatus=READY", output);
            Assert.Contains("Sell: Response= | Status=SELECTION_ISUFFICIENT_FUNDS | Credit=3.35", output);
            Assert.Contains("Events: Events=Power Up, Selection OK", output);
            Assert.Equal(0, process.ExitCode);
        }
    }
}
