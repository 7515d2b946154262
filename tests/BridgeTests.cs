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
    // The built program, started as the README starts it, and a client of its pipe.
    sealed class Bridge : IDisposable
    {
        private readonly Process process;
        private readonly NamedPipeClientStream pipe = new NamedPipeClientStream(".", "rwusbirai");

        public Bridge()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src/ReadWrite.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string program = Path.Combine(root, "src/bin/Debug/net10.0/ReadWrite");
            var start = new ProcessStartInfo(program);
            start.WorkingDirectory = root;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            Assert.Equal("Started...", process.StandardOutput.ReadLine());
            pipe.Connect(10000);
        }

        // Sends a command and returns the status byte that answers it.
        public byte Ask(params byte[] command)
        {
            pipe.Write(command);
            return Receive(1)[0];
        }

        public byte[] Receive(int length)
        {
            var answer = new byte[length];
            Assert.True(pipe.ReadExactlyAsync(answer).AsTask().Wait(5000), "no answer");
            return answer;
        }

        // Disconnects, waits for the program to exit and returns what it printed then.
        public string Disconnect()
        {
            pipe.Dispose();
            Assert.True(process.WaitForExit(10000), "still running");
            return process.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            pipe.Dispose();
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
            using var bridge = new Bridge();
            Assert.Contains("Client disconnected, exiting", bridge.Disconnect());
        }

        [Fact]
        public void AnswersErrors()
        {
            using var bridge = new Bridge();
            Assert.Equal(0xff, bridge.Ask(0x07));
            Assert.Equal(0xf0, bridge.Ask(0x00, 0x34, 0x12, 0x78, 0x56));
            Assert.Equal(0xe0, bridge.Ask(0x01, 3, 0, 0, 0, 1, 2, 3));
        }
    }
}
