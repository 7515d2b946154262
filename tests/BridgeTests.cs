/*
 * Starts the built ReadWrite program, either alone or under stubs/usbdevice.py, and drives it over
 * its named pipe. Each test sends command bytes and checks the status byte that comes back first,
 * plus any data after it. The commands tested are 0x00 to open by VID and PID, 0x01 to write a
 * length-prefixed block, and 0x02 and 0x03 to read. Tests run one at a time because every Bridge
 * connects to the same pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

// The pipe name is fixed: one program at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReadWrite.Tests
{
    // The built program, started as the README starts it (on the USB device stand-in, or
    // alone), and a client of its pipe.
    sealed class Bridge : IDisposable
    {
        private readonly Process process;
        private readonly NamedPipeClientStream pipe = new NamedPipeClientStream(".", "rwusbirai");

        public Bridge(bool onDevice, params string[] ids)
        {
            string root = AppContext.BaseDirectory;
            // AppContext.BaseDirectory ends in a slash, and without TrimEnd, GetDirectoryName
            // would return the same directory, so the climb toward the project root would never
            // advance.
            while (!File.Exists(Path.Combine(root, "src/ReadWrite.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // The path is fixed to the Debug net10.0 build, so the program must be built before
            // the tests run.
            string program = Path.Combine(root, "src/bin/Debug/net10.0/ReadWrite");
            var start = onDevice ? new ProcessStartInfo("/usr/bin/python3", ["stubs/usbdevice.py", .. ids, "--", program]) : new ProcessStartInfo(program);
            start.WorkingDirectory = root;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // The program prints this line once it is running, which is waited for before Connect;
            // Connect then allows 10 s for the pipe.
            Assert.Equal("Started...", process.StandardOutput.ReadLine());
            pipe.Connect(10000);
        }

        // Sends a command and returns the status byte that answers it.
        public byte Ask(params byte[] command)
        {
            pipe.Write(command);
            // Every answer begins with one status byte; any data follows and is read with Receive.
            return Receive(1)[0];
        }

        public byte[] Receive(int length)
        {
            var answer = new byte[length];
            // The 5 s limit makes a missing answer fail the test instead of hanging it.
            Assert.True(pipe.ReadExactlyAsync(answer).AsTask().Wait(5000), "no answer");
            return answer;
        }

        // Disconnects, waits for the program to exit and returns what it printed then.
        public string Disconnect()
        {
            // Closing the client end is what the program reacts to by exiting, so ReadToEnd after
            // the exit gets its last output.
            pipe.Dispose();
            Assert.True(process.WaitForExit(10000), "still running");
            return process.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            pipe.Dispose();
            // Kill(true) ends the whole process tree, which covers the program started under the
            // Python script.
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
        }
    }

    public class WithoutDevice
    {
        [Fact]
        public void ExitsWhenTheClientDisconnects()
        {
            using var bridge = new Bridge(false);
            Assert.Contains("Client disconnected, exiting", bridge.Disconnect());
        }

        [Fact]
        public void AnswersErrors()
        {
            using var bridge = new Bridge(false);
            // 0x07 is not a command, so 0xff is expected.
            Assert.Equal(0xff, bridge.Ask(0x07));
            // Opening VID 0x1234 and PID 0x5678 with no device present is expected to give 0xf0.
            Assert.Equal(0xf0, bridge.Ask(0x00, 0x34, 0x12, 0x78, 0x56));
            // A 3-byte write with no open device is expected to give 0xe0.
            Assert.Equal(0xe0, bridge.Ask(0x01, 3, 0, 0, 0, 1, 2, 3));
        }
    }

    public class OnDevice
    {
        // 0x00 with VID 0x0471 and PID 0x1700, little-endian
        private static readonly byte[] Open = { 0x00, 0x71, 0x04, 0x00, 0x17 };

        /// <summary>
        /// Write(new byte[] { 0x10, 0x20, 0x30 }) gives 01 03 00 00 00 10 20 30, with the length in
        /// the machine's byte order.
        /// </summary>
        private static byte[] Write(byte[] data) => [0x01, .. BitConverter.GetBytes(data.Length), .. data];

        private static byte[] Read(byte command, int length) => [command, .. BitConverter.GetBytes(length)];

        [Fact]
        public void WritesAndReadsBack()
        {
            using var bridge = new Bridge(true);
            byte[] first = { 0x10, 0x20, 0x30 }, second = Encoding.ASCII.GetBytes("\0hello");
            Assert.Equal(0x00, bridge.Ask(Open));
            Assert.Equal(0x00, bridge.Ask(Write(first)));
            // With 0x03 the count is an upper bound: 64 is asked, but only the 3 written bytes
            // come back, preceded by their count.
            Assert.Equal(0x00, bridge.Ask(Read(0x03, 64)));
            Assert.Equal(BitConverter.GetBytes(first.Length), bridge.Receive(4));
            Assert.Equal(first, bridge.Receive(first.Length));
            Assert.Equal(0x00, bridge.Ask(Write(second)));
            // With 0x02 exactly the count asked comes back. The 6-byte write is read as 2 bytes
            // and then 4, so what one read leaves is returned by the next.
            Assert.Equal(0x00, bridge.Ask(Read(0x02, 2)));
            Assert.Equal(second[..2], bridge.Receive(2));
            Assert.Equal(0x00, bridge.Ask(Read(0x02, 4)));
            Assert.Equal(second[2..], bridge.Receive(4));
            Assert.Contains("Client disconnected, exiting", bridge.Disconnect());
        }

        [Fact]
        public void OpensIdsOf0x8000AndAbove()
        {
            using var bridge = new Bridge(true, "8471", "f700");
            // The bytes 0x71 0x84 and 0x00 0xf7 give VID 0x8471 and PID 0xf700, both with the high
            // bit set.
            Assert.Equal(0x00, bridge.Ask(0x00, 0x71, 0x84, 0x00, 0xf7));
        }

        [Fact]
        public void ReadsFailWhenTooFewBytesCome()
        {
            using var bridge = new Bridge(true);
            Assert.Equal(0x00, bridge.Ask(Open));
            var watch = Stopwatch.StartNew();
            // Nothing was written, so the read is expected to fail with 0xa0 after a wait of
            // roughly 1 to 4 s.
            Assert.Equal(0xa0, bridge.Ask(Read(0x03, 8)));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 4000);
            Assert.Equal(0x00, bridge.Ask(Write(new byte[] { 1, 2 })));
            // Only 2 bytes were written, so an exact read of 4 fails in the same way.
            Assert.Equal(0xa0, bridge.Ask(Read(0x02, 4)));
        }
    }
}
