/*
 * End-to-end tests that run the built CashDrawReceive.exe under mono in a fresh temporary
 * directory and check which bytes reach fake serial ports. Each serial port is a socat pty whose
 * link sits in that directory and whose received bytes land in a .bin file. Messages go in as UDP
 * datagrams to a multicast group, and progress is judged by polling the program's log and event
 * log through WaitFor. Environment variables point the service store and the mono event log into
 * the same directory, so the service tests read status files from there. Dispose kills every
 * started process, including a service left running, and then deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CashDrawReceive;
using Xunit;

// The program's runs share the UDP port and the pipe: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CashDrawReceiveTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and its own
    /// list of processes.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "cashdrawer-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> started = new List<Process>();

    public CashDrawReceiveTests()
    {
        // The exe and the original ini are copied from the test output directory, and the log
        // folder is created in advance because the tests read log/cashdrawer.txt from it.
        string built = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(dir, "log"));
        foreach (string file in new[] { "CashDrawReceive.exe", "cashdrawerreceive-original.ini" })
            File.Copy(Path.Combine(built, file), Path.Combine(dir, file));
    }

    public void Dispose()
    {
        // The status file holds the state and the process id separated by a space, so "4 1234"
        // gives pid 1234; GetProcessById throws ArgumentException when that process is already
        // gone.
        string status = Path.Combine(dir, "scm", "Satin-Cash-Drawer.status");
        if (File.Exists(status)) // the service, when a test stopped before uninstall
            try { started.Add(Process.GetProcessById(int.Parse(File.ReadAllText(status).Split(' ')[1]))); } catch (ArgumentException) { }
        foreach (Process p in started)
            try { p.Kill(); p.WaitForExit(); } catch { }
        Directory.Delete(dir, true);
    }

    Process Start(string file, string arguments)
    {
        // UseShellExecute must be false for EnvironmentVariables to take effect.
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false };
        info.EnvironmentVariables["SCM_STORE"] = Path.Combine(dir, "scm");
        info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
        Process p = Process.Start(info);
        started.Add(p);
        return p;
    }

    Process Program(string arguments) => Start("mono", "CashDrawReceive.exe " + arguments);

    // A pty pair: PORT in dir is the drawer's serial port, PORT.bin what the drawer received.
    void Drawer(string port)
    {
        // With -u, data flows only from the pty to the file, so every byte the program writes to
        // the link ends up in PORT.bin.
        Start("socat", $"-u pty,raw,echo=0,link={port} CREATE:{port}.bin");
        // Waiting until socat has created the link means the program never starts against a
        // missing port.
        WaitFor(() => File.Exists(Path.Combine(dir, port)));
    }

    byte[] Received(string port) => File.ReadAllBytes(Path.Combine(dir, port + ".bin"));

    string Log() => Read(Path.Combine(dir, "log", "cashdrawer.txt"));

    string EventLog() => string.Concat(Directory.GetFiles(Path.Combine(dir, "eventlog"), "*.log", SearchOption.AllDirectories).Select(Read));

    static string Read(string path)
    {
        try
        {
            // FileShare.ReadWrite allows this open while the program still holds the file for
            // writing. A missing file or folder raises an IOException subclass and yields an empty
            // string, so polling callers simply retry.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }
        catch (IOException) { return ""; }
    }

    static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        // Polls every 100 ms; once the limit passes, the assertion fails the test with "timed
        // out".
        DateTime until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "timed out");
            Thread.Sleep(100);
        }
    }

    // Sends a datagram once the program listens on its port and its writer waits on the pipe.
    void Send(string message)
    {
        WaitFor(() =>
        {
            // Only the log after the last "Received Data" entry is checked, so both readiness
            // markers must come from the current cycle. Before the first message LastIndexOf gives
            // -1 and Max raises it to 0, so the whole log is used.
            string log = Log(), last = log.Substring(Math.Max(0, log.LastIndexOf("Received Data")));
            return last.Contains("Waiting for message") && last.Contains("Waiting for data..");
        });
        byte[] bytes = Encoding.ASCII.GetBytes(message);
        using (var client = new UdpClient())
            client.Send(bytes, bytes.Length, "224.5.6.7", 5049);
        // Returns only after the program has logged this exact message, so the next Send looks for
        // fresh markers after it.
        WaitFor(() => Log().Contains("Received Data - " + message));
    }

    void Config(string text) => File.WriteAllText(Path.Combine(dir, "cashdrawerreceive.ini"), text);

    [Fact]
    public void ConsoleOpensEachConfiguredDrawer()
    {
        Drawer("COM1");
        Drawer("COM2");
        // Each block is [Drawer], the drawer number, a port line with baud, parity, data bits and
        // stop bits, and then the byte codes to send; OPEN1 is expected to send drawer 1's codes.
        Config("ID\n[Drawer]\n1\nCOM1 9600 N 8 1\n7 27 112 0 13\n[Drawer]\n2\nCOM2 19200 E 7 2\n27 112 1 25 250\n");
        Program("console");
        Send("OPEN1");
        WaitFor(() => Received("COM1").SequenceEqual(new byte[] { 7, 27, 112, 0, 13 }));
        Send("OPEN2");
        WaitFor(() => Received("COM2").SequenceEqual(new byte[] { 27, 112, 1, 25, 250 }));
        Assert.Contains("Sending to Serial port COM2@19200", Log());
    }

    [Fact]
    public void MessageForNoDrawerOrTooShortWritesNothing()
    {
        Drawer("COM1");
        Config("ID\n[Drawer]\n1\nCOM1 9600 N 8 1\n7 27\n");
        Program("console");
        // OPEN3 names a drawer that is not configured and OP1 is too short; the test expects both
        // to be only logged.
        Send("OPEN3");
        Send("OP1");
        Send("OPEN1");
        WaitFor(() => Received("COM1").Length == 2);
        // The pause after the two expected bytes arrive gives any wrongly sent bytes time to
        // appear before the exact check.
        Thread.Sleep(500);
        Assert.Equal(new byte[] { 7, 27 }, Received("COM1"));
        Assert.Contains("error decoding message - OPEN3", Log());
        Assert.Contains("error decoding message - OP1", Log());
    }

    [Fact]
    public void FirstRunCopiesTheOriginalConfig()
    {
        Program("console");
        string config = Path.Combine(dir, "cashdrawerreceive.ini");
        WaitFor(() => File.Exists(config) && Log().Contains("Listening"));
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "cashdrawerreceive-original.ini")), File.ReadAllText(config));
    }

    [Fact]
    public void ConfigBlockWithoutDrawerHeaderIsLogged()
    {
        Config("ID\n[Printer]\n1\nCOM1 9600 N 8 1\n7 27\n");
        Program("console");
        // The config says [Printer], but the log is expected to quote the header in lower case.
        WaitFor(() => Log().Contains("Issue with config file expected [Drawer] found: [printer]"));
    }

    [Fact]
    public void InstallRunsTheServiceAndUninstallRemovesIt()
    {
        Drawer("COM1");
        Config("ID\n[Drawer]\n1\nCOM1 9600 N 8 1\n7 27 112\n");
        string scm = Path.Combine(dir, "scm");
        Program("install").WaitForExit();
        string[] status = File.ReadAllText(Path.Combine(scm, "Satin-Cash-Drawer.status")).Split(' ');
        // The status fields are the state and the pid; 4 is the Win32 running state, and the 1
        // checked after uninstall is stopped.
        Assert.Equal("4", status[0]);
        Assert.Contains("MainLoop Started", EventLog());
        Send("OPEN1");
        WaitFor(() => Received("COM1").SequenceEqual(new byte[] { 7, 27, 112 }));

        Program("uninstall").WaitForExit();
        Assert.Equal("1", File.ReadAllText(Path.Combine(scm, "Satin-Cash-Drawer.status")).Split(' ')[0]);
        Assert.False(File.Exists(Path.Combine(scm, "Satin-Cash-Drawer.service")));
        Assert.Contains("ControlHandler Started", EventLog());
        // The service process must end by itself; /proc is Linux's process filesystem, so the
        // disappearance of its directory shows that the process has exited.
        WaitFor(() => !Directory.Exists("/proc/" + status[1].Trim()));
    }

    [Fact]
    public void WithoutTheServiceManagerTheDispatcherFails()
    {
        // Empty arguments run the program as a service, and because no service manager started it,
        // the dispatcher call fails.
        Program("").WaitForExit();
        Assert.Contains("Error in StartServiceCtrlDispatcher", EventLog());
    }

    [Fact]
    public void CommPortWritesAndReadsAPort()
    {
        // The SYSTEM shell's output ("xyz") goes to the pty for the program to read, and its
        // input, which is whatever the port receives, is written to COM1.bin.
        Start("socat", "pty,raw,echo=0,link=COM1 \"SYSTEM:printf xyz; cat > COM1.bin\"");
        WaitFor(() => File.Exists(Path.Combine(dir, "COM1")));
        string cwd = Environment.CurrentDirectory;
        // COM1 is a relative link inside dir, so the current directory is switched while the port
        // is in use and restored in finally.
        Environment.CurrentDirectory = dir;
        try
        {
            var port = new CommPort { Port = "COM1", BaudRate = 9600, ByteSize = 8, ReadTimeout = 500 };
            port.Open();
            Assert.Equal(3, port.Write(new byte[] { 1, 2, 200 }));
            WaitFor(() => Received("COM1").SequenceEqual(new byte[] { 1, 2, 200 }));
            // The test expects Read(5) to return the three available bytes once the 500 ms read
            // timeout runs out.
            Assert.Equal("xyz", Encoding.ASCII.GetString(port.Read(5)));
            port.Close();
            var missing = new CommPort { Port = "COM9", BaudRate = 9600, ByteSize = 8 };
            // COM9 has no link in dir, so Open must throw with exactly this message.
            Assert.Equal("Comm Port Can Not Be Opened", Assert.Throws<ApplicationException>(() => missing.Open()).Message);
        }
        finally { Environment.CurrentDirectory = cwd; }
    }
}
