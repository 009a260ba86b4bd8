using System;
using System.IO;
using Qualevex.Utilities;

// A component's server and a client on one interface name: the client queues commands, the
// server serves them one per start signal and logs each to a Syslog file.
class LoggingServer : InterfaceServer {
    public readonly Syslog Log;
    public int Served;

    public LoggingServer(string name, Syslog log) : base(name) { Log = log; }

    protected override void process_command_ifs(byte[] cmd) {
        string text = BitRoutines.GetString(cmd, 2, cmd.Length - 2);
        Console.WriteLine("served: " + text);
        Log.Write("command: " + text);
        Served++;
    }
}

class CommandClient : InterfaceClient {
    public CommandClient(string name) : base(name) { }

    // A message is its length (two bytes, low first, counting themselves), then the text and a zero.
    public bool Send(string text) {
        byte[] msg = new byte[text.Length + 3];
        BitRoutines.Copy(msg, 0, (short)msg.Length);
        BitRoutines.Copy(msg, 2, text);
        if (!_cmdQ.Push(msg))
            return false;
        _action_start_signal.Release();
        return true;
    }
}

static class Program {
    static int Main(string[] args) {
        string[] commands = args.Length > 0 ? args : new[] { "start pump", "set speed 40", "stop pump" };
        string logPath = Path.Combine(Path.GetTempPath(), "example-logs", "interface.log");
        Syslog log = new Syslog(logPath);
        LoggingServer server = new LoggingServer("ExampleIF", log);
        CommandClient client = new CommandClient("ExampleIF");
        if (!server.initialize() || !client.initialize()) {
            Console.WriteLine("the interface could not be initialized");
            return 1;
        }
        Console.WriteLine("server created: " + server.Created);

        client.MaxWaitMillis = 500;
        Console.WriteLine("MaxWaitMillis seen by the server: " + server.MaxWaitMillis);

        // The start signal counts at most 100 pending commands (ComponentInterface.initialize); when it
        // or the queue is full, the queued commands are served before queuing goes on.
        const int MaxPending = 100;
        int queued = 0;
        foreach (string command in commands) {
            bool sent;
            while (!(sent = queued - server.Served < MaxPending && client.Send(command)) && server.Served < queued)
                server.service_interface();
            if (sent)
                queued++;
            Console.WriteLine((sent ? "queued: " : "queue full: ") + command);
        }
        while (server.Served < queued)
            server.service_interface();

        log.CloseLogFile();
        Console.WriteLine("log " + logPath + ":");
        Console.Write(File.ReadAllText(logPath));
        return 0;
    }
}
