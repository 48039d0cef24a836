/*
 * Runs SerialPortService end to end against a fake scale. socat links two pseudo-terminals, and a
 * background thread writes the scale's line to one end every 100 ms while the service reads the
 * other. The service's events feed BlockingCollections, so the test thread can wait on each with a
 * timeout. The test checks the connection, the port name, how weights are parsed, that repeats and
 * weightless lines are dropped, and that nothing arrives after Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SerialPortWPF.Services;
using Xunit;

namespace SerialPortWPF.Tests
{
    /// <summary>
    /// The scale is stood in for by a pseudo-terminal pair (socat): the test writes the scale's
    /// lines on one end and SerialPortService opens the other. Run with stubs/scale's library
    /// preloaded (the README's test command does it).
    /// </summary>
    public class SerialPortServiceTests
    {
        /// <summary>
        /// Upper bound for every wait, since starting socat and opening the port take time.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void Reads_each_new_weight_from_the_scale()
        {
            string dir = Path.Combine(Path.GetTempPath(), "scale-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string scaleEnd = Path.Combine(dir, "scale"), portEnd = Path.Combine(dir, "port");
            // raw with echo off passes bytes through unchanged and sends nothing back; link gives
            // both ends fixed paths.
            var socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={scaleEnd} pty,raw,echo=0,link={portEnd}") { UseShellExecute = false });
            string line = "ST,GS,  012345kg";
            bool sending = true;
            // PreferredPort makes AutoConnect open this end.
            var service = new SerialPortService { PreferredPort = portEnd };
            try
            {
                // Polls every 50 ms until socat has made both links, failing once Wait has passed.
                for (var until = DateTime.Now + Wait; !(File.Exists(scaleEnd) && File.Exists(portEnd)); Thread.Sleep(50))
                    Assert.True(DateTime.Now < until, "socat made no pseudo-terminal pair");

                // The scale sends its line several times a second, as a real one does.
                var scale = new Thread(() =>
                {
                    using (var s = new FileStream(scaleEnd, FileMode.Open, FileAccess.Write))
                        while (sending)
                        {
                            // The line is read on every pass, so when the test thread changes it,
                            // the scale sends the new one from its next write.
                            var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                            s.Write(bytes, 0, bytes.Length);
                            s.Flush();
                            Thread.Sleep(100);
                        }
                }) { IsBackground = true };
                scale.Start();

                var values = new BlockingCollection<string>();
                var connected = new BlockingCollection<bool>();
                var portNames = new BlockingCollection<string>();
                service.ValueReceived += values.Add;
                service.ConnectionChanged += connected.Add;
                service.PortNameChanged += portNames.Add;
                service.AutoConnect();

                // The first connection event must report true.
                Assert.True(connected.TryTake(out bool up, Wait) && up, "no connection");
                Assert.True(portNames.TryTake(out string portName, Wait));
                Assert.Equal(portEnd, portName);
                Assert.True(values.TryTake(out string first, Wait));
                // Only the digits are expected, leading zeros kept: "ST,GS,  012345kg" gives
                // "012345".
                Assert.Equal("012345", first);

                line = "ST,GS,  012400kg";
                Assert.True(values.TryTake(out string second, Wait));
                Assert.Equal("012400", second);

                // The same weight again and a line with no weight give nothing.
                Thread.Sleep(400);
                // A line with no digits must give no value either.
                line = "ST,US,  kg";
                Thread.Sleep(400);
                Assert.Equal(0, values.Count);
                // A new weight after the quiet spell shows the service is still reading.
                line = "ST,GS,  012500kg";
                Assert.True(values.TryTake(out string third, Wait));
                Assert.Equal("012500", third);

                service.Dispose();
                Thread.Sleep(300);
                // Drops any value that arrived while Dispose was taking effect, so the check below
                // sees only later ones.
                while (values.TryTake(out _)) { }
                line = "ST,GS,  012600kg";
                Assert.False(values.TryTake(out _, TimeSpan.FromMilliseconds(800)), "a value after Dispose");
            }
            finally
            {
                sending = false;
                service.Dispose();
                // Cleanup errors are ignored so every step still runs.
                try { socat.Kill(); } catch { }
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
