// Stand-in for the native (C++) half of the controller-protocol library: the transport to the
// controller. It carries each call as one line of a small protocol of ours, over TCP to the
// controller's address, port 12321 ("TCPIP"), or over a serial port ("RS232"):
//   request  "<module position>\t<service>\t<argument>..."
//   answer   "OK\t<value>..." or "ERR\t<error code, hex>"
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OBLERIO
{
    public class CConnectionBase : IDisposable
    {
        public const int Port = 12321;

        public const uint ERROR_GENERAL = 0x20200000;
        public const uint ERROR_NOT_CONNECTED = 0x202008CA;
        public const uint ERROR_CANNOT_OPEN = 0x2020C101;
        public const uint ERROR_NO_ANSWER = 0x2020C103;
        public const uint ERROR_LINK_CLOSED = 0x2020C104;

        private readonly string m_sType;
        private readonly string m_sSettings;
        private readonly int m_nTimeoutMs;
        private readonly int m_nConnectRetries;
        private TcpClient m_tcp;
        private SerialPort m_serial;
        private Stream m_stream;
        /// <summary>Where requests are written: m_stream, or for a device path a stream of its own.</summary>
        private Stream m_output;

        public CConnectionBase(string sType, string sSettings, ushort usCommTimeout, ushort usRestartTimeout, ushort usConnectRetries)
        {
            m_sType = sType;
            m_sSettings = sSettings;
            // Timeouts are given in seconds; 0 means the default of 5. A failed open is tried again
            // once a second, usConnectRetries times (e.g. while the controller restarts).
            m_nTimeoutMs = (usCommTimeout == 0 ? 5 : usCommTimeout) * 1000;
            m_nConnectRetries = usConnectRetries;
        }

        public uint LastError { get; private set; }

        public bool IsOpen()
        {
            return m_stream != null;
        }

        public bool Open()
        {
            if (IsOpen())
            {
                return true;
            }
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (m_sType == "RS232" && m_sSettings.StartsWith("/"))
                    {
                        // A device path, e.g. one end of a socat pty pair: Mono's SerialPort can't
                        // open a pseudo-terminal (it sets the DTR line, which a pty lacks), and
                        // Mono's FileStream writes back what it has read, so each way has its own.
                        // Each way shares with the other only, so the device is this link's alone
                        // while it is open, as a COM port is (the PLC handler's link opens it alike).
                        m_stream = new FileStream(m_sSettings, FileMode.Open, FileAccess.Read, FileShare.Write, 1);
                        m_output = new FileStream(m_sSettings, FileMode.Open, FileAccess.Write, FileShare.Read, 1);
                    }
                    else if (m_sType == "RS232")
                    {
                        m_serial = new SerialPort(m_sSettings, 38400, Parity.None, 8, StopBits.One);
                        m_serial.ReadTimeout = m_nTimeoutMs;
                        m_serial.WriteTimeout = m_nTimeoutMs;
                        m_serial.Open();
                        m_serial.DiscardInBuffer();
                        m_stream = m_serial.BaseStream;
                    }
                    else
                    {
                        m_tcp = new TcpClient();
                        if (!m_tcp.ConnectAsync(m_sSettings, Port).Wait(m_nTimeoutMs))
                        {
                            throw new TimeoutException();
                        }
                        m_tcp.ReceiveTimeout = m_nTimeoutMs;
                        m_tcp.SendTimeout = m_nTimeoutMs;
                        m_stream = m_tcp.GetStream();
                    }
                    return true;
                }
                catch (Exception)
                {
                    Close();
                    LastError = ERROR_CANNOT_OPEN;
                    if (attempt >= m_nConnectRetries)
                    {
                        return false;
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        public bool Close()
        {
            if (m_output != null)
            {
                m_stream.Close();
                m_output.Close();
            }
            m_stream = null;
            m_output = null;
            if (m_tcp != null)
            {
                m_tcp.Close();
                m_tcp = null;
            }
            if (m_serial != null)
            {
                m_serial.Close();
                m_serial = null;
            }
            return true;
        }

        /// <summary>Sends one request line and returns the answer line, or null (LastError says why).</summary>
        public string Transact(string sRequest)
        {
            if (!IsOpen())
            {
                LastError = ERROR_NOT_CONNECTED;
                return null;
            }
            try
            {
                byte[] request = Encoding.UTF8.GetBytes(sRequest + "\n");
                Stream output = m_output ?? m_stream;
                output.Write(request, 0, request.Length);
                output.Flush();
                var answer = new MemoryStream();
                var buffer = new byte[256];
                while (true)
                {
                    Task<int> read = m_stream.ReadAsync(buffer, 0, buffer.Length);
                    if (!read.Wait(m_nTimeoutMs))
                    {
                        throw new TimeoutException();
                    }
                    if (read.Result == 0)
                    {
                        // The controller closed the link (e.g. it restarts).
                        Close();
                        LastError = ERROR_LINK_CLOSED;
                        return null;
                    }
                    answer.Write(buffer, 0, read.Result);
                    if (buffer[read.Result - 1] == '\n')
                    {
                        return Encoding.UTF8.GetString(answer.ToArray()).TrimEnd('\n', '\r');
                    }
                }
            }
            catch (Exception)
            {
                Close();
                LastError = ERROR_NO_ANSWER;
                return null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
