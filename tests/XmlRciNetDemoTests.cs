using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace XmlRciNetDemo.Tests
{
    /// <summary>
    /// starts the program as the README does, types on its standard input and reads its output
    /// </summary>
    public class XmlRciNetDemoTests
    {
        static readonly string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../");

        static Process Start(string exe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(root, exe) + " " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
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

        static void Type(Process program, string keys)
        {
            program.StandardInput.Write(keys);
            program.StandardInput.Flush();
        }

        [Fact]
        public void WithoutAddressAndPortItPrintsUsage()
        {
            Process program = Program("127.0.0.1");
            Assert.Equal("Usage: XmlRciNetDemo [ipaddress] [port]\n", program.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void AKeyOtherThanMFBLIsRefused()
        {
            Process program = Program("127.0.0.1 4000");
            Type(program, "x");
            Assert.EndsWith("Sorry, no valid choice\n", program.StandardOutput.ReadToEnd());
        }
    }
}
