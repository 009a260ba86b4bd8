/*
 * Tests InterfaceServer and InterfaceClient meeting on a shared name. A client pushes raw commands
 * onto its _cmdQ and releases _action_start_signal. Each server.service_interface call hands at
 * most one queued command to process_command_ifs. Every test uses a fresh GUID name, so interfaces
 * from different tests never meet.
 */
using System;
using System.Collections.Generic;
using Qualevex.Utilities;
using Xunit;

public class InterfaceTests {
    static string NewName() { return "testif_" + Guid.NewGuid().ToString("N"); }

    class RecordingServer : InterfaceServer {
        public readonly List<byte[]> Commands = new List<byte[]>();
        public RecordingServer(string name) : base(name) { }
        protected override void process_command_ifs(byte[] cmd) { Commands.Add(cmd); }
    }

    class Client : InterfaceClient {
        public Client(string name) : base(name) { }
        public void Send(byte b) {
            // The command is its length, 3, low byte first, followed by the one payload byte.
            Assert.True(_cmdQ.Push(new byte[] { 3, 0, b }));
            _action_start_signal.Release();
        }
    }

    [Fact]
    public void ServerAndClientMeetByName() {
        string name = NewName();
        RecordingServer server = new RecordingServer(name);
        Client client = new Client(name);
        Assert.True(server.initialize());
        Assert.True(client.initialize());
        Assert.False(server.Disposed);
        Assert.Equal(ComponentInterface.DEFAULT_MAX_WAIT_MILLIS, client.MaxWaitMillis);
        client.MaxWaitMillis = 750;
        // MaxWaitMillis is shared through the interface: a value set by the client is read by the
        // server.
        Assert.Equal(750, server.MaxWaitMillis);

        client.Send(1);
        client.Send(2);
        server.service_interface();
        // With two commands queued, one service call serves just one.
        Assert.Single(server.Commands);
        server.service_interface();
        // The third call finds nothing queued, and the list keeps its two commands in arrival
        // order.
        server.service_interface();
        Assert.Equal(new[] { new byte[] { 3, 0, 1 }, new byte[] { 3, 0, 2 } }, server.Commands);
    }

    [Fact]
    public void CreatedTellsTheFirstServerOnAName() {
        string name = NewName();
        RecordingServer first = new RecordingServer(name);
        Assert.True(first.Created);
        // A second server on a name already in use reports Created false.
        Assert.False(new RecordingServer(name).Created);
        Assert.True(new RecordingServer(NewName()).Created);
        // This keeps first reachable until the checks above are done.
        GC.KeepAlive(first);
    }

    [Fact]
    public void ServerStartClearsQueuedCommandsAndKeepsTheSharedWait() {
        string name = NewName();
        Client client = new Client(name);
        Assert.True(client.initialize());
        client.MaxWaitMillis = 300;
        client.Send(9);

        RecordingServer server = new RecordingServer(name);
        Assert.True(server.initialize());
        // initialize can be called again and still returns true.
        Assert.True(server.initialize());
        Assert.Equal(300, server.MaxWaitMillis);
        server.service_interface();
        // The command queued before the server started is gone, so the server's initialize
        // discarded it while keeping the shared wait of 300.
        Assert.Empty(server.Commands);
    }

    [Fact]
    public void AnInterfaceNeedsAName() {
        // An interface made without a name fails to initialize and ends up disposed.
        Assert.False(new InterfaceClient().initialize());
        Assert.True(new InterfaceClient().Disposed);
    }
}
