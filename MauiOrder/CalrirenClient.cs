/*
 * Keeps one TCP connection to a server and reconnects it on a timer. Open resolves the address and
 * starts a one-second timer. Each tick with the socket down discards the old client, builds a new
 * one and runs ConnectAsync, which starts ReceiveLoopAsync on success. The loop passes each chunk
 * to DataEvent on the main thread. When the stream ends or fails, the loop closes the socket and,
 * if reconnecting is on, rearms the timer at five seconds. Close sets _formClose, which ends the
 * loop and silences both events.
 */
using Microsoft.Maui.ApplicationModel;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using Timer = System.Timers.Timer;

namespace MauiOrder
{
    public delegate void MsgEventHandler(string gu, string msg);
    public delegate void DataEventHandler(object? sender, byte[] bb);
    public delegate void ErrEventHandler(object? sender, string errNo, string errName);

    public class CalrirenClient
    {
        public int _mode = 0;

        private bool _formClose;
        private bool _reConnect;

        private TcpClient? _tclient;
        private IPAddress? _ip;
        private int _port;

        /// <summary>
        /// AutoReset is on, but Timer_Tick stops the timer at once, so it acts as a one-shot that
        /// the code rearms explicitly.
        /// </summary>
        private readonly Timer _timer = new Timer(1000);

        public string _name = "";
        public int _id = -1;

        public event DataEventHandler? DataEvent;
        public event ErrEventHandler? ErrEvent;

        public CalrirenClient()
        {
            _tclient = new TcpClient();
            _timer.Elapsed += Timer_Tick;
            _timer.AutoReset = true;
        }

        public bool Open(string ip, string port, bool reConnect = false)
        {
            _reConnect = reConnect;
            // Cleared before TClose so that the close notice TClose raises still reaches ErrEvent.
            _formClose = false;

            if (_tclient != null)
                TClose();

            try
            {
                _ip = GetIP(ip);
            }
            catch (Exception ex)
            {
                FireErr("ip", ex.Message);
                return false;
            }

            // Falls back to 55501 when the port text is not an integer, e.g. "" or "abc".
            _port = int.TryParse(port, out int p) ? p : 55501;

            _timer.Interval = 1000;
            _timer.Start();
            return true;
        }

        public void Close()
        {
            _formClose = true;
            _reConnect = false;
            TClose();
            _timer.Stop();
        }

        public async Task SendAsync(byte[] bb)
        {
            try
            {
                // When the socket is not connected the bytes are dropped without any report; write
                // failures go to ErrEvent instead of throwing.
                if (_tclient?.Client?.Connected == true)
                    await _tclient.GetStream().WriteAsync(bb);
            }
            catch (Exception ex)
            {
                FireErr("<Send>", ex.Message);
            }
        }

        public async Task SendRawAsync(byte[] bb, int offset, int size)
        {
            try
            {
                if (_tclient?.Client?.Connected == true)
                    await _tclient.GetStream().WriteAsync(bb.AsMemory(offset, size));
            }
            catch (Exception ex)
            {
                FireErr("<SendRaw>", ex.Message);
            }
        }

        private async Task ReceiveLoopAsync()
        {
            // Requires ConnectAsync to have succeeded; the stream is taken once and reused for
            // every read.
            NetworkStream stream = _tclient!.GetStream();
            byte[] buf = new byte[512];

            FireErr("[sock]", "[connect]");

            while (!_formClose)
            {
                try
                {
                    int read = await stream.ReadAsync(buf);
                    // A read of 0 bytes means the server closed the connection.
                    if (read == 0)
                    {
                        TClose();
                        break;
                    }

                    // buf is overwritten by the next read, so each chunk is copied into an array
                    // of exactly read bytes, e.g. 37 bytes out of the 512-byte buffer.
                    byte[] arr = new byte[read];
                    Array.Copy(buf, arr, read);
                    FireData(arr);
                }
                catch (Exception ex)
                {
                    FireErr("sCallBack", ex.Message);
                    TClose();
                    break;
                }
            }

            // Only a drop not caused by Close retries, and only after five seconds.
            if (!_formClose && _reConnect)
            {
                _timer.Interval = 5000;
                _timer.Start();
            }
        }

        private void Timer_Tick(object? sender, ElapsedEventArgs e)
        {
            _timer.Stop();

            // Both the client and its socket must report connected, otherwise the client is
            // discarded.
            if (_tclient?.Connected != true || _tclient.Client?.Connected != true)
            {
                _timer.Interval = 5000;
                TClose();

                // TClose always leaves _tclient null, so this branch always runs and the first
                // tick connects even when reconnecting is off.
                if (_reConnect || _tclient == null)
                {
                    _tclient = new TcpClient();
                    _ = ConnectAsync();
                }
            }
            else
            {
                _timer.Interval = 5000;
                // While connected, the timer keeps checking every five seconds only when
                // reconnecting is on.
                if (_reConnect)
                    _timer.Start();
            }
        }

        private async Task ConnectAsync()
        {
            try
            {
                await _tclient!.ConnectAsync(_ip!, _port);
                _ = ReceiveLoopAsync();
            }
            catch (Exception ex)
            {
                FireErr("rCallBack", ex.Message);
                // The interval is already five seconds from the tick, so a failed connect retries
                // after five seconds; without reconnecting it stays down.
                if (_reConnect)
                    _timer.Start();
            }
        }

        private void TClose()
        {
            try { _tclient?.Close(); } catch { }
            _tclient = null;
            FireErr("[sock]", "[close]");
        }

        private void FireData(byte[] bb)
        {
            if (_formClose) return;
            // Chunks are posted to the main thread in read order, so handlers can update the UI.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DataEvent?.Invoke(this, bb);
            });
        }

        private void FireErr(string no, string name)
        {
            if (_formClose) return;
            if (MainThread.IsMainThread)
                ErrEvent?.Invoke(this, no, name);
            else
                MainThread.BeginInvokeOnMainThread(() => ErrEvent?.Invoke(this, no, name));
        }

        private static IPAddress GetIP(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress? addr))
                return addr;
            // A host name resolves to its first IPv4 address; with none, First throws and Open
            // reports it as "ip".
            return Dns.GetHostAddresses(host)
                      .First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
