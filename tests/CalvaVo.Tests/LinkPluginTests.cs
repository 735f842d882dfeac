/*
 * Runs the link plugins against UDP sockets the test opens on loopback. Each datagram is decoded
 * as a kind line, a subject line and a raw payload. The theory connects Mobu, Unity and Warudo
 * through each one's private connect delegate and checks that add, rig and remove arrive in that
 * order. The other tests cover a Load that fails in an isolated load context, LiveLink skeleton
 * text sent from a chosen unicast port, a WebRTC peer joining at the returned handle, and audio
 * sends waiting on the shared send lock.
 */
using CalvaVo;
using CalvaVo.DllImports;
using Newtonsoft.Json;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using Xunit;

namespace CalvaVo.Tests;

// One class, so its tests run one after another: LoadWithoutItsLibraryReturnsFalse needs
// MobuPlugin's library unloaded while it runs.
public class LinkPluginTests
{
    /// <summary>
    /// One decoded datagram. From keeps the sender's endpoint so a test can check which local port
    /// the plugin sent from.
    /// </summary>
    private record Message(string Kind, string Subject, byte[] Payload, IPEndPoint From);

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port. The 5 s receive timeout makes a missing
    /// datagram fail the test with a socket exception instead of hanging it.
    /// </summary>
    private static UdpClient Listen()
    {
        var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        socket.Client.ReceiveTimeout = 5000;
        return socket;
    }

    private static Message Receive(UdpClient socket)
    {
        IPEndPoint from = null;
        byte[] datagram = socket.Receive(ref from);
        // The payload is everything after the second newline, so it may itself contain newline
        // bytes. Example: "rig", newline, "Actor 1", newline, then 3361 bytes gives kind "rig",
        // subject "Actor 1" and a 3361-byte payload.
        int kindEnd = Array.IndexOf(datagram, (byte)'\n');
        int subjectEnd = Array.IndexOf(datagram, (byte)'\n', kindEnd + 1);
        return new Message(Encoding.UTF8.GetString(datagram, 0, kindEnd),
            Encoding.UTF8.GetString(datagram, kindEnd + 1, subjectEnd - kindEnd - 1), datagram[(subjectEnd + 1)..], from);
    }

    /// <summary>
    /// Produces {"endpoint":"host:port"}, the config shape the connect calls in these tests take.
    /// </summary>
    private static string EndpointConfig(string endpoint) => JsonConvert.SerializeObject(new { endpoint });

    [Theory]
    [InlineData("Mobu")]
    [InlineData("Unity")]
    [InlineData("Warudo")]
    public void RigArrivesWithItsSubjectBetweenAddAndRemove(string link)
    {
        using UdpClient receiver = Listen();
        // The type is looked up by name built from the link, so each InlineData value must match a
        // CalvaVo.DllImports.{link}Plugin class. Using dynamic lets one test body call the members
        // those classes share.
        Type pluginType = typeof(Plugin).Assembly.GetType($"CalvaVo.DllImports.{link}Plugin");
        dynamic plugin = Activator.CreateInstance(pluginType);
        Assert.True(plugin.Load());
        try
        {
            // Configure and Connect read the project (WPF); the bound connect takes the JSON Configure writes.
            var connect = (Delegate)pluginType.GetField($"Connect{link}Link", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            // The delegate gets the native plugin instance first and the JSON second, which points
            // the plugin at the receiver's own port.
            connect.DynamicInvoke(((Plugin)plugin).pluginInstance, EndpointConfig(receiver.Client.LocalEndPoint.ToString()));
            Assert.True(plugin.IsConnected());
            // The repeating i*7 byte pattern makes a truncated or reordered payload fail the
            // equality check below.
            byte[] rig = Enumerable.Range(0, 3361).Select(i => (byte)(i * 7)).ToArray();

            plugin.AddSubject("Actor 1");
            plugin.SendRig(ref rig, "Actor 1");
            plugin.RemoveSubject("Actor 1");

            // The three reads happen only after all sends, so the socket's receive buffer must
            // hold the datagrams. The order assertion then requires that they arrived as they were
            // sent.
            Message[] messages = { Receive(receiver), Receive(receiver), Receive(receiver) };
            Assert.Equal(new[] { "add", "rig", "remove" }, messages.Select(m => m.Kind));
            Assert.All(messages, m => Assert.Equal("Actor 1", m.Subject));
            Assert.Equal(rig, messages[1].Payload);
        }
        finally
        {
            // Unload runs in finally, so a failed assertion still unloads the plugin before the
            // next test.
            plugin.Unload();
        }
    }

    [Fact]
    public void LoadWithoutItsLibraryReturnsFalse()
    {
        // CalvaVo loaded from bytes has no folder beside it, so nothing named MobuPlugin is found.
        var context = new AssemblyLoadContext("NoLibraries", isCollectible: true);
        // The context is collectible and is unloaded in finally, so this second copy of the
        // assembly does not stay loaded.
        try
        {
            using FileStream image = File.OpenRead(typeof(MobuPlugin).Assembly.Location);
            // The type comes from the copy loaded from the stream, so the call below runs against
            // that copy and not the assembly the test already uses.
            Type pluginType = context.LoadFromStream(image).GetType(typeof(MobuPlugin).FullName);

            // Reflection is needed because this type is not the MobuPlugin this file compiles
            // against. Load must return false rather than throw.
            Assert.False((bool)pluginType.GetMethod("Load").Invoke(Activator.CreateInstance(pluginType), null));
        }
        finally
        {
            context.Unload();
        }
    }

    [Fact]
    public void LiveLinkSkeletonLeavesTheUnicastEndpointWithItsNamedBones()
    {
        using UdpClient client = Listen();
        int unicastPort;
        // A free port is found by binding a probe and closing it at once. The plugin is then given
        // that port as its unicast endpoint, and the test checks that the skeleton datagram comes
        // from it.
        using (UdpClient probe = Listen())
            unicastPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        var plugin = new LiveLinkPlugin();
        Assert.True(plugin.Load());
        try
        {
            // Connect is private, so reflection passes the endpoint JSON to it directly.
            typeof(LiveLinkPlugin).GetMethod("Connect", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(plugin, new object[] { EndpointConfig($"127.0.0.1:{unicastPort}") });
            // The client socket is registered as a static endpoint, and the skeleton is expected
            // to arrive there.
            plugin.AddStaticEndpoint(client.Client.LocalEndPoint.ToString());
            // LiveLink streams the SKM_Manny skeleton it reads from its asset.
            var link = new CalvaVo.Components.LiveLink();
            // Initialize is private and is invoked here to fill link.manny before it is sent.
            typeof(CalvaVo.Components.LiveLink).GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, null);

            plugin.SendSkeleton(ref link.manny, "Actor 1");

            Message message = Receive(client);
            // One tuple comparison checks the kind, the subject, and that the source port is the
            // unicast port.
            Assert.Equal(("skeleton", "Actor 1", unicastPort), (message.Kind, message.Subject, message.From.Port));
            // The payload is text with one line per bone and tab-separated fields. Empty lines are
            // dropped, so a trailing newline adds no bone.
            string[][] bones = Encoding.UTF8.GetString(message.Payload).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToArray();
            Assert.Equal(link.manny.boneCount, bones.Length);
            // The first bone reads id 0, name root, parent -1.
            Assert.Equal(new[] { "0", "root", "-1" }, bones[0][..3]);
            // Every bone line must end with the three fields 1, 1, 1.
            Assert.All(bones, b => Assert.Equal(new[] { "1", "1", "1" }, b[^3..]));
        }
        finally
        {
            plugin.Unload();
        }
    }

    [Fact]
    public void WebRTCPeerJoinsAtTheHandleAndGetsRigMorphsAndAudio()
    {
        var plugin = new WebRTCPlugin();
        Assert.True(plugin.Load());
        // The returned stream handle is used by every later call and released by DestroyWebRTC in
        // finally.
        IntPtr stream = plugin.CreateWebRTC();
        string handle = null;
        // The callback turns the UTF-8 bytes it receives into the handle string, the IP:port the
        // peer must send to.
        WebRTCPlugin.WebRTCDataCallback callback = (data, size) => handle = Marshal.PtrToStringUTF8(data, size);
        try
        {
            plugin.SetWebRTCDataCallback(stream, callback);
            plugin.ConnectWebRTC(stream, JsonConvert.SerializeObject(new { subject = "Actor 1" }));
            Assert.StartsWith("127.0.0.1:", handle);
            using UdpClient peer = Listen();
            // Before the peer sends anything, the stream reports that it is not connected.
            Assert.False(plugin.IsWebRTCConnected(stream));

            // A one-byte datagram sent to the handle is how the peer joins. SpinUntil then polls
            // for up to 5 s until the stream reports connected.
            peer.Send(new byte[] { 1 }, 1, IPEndPoint.Parse(handle));
            Assert.True(SpinWait.SpinUntil(() => plugin.IsWebRTCConnected(stream), 5000));
            plugin.SendRig(stream, new byte[3361], 3361, "Actor 1");
            plugin.SendMorphs(stream, new float[52], 52, "Actor 1");
            plugin.SendAudio(stream, new byte[1920], 1920, 48000, 2, "Actor 1");

            Message[] messages = { Receive(peer), Receive(peer), Receive(peer) };
            // Morphs are 52 floats, so their payload is 52 × 4 = 208 bytes. The audio kind line
            // carries the rate and channel count, as in "audio 48000 2".
            Assert.Equal(new[] { ("rig", 3361), ("morphs", 52 * 4), ("audio 48000 2", 1920) }, messages.Select(m => (m.Kind, m.Payload.Length)));
            Assert.All(messages, m => Assert.Equal("Actor 1", m.Subject));
        }
        finally
        {
            plugin.DisconnectWebRTC(stream);
            plugin.DestroyWebRTC(stream);
            // Keeps the delegate reachable until the stream is destroyed. Without this the GC
            // could collect it while native code still holds its function pointer.
            GC.KeepAlive(callback);
        }
    }

    [Fact]
    public void WebRTCAudioWaitsForASendAlreadyInTheSendLock()
    {
        var plugin = new WebRTCPlugin();
        Assert.True(plugin.Load());
        IntPtr stream = plugin.CreateWebRTC();
        try
        {
            var audio = new Thread(() => plugin.SendAudio(stream, new byte[1920], 1920, 48000, 2, "Actor 1"));
            // The held lock stands for a rig send running on the tracking thread.
            lock (plugin._sendLock)
            {
                audio.Start();
                // Join(500) returning false shows the audio thread is still blocked while the test
                // holds the lock.
                Assert.False(audio.Join(500));
            }
            // Once the lock is released, the send must finish within 5 s.
            Assert.True(audio.Join(5000));
        }
        finally
        {
            // The stream was never connected, so only DestroyWebRTC is called.
            plugin.DestroyWebRTC(stream);
        }
    }
}
