using System;
using System.Collections;
using System.IO;
using System.Threading;
using Wavecom.XmlRciNet;

namespace XmlRciNetDemo
{
	/// <summary>
	/// This class is a demo of XmlRciNet
	/// </summary>
	class XmlRciNetDemo
	{
        public XmlRciLink xmlRciLink;
        public bool simpleOutput;

        private string status = "disconnected";
		/// <summary>
		/// Get the status of the connection to the radio card;
		/// Possible values are:
		/// "connected","disconnected","timeout"
		/// </summary>
		public string Status 
		{
			get {return status;}
			set {status = value;}
		}

		private string logpath = "";
		/// <summary>
		/// the directory in which to write log files
		/// in this case in which to write the metadata xml files
		/// </summary>
		public string LogPath 
		{
			get {return logpath;}
			set {logpath = value;}
		}

		private ArrayList codelist;
		private int mdcount;

		/// <summary>
		/// number of metaData files written for checking
		/// </summary>
		public int MDCount
		{
			get {return mdcount;}
		}

		/// <summary>
		/// callback function for when xmlRciLink has received an xml-message
		/// </summary>
		/// <param name="Msg">the message received</param>
		private void SinkCallback(string Msg)
		{
			if(simpleOutput)
			{
				Console.WriteLine(Msg);
				return;
			}
			if(Msg.IndexOf("<MetaData info=\"code-list\">")>=0)
			{
				string sParStart = "<MDCode value=\"";
				int start = Msg.IndexOf(sParStart,0);
				
				// The list is rebuilt on every code-list reply; an earlier list is discarded, not
				// merged.
				this.codelist = new ArrayList();

				while(start>=0)
				{
					int end = Msg.IndexOf("/>",start);
					// Stops when no "/>" follows, so a truncated message ends the scan instead of
					// cutting a negative length.
					if(end<=start) break;
					// The value sits between the opening quote and the closing quote before "/>",
					// so the trailing quote is dropped by the extra -1; e.g. for <MDCode
					// value="fec-a"/> the slice is "fec-a".
					this.codelist.Add(Msg.Substring(start+sParStart.Length, end-start-sParStart.Length-1));
					start = Msg.IndexOf(sParStart, end);
				}

				start = 0;
				// One metadata query is sent per listed code; each reply comes back through this
				// same callback and lands in the "code" branch below.
				while(start < this.codelist.Count)
				{
					string query = "<Message version=\"1.0\"><Command><Get item=\"metadata\" information=\"code\" additional-information=\"";
					query += this.codelist[start];
					query += "\"/></Command></Message>";
					this.xmlRciLink.SendXmlMessage(query);
					start++;
				}
			}
			else
			{
				if(Msg.IndexOf("<MetaData info=\"code\">")>=0)
				{
					string sParStart = "<MDCode value=\"";
					int start = Msg.IndexOf(sParStart,0);
					// Without an MDCode tag start is -1; end is then -1 too, so the message is
					// passed over.
					int end = start<0 ? -1 : Msg.IndexOf(">",start);
					
					if(end>start)
					{
						// Same slicing rule as the code-list branch: the closing quote before ">"
						// is excluded by the -1.
						string code = Msg.Substring(start+sParStart.Length, end-start-sParStart.Length-1);

						// The code text comes from the card, so a value holding path separators or
						// ".." could point outside the log directory; such a file is skipped.
						if(!IsInLogDirectory(this.logpath + code + ".xml")) return;

                        // FileMode.Create overwrites a file of the same code written earlier.
                        FileStream outFile = new FileStream(this.logpath + code + ".xml", FileMode.Create, FileAccess.Write);

                        StreamWriter outStream = new StreamWriter(outFile);
                        outStream.Write(Msg);
                        outStream.Close();
                        Console.WriteLine(this.logpath + code + ".xml has been written");

						// Counted only after the file is written, so MDCount reports files
						// actually saved.
						mdcount++;
					}
				}
			}
		}

		/// <summary>
		/// checks that the given file path lies directly in the log directory
		/// </summary>
		private bool IsInLogDirectory(string filePath)
		{
			// Appending ".xml" to the log path gives a file name inside that directory, so
			// GetDirectoryName yields the directory itself even with the trailing backslash.
			string baseDir = Path.GetDirectoryName(Path.GetFullPath(this.logpath + ".xml"));
			string fileDir = Path.GetDirectoryName(Path.GetFullPath(filePath));
			// Windows paths are case-insensitive, so the comparison ignores case.
			return string.Equals(baseDir, fileDir, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// callback function for when xmlRciLink establishes a connection
		/// </summary>
		private void ConnectedCallback()
		{
			// after connection it has to be tested whether the radio card is there
			// the way below describes an "empty" test, which refers to the radio card itself
			string query = "<Message version=\"1.0\"><Command><Connect><Card number=\"1\"/></Connect></Command></Message>";
			this.xmlRciLink.SendXmlMessage(query);
			// Status is set right after the card query is sent; Main waits on this value before
			// issuing any command.
			status = "connected";
		}

		/// <summary>
		/// callback function for when xmlRciLink is disconnected
		/// </summary>
		private void DisconnectedCallback()
		{
			status = "disconnected";
		}

		/// <summary>
		/// callback function for when xmlRciLink times out
		/// </summary>
		/// <remarks>
		/// setting the timeout property of the XmlRciLink object to a positive value causes 
		/// the connection automatically closed after the predefined time.
		/// after timeout has happened it has to be reconnected.
		/// </remarks>
		private void TimeoutCallback()
		{
			status = "timeout";
		}

		/// <summary>
		/// starts collecting the metadata from the radio card
		/// </summary>
		private void GetMetaData()
		{
			string query = "<Message version=\"1.0\"><Command><Get item=\"metadata\" information=\"code-list\"/></Command></Message>";
			this.xmlRciLink.SendXmlMessage(query);
		}

		/// <summary>
		/// starts the fec-a code and prints out the results
		/// </summary>
		private void StartFecA()
		{
			string query = "<Message version=\"1.0\"><Command><Set>";
			query += "<ParameterList>";
			query += "<Parameter name=\"code\" value=\"fec-a\"/>";
			query += "<Parameter name=\"alphabet\" value=\"ita2-latin\"/>";
			query += "<Parameter name=\"auto-mode\" value=\"on\"/>";
			query += "<Parameter name=\"input\" value=\"inp1\"/>";
			query += "<Parameter name=\"offset\" value=\"0\"/>";
			query += "</ParameterList></Set></Command></Message>";
			this.xmlRciLink.SendXmlMessage(query);
			// From now on every incoming message is printed raw and the metadata parsing in
			// SinkCallback is bypassed.
			simpleOutput = true;
		}

		/// <summary>
		/// starts the hf-analysis-bit-stream and prints out the results
		/// </summary>
		private void StartBitstream()
		{
			string query = "<Message version=\"1.0\"><Command><Set>";
			query += "<ParameterList>";
			query += "<Parameter name=\"code\" value=\"hf-analysis-bit-stream\"/>";
			query += "<Parameter name=\"modulation\" value=\"ms\"/>";
			query += "<Parameter name=\"bandwidth\" value=\"2800\"/>";
			query += "<Parameter name=\"auto-mode\" value=\"on\"/>";
			query += "<Parameter name=\"input\" value=\"inp1\"/>";
			query += "<Parameter name=\"offset\" value=\"0\"/>";
			query += "</ParameterList></Set></Command></Message>";
			this.xmlRciLink.SendXmlMessage(query);
			simpleOutput = true;
		}

		/// <summary>
		/// starts listening to the radio card and prints out all incoming messages
		/// </summary>
		private void Listen()
		{
			// No command is sent; only the output mode changes.
			simpleOutput = true;
		}

        const int ENABLE_LINE_INPUT = 2;
        const uint ENABLE_ECHO_INPUT = 4;

        /// <summary>
        /// -10 is the standard-input selector for GetStdHandle.
        /// </summary>
        static readonly IntPtr STD_INPUT_HANDLE = new IntPtr(-10);

        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        static extern IntPtr GetStdHandle(IntPtr whichHandle);

        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        static extern bool GetConsoleMode(IntPtr handle, out uint mode);

        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        static extern bool SetConsoleMode(IntPtr handle, uint mode);

        private static int GetChar()
        {
            IntPtr stdin = GetStdHandle(STD_INPUT_HANDLE);
            uint oldConsoleMode;
            if (!GetConsoleMode(stdin, out oldConsoleMode))
            {
                throw new ApplicationException("GetConsoleMode failed");
            }
            // Clearing line and echo input lets Console.Read return after a single key without
            // showing it.
            uint newConsoleMode = oldConsoleMode & ~(ENABLE_LINE_INPUT | ENABLE_ECHO_INPUT);
            if (!SetConsoleMode(stdin, newConsoleMode))
            {
                throw new ApplicationException("SetConsoleMode failed");
            }
            try
            {
                return Console.Read();
            }
            finally
            {
                // The previous mode is restored even if the read throws, so later ReadLine calls
                // get normal line input back.
                if (!SetConsoleMode(stdin, oldConsoleMode))
                {
                    throw new ApplicationException("SetConsoleMode failed");
                }
            }
        }

		/// <summary>
		/// main entry point
		/// </summary>
		/// <param name="args">command line arguments: ip address and port of the radio card</param>
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("Usage: XmlRciNetDemo [ipaddress] [port]");
				return;
			}

            Console.WriteLine("\nDescription of what keystroke has what effect in the program\n\n"); 
            Console.WriteLine("m,M : gets the metadata for all codes\n      stop the programm by pressing ENTER\n");
            Console.WriteLine("f,F : sets the fec-a code\n      stop the programm by pressing ENTER\n");
            Console.WriteLine("b,B : sets the hf-bitstream-analysis code\n      stop the programm by pressing ENTER\n");
            Console.WriteLine("l,L : just connect to a card and listen\n      stop the programm by pressing ENTER\n");

            int key = GetChar();
            string result = "";
            result += (char)key;
            // Lowering the single character lets upper and lower case keys select the same action.
            result = result.ToLower();
            XmlRciLink.XmlFormatting xformat;
			if ((result== "m")|| (result=="f")|| (result== "b")||(result =="l"))
			{
                // first find out if radio card is there 
                // otherwise timeout will happen

                XmlRciNetDemo xmlRciNetDemo = new XmlRciNetDemo();

                // create the Object for the RCI-communication
                xmlRciNetDemo.xmlRciLink = new XmlRciLink();

                // register callback functions for sending (and receiving)
                xmlRciNetDemo.xmlRciLink.Connected += xmlRciNetDemo.ConnectedCallback;
                xmlRciNetDemo.xmlRciLink.Disconnected += xmlRciNetDemo.DisconnectedCallback;
                xmlRciNetDemo.xmlRciLink.SinkChanged += xmlRciNetDemo.SinkCallback;
                xmlRciNetDemo.xmlRciLink.Timeout += xmlRciNetDemo.TimeoutCallback;
				// connect to the radio card
				xformat = new XmlRciLink.XmlFormatting(false, false, XmlRciLink.XmlEncoding.UTF8, XmlRciLink.XmlEolType.LF);
                // Connect returns before the link is up; ConnectedCallback sets Status once it is,
                // TimeoutCallback when the card can't be reached.
                xmlRciNetDemo.xmlRciLink.Connect(args[0], args[1], "", "", ref xformat);
 
                // Waiting for the answer of connect command
                while (xmlRciNetDemo.Status != "connected" && xmlRciNetDemo.Status != "timeout")
                {
                    Thread.Sleep(100);
                }  
                if (xmlRciNetDemo.Status == "timeout")
                {
                    Console.WriteLine("Sorry, the radio card can't be reached.");
                    return;
                }

				string logDirectory;
				switch(result)
				{
					case "m":
					{
						Console.Write("Please enter path for log-directory: ");
						logDirectory = Console.ReadLine();

						if(Directory.Exists(logDirectory))
						{
							// LogPath is used by plain string concatenation, so it must end in a
							// separator before file names are appended.
							if(!logDirectory.EndsWith("\\")) logDirectory += "\\";
							xmlRciNetDemo.LogPath = logDirectory;						
							xmlRciNetDemo.GetMetaData();
							// So that the process lasts three seconds
                            Thread.Sleep(3000);
							Console.Write(xmlRciNetDemo.MDCount.ToString());
							Console.WriteLine(" files of MetaData has been generated.");
						}
						else
						{
							Console.WriteLine("Sorry, this directory does not exist.");
							break;
						}
					} break;
					case "f":
					{
						xmlRciNetDemo.StartFecA();
					} break;
					case "b":
					{
						xmlRciNetDemo.StartBitstream();
					} break;
					case "l":
					{
						xmlRciNetDemo.Listen();
					} break;
				}
                // Enter ends the session in every mode; incoming messages keep printing until
                // then.
                Console.ReadLine();
				// let the party end
				xmlRciNetDemo.xmlRciLink.Disconnect();
                while (xmlRciNetDemo.Status == "connected") Thread.Sleep(1000);
            }
            else
            {
                // Right now making no attempt to distinguish between the case in which the user wants to quit the program
                // and in which the user wants to do something else (invalid input)
                Console.WriteLine("Sorry, no valid choice");
            }
		}
	}
}
