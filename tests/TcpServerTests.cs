/*
 * Drives the example scene's TcpServer over real local TCP connections: each test writes an ASCII
 * header ending in % followed by raw floats, then checks the RGB24 bytes sent back, whose colour
 * the stub camera takes from each pose. Nothing else runs frames in this process, so the helpers
 * call Update themselves while they wait. Every test shares one server and one cube, so a position
 * set by one test can still be there in the next.
 */
using UnityEngine;
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// The scene is the example's, started on 11001 and shared by all tests. A test calls Update as
/// the host does while it waits for a reply.
/// </summary>
public class TcpServerTests {
    /// <summary>
    /// Runs once, when the class is first used, so Start is called only once for every test;
    /// RestartedServerListensOnTheSamePort stops and restarts this same instance.
    /// </summary>
    private static readonly TcpServer server = StartScene();
    private static readonly GameObject cube = server.objectsToMove[0];

    private static TcpServer StartScene() {
        TcpServer started = Host.BuildScene();
        Host.Call(started, "Start");
        return started;
    }

    /// <summary>
    /// Retries a refused connection every 100 ms; the filter lets the exception of the last try
    /// escape, so the default of 50 tries gives up after about five seconds.
    /// </summary>
    private static NetworkStream Connect(int port, int tries = 50) {
        for (int i = 1; ; i++) {
            try {
                return new TcpClient("127.0.0.1", port).GetStream();
            }
            catch (SocketException) when (i < tries) {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Each header character becomes one byte, and the floats follow as raw bytes in machine order;
    /// for example, "1,4,3,%" with three floats gives 7 + 12 = 19 bytes.
    /// </summary>
    private static void Send(NetworkStream stream, string header, params float[] poses) {
        byte[] request = new byte[header.Length + poses.Length * 4];
        Encoding.ASCII.GetBytes(header, 0, header.Length, request, 0);
        Buffer.BlockCopy(poses, 0, request, header.Length, poses.Length * 4);
        stream.Write(request, 0, request.Length);
    }

    /// <summary>
    /// Reads until length bytes are in or the time is up, calling Update about once a frame when
    /// update is set.
    /// </summary>
    private static byte[] Reply(NetworkStream stream, int length, bool update = true) {
        // update is false only when the server runs in another process, where calling this
        // process's Update would not help it.
        byte[] reply = new byte[length];
        int read = 0;
        Stopwatch clock = Stopwatch.StartNew();
        while (read < length && clock.ElapsedMilliseconds < 5000) {
            if (update) {
                Host.Call(server, "Update");
            }
            if (stream.DataAvailable) {
                read += stream.Read(reply, read, length - read);
            }
            else {
                Thread.Sleep(16);
            }
        }
        // Fails here if the five seconds ran out before every byte arrived.
        Assert.Equal(length, read);
        return reply;
    }

    /// <summary>
    /// Checks each RGB triple in [start, end); the stub camera writes position x, position z and
    /// yaw, each cast to a byte.
    /// </summary>
    private static void AssertPainted(byte[] reply, int start, int end, byte red, byte green, byte blue) {
        for (int i = start; i < end; i = i + 3) {
            Assert.Equal(new byte[] { red, green, blue }, new byte[] { reply[i], reply[i+1], reply[i+2] });
        }
    }

    /// <summary>
    /// Runs about twenty frames, roughly a third of a second, before checking that no bytes came
    /// back.
    /// </summary>
    private static void AssertNoReply(NetworkStream stream) {
        for (int i = 0; i < 20; i++) {
            Host.Call(server, "Update");
            Thread.Sleep(16);
        }
        Assert.False(stream.DataAvailable);
    }

    [Fact]
    public void RendersOneImagePerPoseAndMovesTheObject() {
        cube.transform.position = new Vector3(0, 7, 0);
        using (NetworkStream stream = Connect(11001)) {
            // Floats arrive grouped by kind, not by pose: xs 1,2, then zs 3,4, then yaws 10,20, so
            // image one is (1,3,10) and image two is (2,4,20). The 5,6 in the header moves the
            // cube to x 5, z 6 and keeps y at 7.
            Send(stream, "2,4,3,5,6,%", 1, 2, 3, 4, 10, 20);
            // Two images of 4 by 3 pixels at 3 bytes each make 72 bytes, 36 per image.
            byte[] reply = Reply(stream, 2 * 4 * 3 * 3);
            AssertPainted(reply, 0, 36, 1, 3, 10);
            AssertPainted(reply, 36, 72, 2, 4, 20);
            Assert.Equal(new Vector3(5, 7, 6), cube.transform.position);
        }
    }

    [Fact]
    public void MalformedHeadersGetNoReply() {
        using (NetworkStream stream = Connect(11001)) {
            // A count that is not a number, a zero width and four coordinates where one object
            // takes two; the well-formed request sent afterwards must still be answered.
            foreach (string header in new string[] { "two,4,3,%", "1,0,3,%", "1,4,3,1,2,3,4,%" }) {
                Send(stream, header, 1, 2, 3);
                AssertNoReply(stream);
            }
            Send(stream, "1,4,3,%", 1, 2, 3);
            AssertPainted(Reply(stream, 4 * 3 * 3), 0, 36, 1, 2, 3);
        }
    }

    [Fact]
    public void LaterRequestOfAnotherSizeGetsThatSize() {
        using (NetworkStream stream = Connect(11001)) {
            Send(stream, "2,4,3,%", 1, 2, 3, 4, 5, 6);
            Reply(stream, 2 * 4 * 3 * 3);
            // An 8 by 6 image takes 144 bytes, against 36 for the earlier 4 by 3.
            Send(stream, "1,8,6,%", 7, 8, 9);
            AssertPainted(Reply(stream, 8 * 6 * 3), 0, 144, 7, 8, 9);
        }
    }

    [Fact]
    public void RequestSentBeforeTheLastReplyIsAnswered() {
        using (NetworkStream stream = Connect(11001)) {
            Send(stream, "1,4,3,%", 1, 2, 3);
            Thread.Sleep(100);
            Send(stream, "1,4,3,%", 4, 5, 6);
            Thread.Sleep(100);
            // Both replies arrive back to back, in the order that the requests were sent.
            byte[] reply = Reply(stream, 2 * 4 * 3 * 3);
            AssertPainted(reply, 0, 36, 1, 2, 3);
            AssertPainted(reply, 36, 72, 4, 5, 6);
        }
    }

    [Fact]
    public void ClientsThatLeaveDoNotStopTheServer() {
        using (NetworkStream stream = Connect(11001)) {
            Send(stream, "1,4,3,%", 1, 2, 3);
        }
        Thread.Sleep(100);
        Host.Call(server, "Update");
        TcpClient reset = new TcpClient("127.0.0.1", 11001);
        Thread.Sleep(100);
        // A zero linger time makes Close reset the connection instead of ending it normally.
        reset.LingerState = new LingerOption(true, 0);
        reset.Client.Close();
        Thread.Sleep(100);
        using (NetworkStream stream = Connect(11001)) {
            Send(stream, "1,4,3,%", 4, 5, 6);
            AssertPainted(Reply(stream, 4 * 3 * 3), 0, 36, 4, 5, 6);
        }
    }

    [Fact]
    public void RestartedServerListensOnTheSamePort() {
        // Connecting first makes sure the server is listening before it is stopped.
        Connect(11001).Close();
        Host.Call(server, "OnDestroy");
        Host.Call(server, "Start");
        using (NetworkStream stream = Connect(11001)) {
            Send(stream, "1,4,3,%", 1, 2, 3);
            AssertPainted(Reply(stream, 4 * 3 * 3), 0, 36, 1, 2, 3);
        }
    }

    [Fact]
    public void RequestOverSeveralReadsIsJoined() {
        using (NetworkStream stream = Connect(11001)) {
            // Sends the header with no floats; the server must wait for the rest instead of
            // replying.
            Send(stream, "1,4,3,%");
            AssertNoReply(stream);
            Send(stream, "", 11, 12, 13);
            AssertPainted(Reply(stream, 4 * 3 * 3), 0, 36, 11, 12, 13);
        }
    }

    [Fact]
    public void OneObjectWithoutTrailingCommaIsMoved() {
        using (NetworkStream stream = Connect(11001)) {
            Send(stream, "1,4,3,5.5,6.5%", 1, 2, 3);
            Reply(stream, 4 * 3 * 3);
            Assert.Equal(5.5f, cube.transform.position.x);
            Assert.Equal(6.5f, cube.transform.position.z);
        }
    }

    [Fact]
    public void ScreenShotNameHoldsSizeTimeAndNumber() {
        // The stub's dataPath is the current directory.
        Assert.Matches("^" + Regex.Escape(Application.dataPath) + @"/screenshots/screen_4x3_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_7\.png$",
                       TcpServer.ScreenShotName(4, 3, 7));
    }

    [Fact]
    public void ExampleServesOnThePortGiven() {
        // Starts this test assembly's Host as a separate process on port 11002, so it serves with
        // its own frame loop.
        Process host = Process.Start(new ProcessStartInfo("mono", "\"" + new Uri(typeof(Host).Assembly.CodeBase).LocalPath + "\" 11002") { UseShellExecute = false });
        try {
            using (NetworkStream stream = Connect(11002)) {
                Send(stream, "1,4,3,%", 8, 9, 10);
                AssertPainted(Reply(stream, 4 * 3 * 3, false), 0, 36, 8, 9, 10);
            }
        }
        finally {
            host.Kill();
        }
    }
}
