/*
 * Reads values from a serial-connected scale on one background thread that finds a port, streams
 * from it and reconnects when it goes quiet. AutoConnect starts the worker, and TryAllPorts probes
 * the preferred port first and then every other port, taking the first one that sends any bytes
 * within about three seconds. Incoming text is buffered into lines, and the last numeric match in
 * each batch is raised through ValueReceived only when it differs from the previous value.
 * Watchdog silence, read errors and Restart all go through SetDisconnected, which clears the
 * buffered state and closes the port so that the loop reconnects; all events are raised on the
 * worker thread.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SerialPortWPF.Services
{
    public class SerialPortService : IDisposable
    {
        // إعدادات الأداء
        private const int BaudRate = 9600;
        private const int DataBits = 8;
        private const Parity Parity_ = Parity.None;
        private const StopBits StopBits_ = StopBits.One;

        // متغيرات الحالة
        private SerialPort _port;
        private string _lastValue;
        private string _accumulated = "";
        private bool _connected;
        private DateTime _lastDataTime = DateTime.MinValue;
        private volatile bool _disposed;
        private Thread _thread;
        public string PreferredPort { get; set; } = "";
        /// <summary>
        /// Silence longer than this on an open port is treated as a lost connection.
        /// </summary>
        private const int DataTimeoutMs = 10000;

        // Events
        public event Action<string> ValueReceived;
        public event Action<bool> ConnectionChanged;
        public event Action<string> PortNameChanged;
        public event Action<string> RawDataReceived;
        public bool IsConnected => _connected;
        public string ConnectedPort => _port?.PortName;

        public void AutoConnect()
        {
            _thread = new Thread(WorkerLoop) { IsBackground = true, Name = "SerialWorker" };
            _thread.Start();
        }

        private void WorkerLoop()
        {
            while (!_disposed)
            {
                try
                {
                    if (!_connected)
                    {
                        if (!TryAllPorts())
                        {
                            SetDisconnected();
                            Thread.Sleep(2000);
                            continue;
                        }
                    }

                    // Resets the watchdog each time the read loop starts, so time spent probing
                    // ports is not counted as silence.
                    _lastDataTime = DateTime.Now;
                    try
                    {
                        while (!_disposed && _port != null && _port.IsOpen)
                        {
                            if (_port.BytesToRead > 0)
                            {
                                var chunk = _port.ReadExisting();
                                if (!string.IsNullOrEmpty(chunk))
                                {
                                    _lastDataTime = DateTime.Now;  // Reset watchdog
                                    ProcessChunk(chunk);
                                }
                            }
                            else
                            {
                                // Watchdog: balance disconnected/cable fault shows as silence longer than DataTimeoutMs
                                if ((DateTime.Now - _lastDataTime).TotalMilliseconds > DataTimeoutMs)
                                    break;  // Treat as disconnect
                                // Polling every 20 ms keeps the loop from spinning while no bytes
                                // are waiting.
                                Thread.Sleep(20);
                            }
                        }
                    }
                    catch { }

                    // If we left the loop because watchdog triggered (not _disposed), mark as disconnected
                    if (!_disposed)
                    {
                        // Reached when the watchdog fires, the port closes or a read throws; the 2
                        // s pause spaces out reconnection attempts.
                        SetDisconnected();
                        Thread.Sleep(2000);  // Wait before trying to reconnect
                    }
                }
                catch
                {
                    try { SetDisconnected(); } catch { }
                    Thread.Sleep(2000);
                }
            }
            ClosePort();   // Dispose may have come while a port was being opened
        }

        private bool TryAllPorts()
        {
            // الميناء المفضل أولاً - فوري
            if (!string.IsNullOrWhiteSpace(PreferredPort))
            {
                if (_disposed) return false;
                if (TryConnect(PreferredPort)) return true;
            }
            // باقي الموانئ مع فحص التوقف بينها
            foreach (var port in SerialPort.GetPortNames())
            {
                if (_disposed) return false;
                // Skips the preferred port so it is not probed twice in one pass.
                if (port == PreferredPort) continue;
                if (TryConnect(port)) return true;
            }
            return false;
        }

        private bool TryConnect(string portName)
        {
            try
            {
                // Closes any earlier port first, so _port only ever holds one SerialPort.
                ClosePort();
                _port = new SerialPort(portName, BaudRate, Parity_, DataBits, StopBits_)
                {
                    ReadTimeout = 500,
                    WriteTimeout = 500,
                    Encoding = Encoding.ASCII,
                    RtsEnable = true,   // Request to Send
                    DtrEnable = true    // Data Terminal Ready — needed to wake up scale
                };
                _port.Open();

                // 3 seconds to detect data — some scales are slow to start
                for (int i = 0; i < 3000 && _port.BytesToRead == 0; i += 50)
                    Thread.Sleep(50);

                // The loop checks every 50 ms for up to 3000 ms, about 60 checks; a port that
                // stays silent is closed and rejected, so only a port that is already sending data
                // is accepted.
                if (_port.BytesToRead == 0)
                {
                    ClosePort();
                    return false;
                }

                // The connected state and events are set only after data has been seen.
                _connected = true;
                ConnectionChanged?.Invoke(true);
                PortNameChanged?.Invoke(portName);
                return true;
            }
            catch
            {
                ClosePort();
                return false;
            }
        }

        private void ProcessChunk(string chunk)
        {
            _accumulated += chunk;

            // سطر كامل ينتهي بـ \r أو \n
            int idx = _accumulated.LastIndexOfAny(new[] { '\r', '\n' });
            // With no line break yet, the text is kept for the next chunk; past 512 characters
            // only the last 64 are kept, which limits memory when no terminator ever arrives.
            if (idx < 0)
            {
                // حد أقصى للتراكم
                if (_accumulated.Length > 512)
                    _accumulated = _accumulated.Substring(_accumulated.Length - 64);
                return;
            }

            // Everything up to the last line break is complete and processed now, and the tail
            // waits for more data: buffer "12" plus chunk "345\r\n67" gives lines "12345\r\n" and
            // leaves "67".
            string lines = _accumulated.Substring(0, idx + 1);
            _accumulated = _accumulated.Substring(idx + 1);

            string lastMatch = null;
            foreach (var line in lines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var m = _pattern.Match(line);
                // Only the last matching line in a batch counts, and its first group is the value,
                // either a minus sign with 4 or 5 digits or 5 to 6 digits, so "12345" matches and
                // "1234" does not.
                if (m.Success) lastMatch = m.Groups[1].Value;
            }

            // Repeated identical readings raise no event; _lastValue is cleared on disconnect, so
            // the first reading after reconnecting is always raised.
            if (lastMatch != null && lastMatch != _lastValue)
            {
                _lastValue = lastMatch;
                ValueReceived?.Invoke(lastMatch);
            }
        }

        private void SetDisconnected()
        {
            bool wasConnected = _connected;
            _connected = false;
            _accumulated = "";
            _lastValue = null;
            ClosePort();
            // ConnectionChanged(false) is raised only on a change from connected to disconnected,
            // so repeated failed probes raise nothing.
            if (wasConnected) ConnectionChanged?.Invoke(false);
        }

        private void ClosePort()
        {
            if (_port != null)
            {
                // Errors while closing are swallowed, and _port is cleared either way so later
                // calls start fresh.
                try { if (_port.IsOpen) _port.Close(); _port.Dispose(); } catch { }
                _port = null;
            }
        }

        public void Restart()
        {
            // Closing the port makes the worker's read loop exit by itself, after which it pauses
            // and reconnects.
            SetDisconnected();
            _accumulated = "";
            // WorkerLoop will automatically reconnect in the next iteration
            // No need to stop/restart the thread
        }

        public void Dispose()
        {
            // The flag stops the worker at its next check, and closing the port here also ends a
            // read loop in progress.
            _disposed = true;
            ClosePort();

            GC.SuppressFinalize(this);
        }
        ~SerialPortService() { _disposed = true; ClosePort(); }

        // نمط البحث عن الأرقام
        private static readonly Regex _pattern = new Regex(@"(-\d{4,5}|\d{5,6})", RegexOptions.Compiled);
    }
}
