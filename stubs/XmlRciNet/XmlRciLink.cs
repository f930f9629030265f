// Replacement of the card maker's XML remote-control link library, which can't be had here:
// only the members that XmlRciNetDemo calls, doing the real work over TCP. One message a line,
// encoded as the XmlFormatting's XmlEncoding says and ended by its XmlEolType.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Wavecom.XmlRciNet
{
    public class XmlRciLink
    {
        public enum XmlEncoding { UTF8 }

        public enum XmlEolType { LF }

        /// <summary>
        /// UTF8 and LF are the one encoding and end of line there are, and messages are sent as
        /// given, so nothing needs keeping
        /// </summary>
        public struct XmlFormatting
        {
            public XmlFormatting(bool indent, bool declaration, XmlEncoding encoding, XmlEolType eolType)
            {
            }
        }

        public event Action Connected;
        public event Action Disconnected;
        public event Action Timeout;
        public event Action<string> SinkChanged;

        private TcpClient client;
        private readonly Encoding encoding = new UTF8Encoding(false); // XmlEncoding.UTF8, no byte order mark
        private const string Eol = "\n"; // XmlEolType.LF

        /// <summary>
        /// returns at once; the link is opened, and then read, on a background thread
        /// </summary>
        public void Connect(string address, string port, string user, string password, ref XmlFormatting format)
        {
            new Thread(() => Run(address, int.Parse(port))) { IsBackground = true }.Start();
        }

        private void Run(string address, int port)
        {
            try
            {
                client = new TcpClient(address, port);
            }
            catch (SocketException)
            {
                Timeout?.Invoke();
                return;
            }
            Connected?.Invoke();
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), encoding);
                string line;
                while ((line = reader.ReadLine()) != null) SinkChanged?.Invoke(line);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            Disconnected?.Invoke();
        }

        public void SendXmlMessage(string message)
        {
            byte[] data = encoding.GetBytes(message + Eol);
            lock (this) client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// closes the link; the reading thread then raises Disconnected
        /// </summary>
        public void Disconnect()
        {
            client.Client.Shutdown(SocketShutdown.Both);
            client.Close();
        }
    }
}
