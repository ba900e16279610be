/*
 * Tests of the Effects and ArtNet libraries: every effect renders through the library on the CPU,
 * the GPU path falls back, wiring tests and show timing, and Art-Net output, discovery, desk
 * input, sender redundancy and the node management client, all on 127.0.0.x.
 */
using System.Net;
using System.Net.Sockets;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using LedMatrixArtNetStudio.Stubs;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

public class EffectsTests
{
    /// <summary>
    /// These effects are exempt from the motion check because they are expected to render the same
    /// frame at both times.
    /// </summary>
    static readonly string[] StillEffects = ["SolidColor", "Gradient", "Text", "Png", "FootballPitch", "HockeyRink"];

    [Fact]
    public void EveryEffectRendersAndMovingOnesChangeOverTime()
    {
        // The library is expected to list exactly 41 effects.
        Assert.Equal(41, EffectLibrary.Names.Count);
        foreach (var name in EffectLibrary.Names.Keys)
        {
            var effect = EffectLibrary.Create(name);
            // Each effect gets a 32 by 16 canvas and the default parameters built for its name.
            var context = new EffectContext(32, 16, EffectParameterFactory.Create(name));
            var early = new PixelColor[32 * 16]; var late = new PixelColor[32 * 16];
            effect.Render(TimeSpan.FromSeconds(0.41), early, context);
            effect.Render(TimeSpan.FromSeconds(1.75), late, context);
            // A moving effect must give different frames at 0.41 s and 1.75 s.
            Assert.True(StillEffects.Contains(name) || !early.SequenceEqual(late), name + " nem mozdult");
        }
    }

    [Fact]
    public void PolygonGridStillDrawsWithMorphTurnedOff()
    {
        // With morph time and depth both at zero, the effect still has to draw a grid of more than
        // one colour.
        var context = new EffectContext(32, 16, new PolygonGridParameters { MorphSeconds = 0, MorphDepth = 0 });
        var frame = new PixelColor[32 * 16];
        EffectLibrary.Create("PolygonGrid").Render(TimeSpan.FromSeconds(1), frame, context);
        Assert.True(frame.Distinct().Count() > 1, "nincs rács");
    }

    [Fact]
    public void GpuRendererFallsBackToCpuWithoutGpu()
    {
        using var gpu = new GpuEffectRenderer();
        var frame = new PixelColor[16];
        // The test expects no GPU to be available where it runs, so TryRender returns false and
        // the status mentions the CPU.
        Assert.False(gpu.Available);
        Assert.False(gpu.TryRender(new EffectPreset(), 1, frame, 4, 4));
        Assert.Contains("CPU", gpu.Status);
    }

    [Theory]
    [InlineData(MotionDirection.TopToBottom, true)]
    [InlineData(MotionDirection.BottomToTop, false)]
    public void VerticalTravelRunsTheWayItsNameSays(MotionDirection direction, bool downward)
    {
        // The CPU field value must grow along the travel direction, as the GPU kernel's angle does.
        var p = new ColorChaseParameters { TravelDirection = direction };
        // With x fixed at 0.5, the coordinate at y = 0 is compared with the one at y = 1.
        Assert.Equal(downward, MotionField.Coordinate(.5, 0, p) < MotionField.Coordinate(.5, 1, p));
    }

    [Fact]
    public void InstallationTestLightsTheChosenStripAndWalksTheCounter()
    {
        var project = StudioProject.Demo();
        var map = new FrameMapping(project);
        var frame = new PixelColor[map.Width * map.Height];
        var strip = project.Strips[1];
        // Strip number 2 in the test settings is project.Strips[1], so the numbering starts at 1.
        new InstallationTest(map, project, new TestSettings { Scope = TestScope.Strip, StripNumber = 2, Pattern = TestPattern.Red }).Render(1, frame);
        // Exactly the chosen strip's pixels turn red, and no other pixel does.
        Assert.Equal(strip.PixelCount, frame.Count(c => c == new PixelColor(255, 0, 0)));
        // Every route of that strip must show full red at its virtual index in the frame.
        Assert.All(map.Routes.Where(r => r.StripId == strip.Id), r => Assert.Equal(255, frame[r.VirtualIndex].R));

        var counter = new InstallationTest(map, project, new TestSettings { Scope = TestScope.System, Pattern = TestPattern.PixelCounter, Speed = 10 });
        counter.Render(0.5, frame); var first = Array.FindIndex(frame, c => c.W == 255);
        // The same frame is reused for both renders, so the count of one lit pixel also shows that
        // the second render clears the first position.
        counter.Render(1.5, frame); var second = Array.FindIndex(frame, c => c.W == 255);
        Assert.Equal(1, frame.Count(c => c.W == 255));
        Assert.NotEqual(first, second);
    }

    [Fact]
    public void ShowTimelineLocatesTimeAcrossCuesWithFades()
    {
        // Cue 0 runs from 0 to 10 s and cue 1 from 10 to 15 s. Cue 2 plays 4 s twice, from 15 to
        // 23 s, so fades do not shift the start times.
        List<Cue> cues = [new() { Duration = 10, FadeOut = 2 }, new() { Duration = 5, FadeIn = 1, FadeOut = 3 }, new() { Duration = 4, LoopCount = 2, FadeIn = 4 }];
        var show = new Show { CueIndices = [0, 1, 2] };
        var at12 = ShowTimeline.Locate(show, cues, 12);
        // At 12 s, cue 1 is 2 s in, and 23 − 12 = 11 s of the show remain.
        Assert.Equal((1, 1, 2.0, 11.0, false), (at12.SequenceIndex, at12.CueIndex, at12.LocalTime, at12.Remaining, at12.Finished));
        Assert.True(ShowTimeline.Locate(show, cues, 30).Finished);
        show.LoopShow = true;
        // With looping on, 25 s wraps to 2 s into cue 0.
        Assert.Equal((0, 2.0), (ShowTimeline.Locate(show, cues, 25).SequenceIndex, ShowTimeline.Locate(show, cues, 25).LocalTime));
        Assert.Equal(15, ShowTimeline.StartOf(show, cues, 2));
        // Both expected values equal the smaller of the outgoing cue's fade-out and the incoming
        // cue's fade-in: 1 of 2 and 1, then 3 of 3 and 4.
        Assert.Equal(1, ShowTimeline.TransitionDuration(cues[0], cues[1]));
        Assert.Equal(3, ShowTimeline.TransitionDuration(cues[1], cues[2]));
    }
}

/// <summary>Art-Net sockets share port 6454 on 127.0.0.x, so these tests run one after another.</summary>
public class ArtNetTests
{
    static readonly NetworkSettings Loopback = new() { LocalIp = "127.0.0.1", SubnetMask = "255.0.0.0" };

    /// <summary>
    /// Binding to port 0 lets the system pick a free port. The probe is disposed before the port
    /// number is returned, which releases it.
    /// </summary>
    static int FreeUdpPort() { using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); return ((IPEndPoint)probe.Client.LocalEndPoint!).Port; }

    static async Task<byte[]> ReceiveAsync(UdpClient client)
    {
        var receive = client.ReceiveAsync();
        // Assert.Same fails when the 3 s delay finishes before any datagram arrives.
        Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(3000)));
        return receive.Result.Buffer;
    }

    /// <summary>A node socket at 127.0.0.2 and a transport from 127.0.0.1 to it, with one universe.</summary>
    static (UdpClient Node, ArtNetTransport Transport, UniverseBuffer[] Universes) Open(int universe)
    {
        // The node listens on the Art-Net port at a second loopback address, and the controller
        // points the transport there.
        var node = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 6454));
        var controller = new Controller { IpAddress = "127.0.0.2" };
        return (node, new ArtNetTransport(Loopback, [controller]), [new(controller, universe, 6)]);
    }

    [Fact]
    public async Task TransportSendsEachFramesDataAndArtSync()
    {
        var (node, transport, universes) = Open(3);
        using var _ = node; using var __ = transport;
        universes[0].Data[0] = 10;
        // The second argument controls the sync packet: false sends only the DMX packet, and true
        // also sends an ArtSync after it.
        await transport.SendFrameAsync(universes, false, default);
        universes[0].Data[0] = 20;
        await transport.SendFrameAsync(universes, true, default);
        var first = await ReceiveAsync(node); var second = await ReceiveAsync(node); var sync = await ReceiveAsync(node);
        // Bytes 8 and 9 hold the ArtDmx opcode in little-endian order. Byte 14 is the universe,
        // and byte 18 is the first DMX channel.
        Assert.Equal((0x00, 0x50, 3, 10), (first[8], first[9], first[14], first[18]));
        Assert.Equal(20, second[18]);
        // Byte 12 is the sequence number, which must change from one frame to the next.
        Assert.NotEqual(first[12], second[12]);
        // 0x52 is the high byte of the ArtSync opcode.
        Assert.Equal(0x52, sync[9]);
    }

    [Fact]
    public async Task SequenceNumberSkipsZeroOnceWhenWrapping()
    {
        var (node, transport, universes) = Open(0);
        using var _ = node; using var __ = transport;
        var sequences = new List<byte>();
        for (var i = 0; i < 257; i++) { await transport.SendFrameAsync(universes, false, default); sequences.Add((await ReceiveAsync(node))[12]); }
        // The sequence runs 1 to 255, then wraps to 1. Zero is skipped because in Art-Net a
        // sequence of zero turns sequencing off.
        Assert.Equal(Enumerable.Range(1, 255).Select(n => (byte)n).Concat([(byte)1, (byte)2]), sequences);
    }

    [Fact]
    public async Task DiscoveryParsesThePollReply()
    {
        // This socket receives the broadcast poll that discovery sends.
        using var broadcast = new UdpClient(new IPEndPoint(IPAddress.Parse("127.255.255.255"), 6454));
        using var node = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 6454));
        var discovery = ArtNetDiscovery.DiscoverAsync(Loopback, TimeSpan.FromSeconds(1.5), default);
        var poll = await ReceiveAsync(broadcast);
        // 0x20 is the high byte of the ArtPoll opcode.
        Assert.Equal(0x20, poll[9]);
        // The reply is an ArtPollReply laid out by hand. The short name starts at offset 26, the
        // low byte of the port count is at 173, the MAC is at 201 and the bind index is at 211.
        var reply = new byte[239];
        "Art-Net\0"u8.ToArray().CopyTo(reply, 0); reply[9] = 0x21; reply[173] = 1; reply[211] = 1;
        "Teszt node"u8.ToArray().CopyTo(reply, 26);
        new byte[] { 2, 0, 0, 0, 0, 9 }.CopyTo(reply, 201);
        // The reply goes to the Art-Net port on the loopback address, where discovery listens for
        // replies.
        await node.SendAsync(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, 6454));
        var device = Assert.Single(await discovery);
        Assert.Equal(("127.0.0.3", "Teszt node", "02:00:00:00:00:09", 1, 1), (device.Ip, device.ShortName, device.Mac, device.PortCount, device.BindIndex));
    }

    [Fact]
    public async Task DeskChannelsBecomeCueTriggerAndBlackout()
    {
        var port = FreeUdpPort();
        // The input watches universe 5 from channel 3, on a free port so it does not need the
        // shared Art-Net port.
        await using var input = new ArtNetControlInput("127.0.0.1", new RemoteControlSettings { Universe = 5, StartChannel = 3 }, port);
        using var desk = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.4"), 0));
        async Task SendAsync(params byte[] channels)
        {
            // The two leading zeros fill channels 1 and 2, so the first byte the test passes lands
            // on channel 3.
            var packet = ArtNetPacket.Dmx(5, 1, [0, 0, .. channels]);
            await desk.SendAsync(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
            // SendAsync waits until the input's packet count changes, or for 3 s, so each
            // assertion sees the packet it sent.
            var wait = Task.Delay(3000); var packets = input.Packets;
            while (input.Packets == packets && !wait.IsCompleted) await Task.Delay(20);
        }
        await SendAsync(0x01, 0x2C, 5, 200);
        // The pair 0x01, 0x2C gives cue 300. The trigger byte 5 fires that cue, and a value of 200
        // on the next channel turns blackout on.
        Assert.Equal((300, 1), (input.TakeCue(), input.TakeBlackout()));
        await SendAsync(0x01, 0x2C, 5, 200);
        // Sending the same values again yields nothing new, so TakeCue and TakeBlackout return -1.
        Assert.Equal((-1, -1), (input.TakeCue(), input.TakeBlackout()));
        await SendAsync(0x01, 0x2C, 0, 0);
        await SendAsync(0x01, 0x2C, 7, 0);
        // The trigger falls to 0 and then rises to 7, which fires cue 300 again, and the blackout
        // channel at 0 reports 0.
        Assert.Equal((300, 0), (input.TakeCue(), input.TakeBlackout()));
        // A packet for universe 6 does not match the settings, so Parse returns null.
        Assert.Null(ArtNetControlParser.Parse(ArtNetPacket.Dmx(6, 1, [0, 0, 1, 1, 1, 200]), new RemoteControlSettings { Universe = 5, StartChannel = 3 }));
    }

    [Fact]
    public async Task RedundantSendersAgreeAndAWrongKeyIsRefused()
    {
        var port = FreeUdpPort();
        // All four senders use the same heartbeat port. Only the pair at the third and fourth
        // addresses has mismatched secrets.
        const string key = "0123456789abcdef0123456789abcdef";
        SenderRedundancy Start(string local, string peer, SenderRole role, string secret)
            => new(local, new SenderRedundancySettings { Role = role, PeerIp = peer, HeartbeatPort = port, TakeoverDelayMs = 1500 }, secret);
        await using var primary = Start("127.0.0.1", "127.0.0.2", SenderRole.Primary, key);
        await using var standby = Start("127.0.0.2", "127.0.0.1", SenderRole.Standby, key);
        await using var primary2 = Start("127.0.0.3", "127.0.0.4", SenderRole.Primary, key);
        await using var wrongKey = Start("127.0.0.4", "127.0.0.3", SenderRole.Standby, key + "!");
        // Waiting 3 s gives more than the 1.5 s takeover delay.
        await Task.Delay(3000);
        // The matched pair expects the primary to transmit and the standby to hold back.
        Assert.Equal((true, false), (primary.MayTransmit, standby.MayTransmit));
        // The standby with the wrong key is expected to transmit anyway, since its peer's
        // heartbeats do not count for it.
        Assert.True(wrongKey.MayTransmit);
        // A secret this short is refused when the sender is created.
        Assert.Throws<ArgumentException>(() => Start("127.0.0.5", "127.0.0.6", SenderRole.Standby, "rövid"));
    }
}

public class NodeManagementTests
{
    /// <summary>
    /// The listener binds to port 0, records the port the system picked and stops, which leaves the
    /// port free for the stub.
    /// </summary>
    static int FreeTcpPort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }

    [Fact]
    public async Task ClientReadsPushesAndActsOnTheNode()
    {
        var port = FreeTcpPort();
        using var stub = new NodeApiStub("127.0.0.1", port, "jelszo");
        using var client = new NodeManagementClient("127.0.0.1", port) { ExpectedNodeId = stub.NodeId };
        var info = await client.GetInfoAsync();
        var binding = new NodeBinding { NodeId = info.NodeId, ManagementPort = port, Config = await client.GetConfigAsync() };
        // The node is expected to report 4 outputs at revision 1.
        Assert.Equal((4, 1u), (binding.Config.Outputs.Count, binding.Config.Revision));
        // Identify needs a login first, so calling it now gives a Forbidden status.
        var denied = await Assert.ThrowsAsync<NodeApiException>(() => client.IdentifyAsync());
        Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        await client.LoginAsync(info.Extensions!.LoginPath, "jelszo");
        // Pushing with expected revision 1 succeeds and moves the node to revision 2.
        Assert.Equal(2u, (await client.PushConfigAsync(binding, 1)).Revision);
        // The same push again still expects revision 1, so the node answers REVISION_CONFLICT.
        Assert.Equal("REVISION_CONFLICT", (await Assert.ThrowsAsync<NodeApiException>(() => client.PushConfigAsync(binding, 1))).Code);
        // The local copy is moved to revision 2 so its hash can match the one the node reports.
        binding.Config.Revision = 2;
        Assert.Equal(NodeConfiguration.Hash(binding.Config), (await client.GetStatusAsync()).ConfigHash);
        Assert.True((await client.IdentifyAsync(50)).Ok);
        await client.SetTimeAsync(info.Extensions.TimePath, DateTimeOffset.Now);
        await client.LogoutAsync(info.Extensions.LogoutPath);
        // After logout the session is gone, so a reboot request is refused.
        await Assert.ThrowsAsync<NodeApiException>(() => client.RebootAsync());
    }

    [Fact]
    public async Task RegistryPollsTheNodeAndNoticesItGoing()
    {
        var port = FreeTcpPort();
        var stub = new NodeApiStub("127.0.0.1", port);
        var controller = new Controller { IpAddress = "127.0.0.1", Node = new NodeBinding { NodeId = stub.NodeId, ManagementPort = port } };
        // Polling is off, so each round happens only when the test calls PollOnceAsync.
        await using var registry = new NodeRegistry([controller], startPolling: false);
        // Before any poll, the node is reported as DISCOVERED.
        Assert.Equal(NodeState.DISCOVERED, registry.Snapshot.Single().State);
        await registry.PollOnceAsync();
        var seen = registry.Snapshot.Single();
        Assert.Equal((NodeState.READY, 0), (seen.State, seen.ConsecutiveFailures));
        Assert.Equal(stub.NodeId, seen.Info!.NodeId);
        Assert.False(string.IsNullOrEmpty(seen.Status!.ConfigHash));
        // A round does not wait for a node that a long operation holds.
        var release = new TaskCompletionSource<bool>();
        // This operation holds the node's client until release is set.
        var busy = registry.WithClientAsync(controller.Id, _ => release.Task);
        var round = registry.PollOnceAsync();
        var first = await Task.WhenAny(round, Task.Delay(3000));
        release.SetResult(true); await busy;
        // The round must finish before the 3 s delay even though the node is busy.
        Assert.Same(round, first);
        // Stopping the stub makes the next poll fail.
        stub.Dispose();
        await registry.PollOnceAsync();
        var lost = registry.Snapshot.Single();
        // One failed poll is expected to give DEGRADED with one failure, and LastSeen keeps the
        // time of the last successful poll.
        Assert.Equal((NodeState.DEGRADED, 1, seen.LastSeen), (lost.State, lost.ConsecutiveFailures, lost.LastSeen));
    }
}
