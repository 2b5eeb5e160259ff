/*
 * Links two WebRtcInterconnectService instances, a broadcaster and a subscriber, through a
 * RelayServer on a free loopback port. The relay's address is written into AppStationSettings
 * before either station connects. Each side joins a circuit by name and PIN. LinkAsync then gives
 * the repeater the matrix as a known allied station and makes the matrix approve link requests,
 * which the command, audio and chain tests depend on. Link state, commands and audio arrive on
 * other threads, so WaitUntil polls for them. TitanBridgeTests does the same with a local
 * TitanStandIn HTTP server for TitanBridgeService.
 */
using System.Collections.Concurrent;
using alreTia.Models;
using alreTia.Services;
using InterconnectRelay;
using TitanServer;

namespace alreTia.Tests;

/// <summary>
/// Two stations in one process, linked through the relay stand-in on a free loopback port.
/// </summary>
public class InterconnectTests : IDisposable
{
    private readonly RelayServer _relay;
    private readonly WebRtcInterconnectService _master = new("EBOSS-1001", "Radio Matriz") { Role = WebRtcInterconnectRole.Broadcaster };
    private readonly WebRtcInterconnectService _repeater = new("EBOSS-2002", "Radio Norte") { Role = WebRtcInterconnectRole.Subscriber };

    public InterconnectTests()
    {
        // xUnit creates a new class instance per test, so each test gets its own relay and port,
        // and the relay URL in settings is overwritten by the next test's constructor.
        int port = TestEnvironment.FreePort();
        _relay = new RelayServer(port);
        _relay.Start();
        AppStationSettings.SetInterconnectRelayUrl($"ws://127.0.0.1:{port}/interconnect");
    }

    public void Dispose()
    {
        // The stations are disposed before the relay they connect through.
        _master.Dispose();
        _repeater.Dispose();
        _relay.Dispose();
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms for at most 100 rounds, about 5 s, then asserts once more so that a
        // timeout fails the test.
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// The repeater knows its matrix from the matrix's link; the matrix approves the repeater's request.
    /// </summary>
    private async Task LinkAsync()
    {
        // The AuthToken matches the circuit PIN used below.
        _repeater.AddStation(new AlliedStationItem { Id = "EBOSS-1001", StationName = "Radio Matriz", AuthToken = "4321" });
        _master.LinkRequestReceived += (station, role) => _master.ApproveLinkRequest(station);

        Assert.True(await _master.ConnectAsync("circuito-norte", "4321"));
        // The circuit name differs from the matrix's only in case, and both are expected to end up
        // in the same circuit.
        Assert.True(await _repeater.ConnectAsync("CIRCUITO-NORTE", "4321"));
        // The link is up once the matrix lists the repeater as connected and the repeater's only
        // allied station is connected.
        await WaitUntil(() => _master.AlliedStations.Any(s => s.Id == "EBOSS-2002" && s.Status == StationConnectionStatus.Connected)
                              && _repeater.AlliedStations[0].Status == StationConnectionStatus.Connected);
    }

    [Fact]
    public async Task RepeaterLinksToMasterObeysItsCommandAndTheAudioFlowsBothWays()
    {
        var commands = new ConcurrentQueue<string>();
        _repeater.RemoteCommandReceived += (command, seconds) => commands.Enqueue(command);
        var heardByRepeater = new ConcurrentQueue<byte>();
        var heardByMaster = new ConcurrentQueue<byte>();
        // The two fixed 3528-byte patterns differ, so each side can tell which one it received.
        byte[] program = Enumerable.Range(0, 3528).Select(i => (byte)(i * 7)).ToArray();
        byte[] talkback = Enumerable.Range(0, 3528).Select(i => (byte)(255 - i % 200)).ToArray();
        // The first callback fills an outgoing buffer with this side's pattern and reports the
        // whole count as written. The second collects every byte received from the other side.
        _master.AttachAudio((buffer, count) => { program.CopyTo(buffer, 0); return count; }, (pcm, count) => { foreach (var b in pcm) heardByMaster.Enqueue(b); });
        _repeater.AttachAudio((buffer, count) => { talkback.CopyTo(buffer, 0); return count; }, (pcm, count) => { foreach (var b in pcm) heardByRepeater.Enqueue(b); });

        await LinkAsync();
        // There is one linked repeater, so SendCommandAsync is expected to return 1.
        Assert.Equal(1, await _master.SendCommandAsync(WebRtcInterconnectService.ForceChainNow));

        await WaitUntil(() => commands.Contains(WebRtcInterconnectService.ForceChainNow) && heardByRepeater.Count >= 3528 && heardByMaster.Count >= 3528);
        // The first 3528 bytes each side hears must match the other side's pattern byte for byte.
        Assert.Equal(program, heardByRepeater.Take(3528));
        Assert.Equal(talkback, heardByMaster.Take(3528));
        await WaitUntil(() => _repeater.LatencyMs > 0);
    }

    [Fact]
    public async Task WrongPinIsRefused()
    {
        string? message = null;
        _repeater.StateChanged += (state, text) => message = text;

        Assert.True(await _master.ConnectAsync("CIRCUITO-SUR", "4321"));
        // With the wrong PIN, ConnectAsync returns false, the state stays Disconnected and the
        // message carries the reason.
        Assert.False(await _repeater.ConnectAsync("CIRCUITO-SUR", "9999"));

        Assert.Equal(WebRtcConnectionStatus.Disconnected, _repeater.State);
        Assert.Contains("PIN incorrecto", message);
    }

    [Fact]
    public async Task RepeaterIgnoresCommandsFromAMatrixItHasNotLinked()
    {
        var commands = new ConcurrentQueue<string>();
        _repeater.RemoteCommandReceived += (command, seconds) => commands.Enqueue(command);
        _master.LinkRequestReceived += (station, role) => _master.ApproveLinkRequest(station);
        string? requestRole = null;
        // The repeater never added the matrix as an ally, so the matrix's approval reaches it as a
        // request with role "Matriz" rather than as a link.
        _repeater.LinkRequestReceived += (station, role) => requestRole = role;

        await _master.ConnectAsync("CIRCUITO-ESTE", "4321");
        await _repeater.ConnectAsync("CIRCUITO-ESTE", "4321");
        await WaitUntil(() => requestRole != null && _master.AlliedStations.Count == 1);
        await _master.SendCommandAsync(WebRtcInterconnectService.ForceChainNow);
        // Gives a wrongly accepted command time to arrive before checking that none did.
        await Task.Delay(300);

        Assert.Equal("Matriz", requestRole);
        Assert.Empty(commands);
    }

    [Fact]
    public async Task ChainedRepeaterFallsBackToLocalWhenTheMatrixGoes()
    {
        await LinkAsync();
        // EnterChain puts the repeater on the matrix's program; losing the matrix must take it off
        // again.
        _repeater.EnterChain();

        await _master.DisconnectAsync();

        await WaitUntil(() => !_repeater.IsChained && _repeater.AlliedStations[0].Status == StationConnectionStatus.Disconnected);
        // Only the matrix link drops; the repeater stays connected to the relay.
        Assert.Equal(WebRtcConnectionStatus.Connected, _repeater.State);
    }

    [Fact]
    public async Task CommercialBreakReleasesTheRepeaterAndTakesItBack()
    {
        var chainStates = new ConcurrentQueue<bool>();
        await LinkAsync();
        _repeater.EnterChain();
        // The handler is subscribed after EnterChain, so only the transitions caused by the break
        // are recorded.
        _repeater.ChainStateChanged += chainStates.Enqueue;

        // A break with 1 as its second argument is expected to make the repeater leave the chain
        // (false) and then rejoin it (true).
        await _master.SendCommandAsync(WebRtcInterconnectService.CommercialBreak, 1);

        await WaitUntil(() => chainStates.Count == 2);
        Assert.Equal(new[] { false, true }, chainStates);
    }

    [Fact]
    public async Task RejectedStationIsDisconnected()
    {
        _master.LinkRequestReceived += (station, role) => _master.RejectLinkRequest(station);
        string? message = null;
        _repeater.StateChanged += (state, text) => message = text;

        await _master.ConnectAsync("CIRCUITO-OESTE", "4321");
        await _repeater.ConnectAsync("CIRCUITO-OESTE", "4321");

        await WaitUntil(() => _repeater.State == WebRtcConnectionStatus.Disconnected);
        Assert.Contains("rechazó", message);
        // A rejected station is not kept in the matrix's allied list.
        Assert.Empty(_master.AlliedStations);
    }
}

public class TitanBridgeTests
{
    [Fact]
    public async Task SyncReportsTheStationToTitanAndAFailedOneShowsItDisconnected()
    {
        int port = TestEnvironment.FreePort();
        var titan = new TitanStandIn(port);
        titan.Start();
        // TitanBridgeService is a singleton, and it reads the sync URL from settings.
        AppStationSettings.SetTitanBridgeUrl($"http://127.0.0.1:{port}/titan/sync");
        var statuses = new ConcurrentQueue<bool>();
        TitanBridgeService.Instance.ConnectionStatusChanged += statuses.Enqueue;

        Assert.True(await TitanBridgeService.Instance.SyncAsync());
        Assert.True(TitanBridgeService.Instance.IsConnected);
        // The posted body must contain the station's branding name and its link id.
        Assert.Contains(titan.Received, body => body.Contains(StationBrandingService.Instance.CurrentBranding.StationName) && body.Contains(AppStationSettings.GetStationLinkId()));

        // With the server gone, the next sync fails, the service reports itself disconnected and
        // the status event fires a second time.
        titan.Dispose();
        Assert.False(await TitanBridgeService.Instance.SyncAsync());
        Assert.False(TitanBridgeService.Instance.IsConnected);
        Assert.Equal(new[] { true, false }, statuses);
    }
}
