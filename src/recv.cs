/*
 * Receives cash-drawer open requests over UDP multicast and passes each one to the serial port of
 * the drawer it names. MainLoop reads the drawer list from an ini file beside the executable, then
 * starts two background threads. ipListenThread waits for one datagram at a time on port 5049 and
 * writes its text into a named pipe. commWriteTask reads each pipe message, picks the drawer from
 * its last character and sends that drawer's command bytes. Shared state is the drawers
 * dictionary, filled before the threads start, the serviceStop flag polled by every loop, and the
 * log file written through the synchronized WriteLog.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using namedpipes;

namespace CashDrawReceive
{
    public static class recv
    {
        private static bool isConsole = false;
        public const int BUFFER_SIZE = 4096;
        /// <summary>
        /// Set by the service control handler; MainLoop and each worker loop check it, so a stop
        /// takes effect at the next check.
        /// </summary>
        public static bool serviceStop = false;
        private static string logfile;
        /// <summary>
        /// MainLoop sets both paths, so WriteLog and the config readers depend on MainLoop having
        /// run.
        /// </summary>
        private static string configfile;
        /// <summary>
        /// Reused as the buffer for every line read from the config file, not only the first.
        /// </summary>
        private static string ID;
        private static char[] Delimiters = { ' ' };
        private static string pipeName = @"\\.\pipe\CashDrawerNP";
        /// <summary>
        /// Maps drawer number to drawer; readDrawers fills it once, and afterwards the write thread
        /// only reads it.
        /// </summary>
        private static Dictionary<int, Draw> drawers;

        
        
        /// <summary>
        /// Creates a fresh pipe instance on each pass, waits for one message and acts on it;
        /// serviceStop is checked once per message.
        /// </summary>
        private static void commWriteTask()
        {
            while (!serviceStop)
            {
                NamedPipes.SafePipeHandle pipeHandle = NamedPipes.OpenPipe(pipeName,BUFFER_SIZE);
                Int32 drawerNo = 0;
                WriteLog(0, "Waiting for message");
                string message = NamedPipes.WaitReadPipe(pipeHandle);
                // "check" messages only test that the pipe answers and carry no drawer request.
                if (message == "check") continue;
                string cmd;
                Draw drw;
                try
                {
                    // The drawer number is the last character, so only drawers 0 to 9 can be
                    // addressed; e.g. a message ending in "3" selects drawers[3]. A message
                    // shorter than five characters, a non-digit last character or an unconfigured
                    // number throws, and the message is logged and skipped.
                    drawerNo = Convert.ToInt32(message.Substring(message.Length - 1,1));
                    cmd = message.Substring(0,5);
                    drw = drawers[drawerNo];
                }
                catch
                {
                    WriteLog(-1,"error decoding message - "+message);
                    continue;
                }
                WriteLog(0, "Sending to Serial port " + drw.Port + "@" + drw.speed);

                try
                {
                    // Every request sends the drawer's configured command bytes; the rest of the
                    // message text does not change what is sent.
                    Int32 ret = drw.Write(drw.command);
                    if (ret == 0) 
                        WriteLog(-1, "No Bytes Written - ");
                    else if (ret < 0)
                        WriteLog(-1, "Error writing to port - " + drw.lastError);
                    // One retry is made when the first write returned 0 or less; its result is
                    // logged, and no further attempt follows.
                    if (ret < 1)
                    {
                        ret = drw.Write(drw.command);
                        if (ret == 0)
                            WriteLog(-1, "No Bytes Written - ");
                        else if (ret < 0)
                            WriteLog(-1, "Error writing to port - " + drw.lastError);
                    }
                }
                catch (Exception exp)
                {
                    WriteLog(-1, "Error writing message - " + exp.Message);
                }
            }
        }

        /// <summary>
        /// Opens the pipe as a client, writes "check" and returns whether the write succeeded.
        /// </summary>
        static bool checkCommThread()
        {
            NamedPipes.SafePipeHandle pipe = NamedPipes.NativeMethod.CreateFile(
                pipeName, NamedPipes.FileDesiredAccess.GENERIC_READ | NamedPipes.FileDesiredAccess.GENERIC_WRITE, NamedPipes.FileShareMode.Zero, null/* default security */,
                NamedPipes.FileCreationDisposition.OPEN_EXISTING, 0/* default attributes */, IntPtr.Zero/* No template file */);
          
            byte[] bytes = Encoding.ASCII.GetBytes("check");
            int bytesToWrite = bytes.Length, bytesWritten;

            if (!NamedPipes.NativeMethod.WriteFile(pipe, bytes, bytesToWrite, out bytesWritten, IntPtr.Zero))
            {
                pipe.Close();
                pipe = null;
                return false;
            }
            pipe.Close();
            pipe = null;
            return true;
            
        }

        /// <summary>
        /// Each pass blocks for one datagram, logs it and forwards its text unchanged through the
        /// pipe, opening and closing a client handle per message.
        /// </summary>
        private static void ipListenThread()
        {
            while (true)
            {
                // Checked only between datagrams, since receive blocks until data arrives.
                if (serviceStop) return;

                WriteLog(0,"Listening on Port '5049'");
                string listen =  receive("224.5.6.7", "5049");
                WriteLog(0, "Received Data - " + listen);
                NamedPipes.SafePipeHandle pipe = NamedPipes.NativeMethod.CreateFile(
                pipeName, NamedPipes.FileDesiredAccess.GENERIC_READ | NamedPipes.FileDesiredAccess.GENERIC_WRITE, NamedPipes.FileShareMode.Zero, null/* default security */,
                NamedPipes.FileCreationDisposition.OPEN_EXISTING, 0/* default attributes */, IntPtr.Zero/* No template file */);
                byte[] bytes = Encoding.ASCII.GetBytes(listen);
                int bytesToWrite = bytes.Length, bytesWritten;

                // A failed write is logged, and the received message is dropped rather than
                // retried.
                bool result = NamedPipes.NativeMethod.WriteFile(pipe, bytes, bytesToWrite, out bytesWritten, IntPtr.Zero);
                if (!result)
                {
                    WriteLog(-1,"Error writing to comm task");
                }
                pipe.Close();
                pipe = null;
            }
        
        }

        /// <summary>
        /// The config layout is a first line that is skipped, then blocks of four lines. Each block
        /// holds "[Drawer]", the drawer number, a settings line such as "COM3 9600 N 8 1" giving
        /// port, speed, parity letter, data bits and stop bits, and the command bytes in decimal.
        /// Each parsed drawer's port is opened at once, and the drawer is stored by number.
        /// </summary>
        private static void readDrawers()
        {
            
            drawers = new Dictionary<int, Draw>();
            
            TextReader tr = new StreamReader(configfile);
            
            Draw drw = new Draw();
            try
            {
                // Reads ID
                ID = tr.ReadLine();

            }
            catch (Exception exp)
            {
                WriteLog(-1, "Error reading config file:" + exp.Message);
                tr.Close();
                return;
            }
            // Any malformed block stops reading and keeps the drawers already added; e.g. a bad
            // second block leaves only the first.
            while ((ID = tr.ReadLine()) != null)
            {
                ID = ID.Trim().ToLower();
                // Compared after trimming and lower-casing, so "[Drawer]" and " [DRAWER] " both
                // match.
                if (ID != "[drawer]")
                {
                    WriteLog(-1, "Issue with config file expected [Drawer] found: " + ID);
                    tr.Close();
                    return;
                }
                try
                {
                    drw = new Draw();
                    ID = tr.ReadLine().Trim();
                    drw.DrawNo = Convert.ToInt32(ID);
                    // Upper-cased so port names and parity letters match in either case; e.g.
                    // "com3 9600 e 8 1" gives COM3 with even parity.
                    ID = tr.ReadLine().Trim().ToUpper();
                    string[] vals = ID.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries);
                    drw.Port = vals[0];
                    drw.speed = Convert.ToInt32(vals[1]);
                    // A parity letter other than N, O, E, M or S leaves the default None.
                    if (vals[2] == "N") drw.parity = System.IO.Ports.Parity.None;
                    else if (vals[2] == "O") drw.parity = System.IO.Ports.Parity.Odd;
                    else if (vals[2] == "E") drw.parity = System.IO.Ports.Parity.Even;
                    else if (vals[2] == "M") drw.parity = System.IO.Ports.Parity.Mark;
                    else if (vals[2] == "S") drw.parity = System.IO.Ports.Parity.Space;
                    drw.databits = Convert.ToByte(vals[3]);
                    Single stopb = Convert.ToSingle(vals[4]);
                    // Stop bits other than 1, 1.5 or 2 leave the default One.
                    if (stopb == 1) drw.stopbits = System.IO.Ports.StopBits.One;
                    else if (stopb == 1.5) drw.stopbits = System.IO.Ports.StopBits.OnePointFive;
                    else if (stopb == 2) drw.stopbits = System.IO.Ports.StopBits.Two;
                    ID = tr.ReadLine();
                    drw.setCommand(ID);
                    // Opening here makes a missing or busy port fail the load, which ends reading
                    // without adding that drawer.
                    drw.open();
                    // A repeated drawer number makes Add throw, which also ends reading at that
                    // block.
                    drawers.Add(drw.DrawNo, drw);
                }
                catch (Exception exp)
                {
                    WriteLog(-1, "Error in Config File " + exp.Message);
                    tr.Close();
                    return;
                }

            }
            tr.Close();
        }

        /// <summary>
        /// Parses the same layout as readDrawers but opens no port, and returns the first block
        /// whose number equals drawNo. When no block matches or a block fails to parse, it returns
        /// a default Draw instead.
        /// </summary>
        private static Draw readConfig(int drawNo)
        {

            Draw drw = new Draw();

            TextReader tr = new StreamReader(configfile);
            try
            {
                // Reads ID
                ID = tr.ReadLine();

            }
            catch (Exception exp)
            {
                WriteLog(-1, "Error reading config file:" + exp.Message);
                tr.Close();
                return drw;
            }
            while ((ID = tr.ReadLine()) != null)
            {
                ID = ID.Trim().ToLower();
                if (ID != "[drawer]")
                {
                    WriteLog(-1, "Issue with config file expected [Drawer] found: " + ID);
                    tr.Close();
                    return drw;
                }
                try
                {
                    ID = tr.ReadLine().Trim();
                    drw.DrawNo = Convert.ToInt32(ID);
                    ID = tr.ReadLine().Trim().ToUpper();
                    string[] vals = ID.Split(Delimiters,StringSplitOptions.RemoveEmptyEntries);
                    drw.Port = vals[0];
                    drw.speed = Convert.ToInt32(vals[1]);
                    if (vals[2] == "N") drw.parity = System.IO.Ports.Parity.None;
                    else if (vals[2] == "O") drw.parity = System.IO.Ports.Parity.Odd;
                    else if (vals[2] == "E") drw.parity = System.IO.Ports.Parity.Even;
                    else if (vals[2] == "M") drw.parity = System.IO.Ports.Parity.Mark;
                    else if (vals[2] == "S") drw.parity = System.IO.Ports.Parity.Space;
                    drw.databits = Convert.ToByte(vals[3]);
                    Single stopb = Convert.ToSingle(vals[4]);
                    if (stopb == 1) drw.stopbits = System.IO.Ports.StopBits.One;
                    else if (stopb == 1.5) drw.stopbits = System.IO.Ports.StopBits.OnePointFive;
                    else if (stopb == 2) drw.stopbits = System.IO.Ports.StopBits.Two;
                    ID = tr.ReadLine();
                    drw.setCommand(ID);
                    if (drw.DrawNo == drawNo)
                    {
                        tr.Close();
                        return drw;
                    }
                }
                catch (Exception exp)
                {
                    WriteLog(-1, "Error in Config File " + exp.Message);
                    tr.Close();
                    return new Draw();
                }

            }
            WriteLog(-1, "Draw Not Found");
            tr.Close();
            return new Draw();
        }
        /// <summary>
        /// Joins the multicast group on the given port, waits for a single datagram and returns its
        /// bytes as ASCII. The sockets are created and closed on each call, so datagrams arriving
        /// between calls are not seen.
        /// </summary>
        static string receive(string mcastGroup, string port)
        {
           
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,ProtocolType.Udp);
           
            TcpListener tcpl = new TcpListener(IPAddress.Any, Int32.Parse(port));
            
            Socket localSock = tcpl.Server;
            
            
            // ReuseAddress is set before Bind, so the next call can bind the same port again.
            socket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress, true);
           
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, Int32.Parse(port));
          
            socket.Bind(localEP);

            IPAddress multicastIPAddress = IPAddress.Parse(mcastGroup);
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(multicastIPAddress, IPAddress.Any));
   
             // At most 18 bytes are taken from a datagram.
             byte[] buffer = new byte[18];
            WriteLog(0,"Waiting for data..");
            int length = socket.Receive(buffer);
            
            string result = System.Text.Encoding.ASCII.GetString(buffer, 0, length);
            socket.Close();
            localSock.Close();
            return result;

        }
        /// <summary>
        /// "install" and "uninstall" manage the service, and "console" runs the loop in this
        /// process with log lines echoed to the console. Any other argument, or none, starts
        /// service mode. The 5-second sleep at the end runs after every path.
        /// </summary>
        public static void Main(string[] args)
        {
            
            if (args.Length != 0)
            {
                if (args[0].ToLower() == "install")
                {
                    Service.InstallService();
                }
                else if (args[0].ToLower() == "uninstall")
                {
                    Service.UninstallService();
                }
                else if (args[0].ToLower() == "console")
                {
                    isConsole = true;
                    MainLoop();
                }
                else
                {
                    Service.RunService();
                }
            }
            else
            {
                Service.RunService();
            }
            System.Threading.Thread.Sleep(5000);
        }
        /// <summary>
        /// Blocks until serviceStop is set, checking once per second, then aborts both worker
        /// threads and returns.
        /// </summary>
        public static void MainLoop()
        {
            logfile = getExecutablePath() + "\\log\\cashdrawer.txt";
            configfile = getExecutablePath() + "\\cashdrawerreceive.ini";
            // A missing config file is created by copying the bundled original next to the
            // executable.
            if (!File.Exists(configfile))
            {
                File.Copy(getExecutablePath() + "\\cashdrawerreceive-original.ini", configfile);
            }
            // Drawers are loaded before the threads start, so the write thread sees the full
            // dictionary.
            readDrawers();
            Thread writeThread = new Thread(new ThreadStart(commWriteTask));
            // Background threads do not keep the process alive after MainLoop and Main end.
            writeThread.IsBackground = true;
            writeThread.Start();

            Thread ipListen = new Thread(new ThreadStart(ipListenThread));
            ipListen.IsBackground = true;
            ipListen.Start();
            WriteLog(0, "Listening Thread Started");
            while (true)
            {
                if (serviceStop)
                {
                    WriteLog(0,"Stop Command Received");
                    ipListen.Abort();
                    writeThread.Abort();
                    return;
                }
               
                Thread.Sleep(1000);
            }
        }
              
        /// <summary>
        /// Returns the entry executable's folder without the trailing separator; e.g.
        /// "C:\tools\prog.exe" gives "C:\tools".
        /// </summary>
        public static string getExecutablePath()
        {
            string path = System.Reflection.Assembly.GetEntryAssembly().Location;
            int l = path.LastIndexOf(Path.DirectorySeparatorChar);
            return (path.Substring(0, l));
        }
        // date time error and message
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void WriteLog(int error, string message)
        {
            // The Synchronized attribute locks on the type for this static method, so lines from
            // the worker threads, the main loop and CommPort never interleave. Each line holds the
            // timestamp, the error code and the message; callers here pass 0 for information and
            // -1 for errors.
            string timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string output = string.Format(timestamp + " {0} ", error);
            output += message;
            StreamWriter w;
            try
            {
                // Any failure, such as a missing log folder, is swallowed and the line is lost;
                // the console echo happens only after the file has opened.
                w = File.AppendText(logfile);
                w.WriteLine(output);
                if (isConsole) Console.WriteLine(output);
                w.Close();
            }
            catch
            {

            }
            

        }
    }
}
