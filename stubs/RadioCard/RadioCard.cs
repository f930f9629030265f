// Plain stand-in for the radio card, which can't be had here: a small server on 127.0.0.1:PORT that
// speaks the link's wire format (one message a line, UTF-8, "\n") and answers the commands that
// XmlRciNetDemo sends. Its codes, parameters and results are made up: it receives no signal.
// Start: mono RadioCard.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace RadioCard
{
    class RadioCard
    {
        /// <summary>
        /// the codes the card knows, with the names of their parameters
        /// </summary>
        static readonly Dictionary<string, string[]> codes = new Dictionary<string, string[]>
        {
            { "fec-a", new[] { "alphabet", "auto-mode", "input", "offset" } },
            { "hf-analysis-bit-stream", new[] { "modulation", "bandwidth", "auto-mode", "input", "offset" } },
        };

        // The card's state outlives the links; every access holds the lock on links.
        static readonly List<StreamWriter> links = new List<StreamWriter>();
        static string code;
        static int count;

        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            new Thread(SendResults) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            lock (links) links.Add(writer);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    XElement command = XElement.Parse(line).Element("Command");
                    lock (links) writer.WriteLine("<Message version=\"1.0\">" + Answer(command) + "</Message>");
                }
            }
            catch (IOException) { }
            lock (links) links.Remove(writer);
            client.Close();
        }

        static string Answer(XElement command)
        {
            XElement connect = command.Element("Connect"), get = command.Element("Get"), set = command.Element("Set");
            if (connect != null)
            {
                return "<Connect><Card number=\"" + (int)connect.Element("Card").Attribute("number") + "\" status=\"ready\"/></Connect>";
            }
            if (get != null && (string)get.Attribute("information") == "code-list")
            {
                return "<MetaData info=\"code-list\">" + string.Concat(codes.Keys.Select(c => "<MDCode value=\"" + c + "\"/>")) + "</MetaData>";
            }
            if (get != null && (string)get.Attribute("information") == "code")
            {
                string name = (string)get.Attribute("additional-information");
                if (!codes.ContainsKey(name)) return Error("unknown code " + name);
                return "<MetaData info=\"code\"><MDCode value=\"" + name + "\">"
                    + string.Concat(codes[name].Select(p => "<Parameter name=\"" + p + "\"/>")) + "</MDCode></MetaData>";
            }
            if (set != null)
            {
                Dictionary<string, string> values = set.Descendants("Parameter").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
                string name;
                if (!values.TryGetValue("code", out name) || !codes.ContainsKey(name)) return Error("unknown code " + name);
                code = name;
                return new XElement("Set", new XAttribute("status", "done"), set.Elements()).ToString(SaveOptions.DisableFormatting);
            }
            return Error("unknown command");
        }

        static string Error(string text)
        {
            return new XElement("Error", text).ToString();
        }

        /// <summary>
        /// once a code is set, sends every link a result about once a second
        /// </summary>
        static void SendResults()
        {
            while (true)
            {
                Thread.Sleep(1000);
                lock (links)
                {
                    if (code == null) continue;
                    count++;
                    foreach (StreamWriter link in links)
                    {
                        try { link.WriteLine("<Message version=\"1.0\"><Result code=\"" + code + "\" count=\"" + count + "\"/></Message>"); }
                        catch (IOException) { }
                    }
                }
            }
        }
    }
}
