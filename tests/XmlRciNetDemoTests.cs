using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace XmlRciNetDemo.Tests
{
    /// <summary>
    /// starts the program as the README does, types on its standard input and reads its output
    /// </summary>
    public class XmlRciNetDemoTests : IDisposable
    {
        /// <summary>
        /// Four directories above the test output directory; both exe paths below are taken
        /// relative to it.
        /// </summary>
        static readonly string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../");
        Process card;
        string address;

        static Process Start(string exe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(root, exe) + " " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // Makes mono accept Windows-style paths, such as the backslash path the metadata test
            // expects in the program's output.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            // a job that hangs is ended, so that its test fails instead of waiting for ever
            Task.Delay(30000).ContinueWith(_ => { try { process.Kill(); } catch (InvalidOperationException) { } });
            return process;
        }

        static Process Program(string arguments)
        {
            return Start("src/bin/Debug/net48/XmlRciNetDemo.exe", arguments);
        }

        static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Port 0 lets the system choose an unused port, which is freed again by Stop so
            // another process can listen on it.
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// starts the card stand-in on a free loopback port and waits until it listens,
        /// since the program gives up on a card that isn't there
        /// </summary>
        void StartCard()
        {
            int port = FreePort();
            card = Start("stubs/RadioCard/bin/Debug/net48/RadioCard.exe", port.ToString());
            // Both program arguments in one string, since Program takes its arguments as a single
            // line.
            address = "127.0.0.1 " + port;
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Only StartCard sets card, so tests without a card skip this.
            if (card != null && !card.HasExited) card.Kill();
        }

        static void Type(Process program, string keys)
        {
            program.StandardInput.Write(keys);
            program.StandardInput.Flush();
        }

        /// <summary>
        /// Collects lines until text occurs anywhere in what has been read, so text may start with
        /// "\n" to match only at a line start; if output ends first, the assert reports everything
        /// read.
        /// </summary>
        static void ReadUntil(Process program, string text)
        {
            string read = "";
            while (!read.Contains(text))
            {
                string line = program.StandardOutput.ReadLine();
                Assert.True(line != null, "ended without \"" + text + "\":\n" + read);
                read += line + "\n";
            }
        }

        [Fact]
        public void WithoutAddressAndPortItPrintsUsage()
        {
            Process program = Program("127.0.0.1");
            // ReadToEnd waits for the program to exit, so this also checks that one argument alone
            // ends it after the usage line.
            Assert.Equal("Usage: XmlRciNetDemo [ipaddress] [port]\n", program.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void AKeyOtherThanMFBLIsRefused()
        {
            // No card is started here; only the refusal of the key is checked.
            Process program = Program("127.0.0.1 4000");
            Type(program, "x");
            Assert.EndsWith("Sorry, no valid choice\n", program.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void ACardThatCantBeReachedEndsTheJob()
        {
            // Nothing listens on a port just freed by FreePort, so the connection fails.
            Process program = Program("127.0.0.1 " + FreePort());
            Type(program, "l");
            Assert.EndsWith("Sorry, the radio card can't be reached.\n", program.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void MetadataOfEachCodeIsWrittenToTheLogDirectory()
        {
            StartCard();
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Process program = Program(address);
            // Key m, then the directory and Enter, then one more Enter.
            Type(program, "m" + dir + "\n\n");
            string output = program.StandardOutput.ReadToEnd();
            foreach (string code in new[] { "fec-a", "hf-analysis-bit-stream" })
            {
                Assert.Contains(dir + "\\" + code + ".xml has been written\n", output);
                string written = File.ReadAllText(Path.Combine(dir, code + ".xml"));
                Assert.StartsWith("<Message version=\"1.0\"><MetaData info=\"code\"><MDCode value=\"" + code + "\">", written);
            }
            // Two files, one for each code the card knows.
            Assert.Contains("\n2 files of MetaData has been generated.\n", output);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AMissingLogDirectoryIsRefused()
        {
            StartCard();
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Process program = Program(address);
            Type(program, "m" + dir + "\n\n");
            string output = program.StandardOutput.ReadToEnd();
            Assert.Contains("Sorry, this directory does not exist.\n", output);
            Assert.DoesNotContain("has been written", output);
            // The missing directory must not have been created.
            Assert.False(Directory.Exists(dir));
        }

        [Theory]
        [InlineData("f", "fec-a")]
        [InlineData("b", "hf-analysis-bit-stream")]
        public void SettingACodePrintsItsResultsUntilEnter(string key, string code)
        {
            StartCard();
            Process program = Program(address);
            Type(program, key);
            // The count value is left open, since it grows about once a second.
            ReadUntil(program, "\n<Message version=\"1.0\"><Result code=\"" + code + "\" count=\"");
            Type(program, "\n");
            // Enter must end the program within ten seconds.
            Assert.True(program.WaitForExit(10000));
        }

        [Fact]
        public void ListeningPrintsTheResultsOfTheCodeSetBefore()
        {
            StartCard();
            Process setter = Program(address);
            Type(setter, "b");
            ReadUntil(setter, "<Result code=\"hf-analysis-bit-stream\"");
            Type(setter, "\n");
            setter.WaitForExit();
            // The card keeps the code after the setter's link closes, so this program receives
            // results without setting one itself.
            Process listener = Program(address);
            Type(listener, "l");
            ReadUntil(listener, "\n<Message version=\"1.0\"><Result code=\"hf-analysis-bit-stream\" count=\"");
            Type(listener, "\n");
            Assert.True(listener.WaitForExit(10000));
        }
    }
}
