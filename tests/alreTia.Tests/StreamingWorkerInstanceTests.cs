/*
 * Runs a real icecast server as a child process on a free loopback port and drives a
 * StreamingWorkerInstance against it. IcecastServer finds the binary on PATH, writes a config into
 * a temp folder, starts the server and blocks until its status page answers. The tests then start
 * the worker, feed it a paced tone on a background task, push a title, and poll the status JSON
 * until the mount shows it. The feeder loops while the worker reports IsRunning, so Stop must come
 * before awaiting it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using alreTia.Models;
using alreTia.Services;
using Xunit.Abstractions;

namespace alreTia.Tests;

/// <summary>
/// Runs against Debian's icecast2 started on a free loopback port with a config in a temp folder.
/// </summary>
public class StreamingWorkerInstanceTests
{
    private const string Title = "Artista - Título";
    private readonly ITestOutputHelper _output;

    public StreamingWorkerInstanceTests(ITestOutputHelper output) => _output = output;

    [Fact]
    public async Task Worker_streams_ogg_audio_and_the_title_to_an_icecast_mount_on_loopback()
    {
        using var server = new IcecastServer(_output);
        var encoder = server.Encoder();
        using var worker = new StreamingWorkerInstance(encoder);
        worker.OnLogMessage += (_, message) => _output.WriteLine(message);

        worker.Start();
        // The tone feeder starts only once the encoder reports Streaming.
        await WaitForAsync(() => Task.FromResult(encoder.State == EncoderState.Streaming));
        var feeder = FeedToneAsync(worker);
        // About a second of audio reaches the server before the title is sent.
        await Task.Delay(1000);
        worker.UpdateMetadata(Title);

        await WaitForAsync(async () => await server.MountTitleAsync() == Title);
        // ResponseHeadersRead returns as soon as the headers arrive, because a live stream's body
        // never ends.
        using var listener = await server.Http.GetAsync("/prueba.ogg", HttpCompletionOption.ResponseHeadersRead);
        using var audio = await listener.Content.ReadAsStreamAsync();
        var head = new byte[4];
        await audio.ReadExactlyAsync(head);
        // Ogg pages begin with the capture pattern OggS, so the first four bytes show that Ogg
        // audio is being served.
        Assert.Equal("OggS", Encoding.ASCII.GetString(head));

        worker.Stop();
        // The encoder must already be Disconnected when Stop returns.
        Assert.Equal(EncoderState.Disconnected, encoder.State);
        // IsRunning is false after Stop, so the feeder loop ends and this await completes.
        await feeder;
    }

    [Fact]
    public async Task Worker_reconnects_after_the_server_drops_the_source_and_the_new_source_keeps_the_title()
    {
        using var server = new IcecastServer(_output);
        var encoder = server.Encoder();
        using var worker = new StreamingWorkerInstance(encoder);
        var states = new ConcurrentQueue<EncoderState>();
        // Every reported state is kept, so a brief Reconnecting is still seen after Streaming
        // returns.
        worker.OnStateChanged += e => states.Enqueue(e.State);
        worker.OnLogMessage += (_, message) => _output.WriteLine(message);

        worker.Start();
        await WaitForAsync(() => Task.FromResult(encoder.State == EncoderState.Streaming));
        var feeder = FeedToneAsync(worker);
        worker.UpdateMetadata(Title);
        await WaitForAsync(async () => await server.MountTitleAsync() == Title);

        using (var kill = new HttpRequestMessage(HttpMethod.Get, "/admin/killsource?mount=/prueba.ogg"))
        {
            // Basic authentication uses the admin user and admin password written into the config.
            kill.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin-prueba")));
            (await server.Http.SendAsync(kill)).EnsureSuccessStatusCode();
        }
        // Killing the source must drive the worker through Reconnecting and back to Streaming.
        await WaitForAsync(() => Task.FromResult(states.Contains(EncoderState.Reconnecting)));
        await WaitForAsync(() => Task.FromResult(encoder.State == EncoderState.Streaming));
        // The title is polled again because the new source connection has to carry it too.
        await WaitForAsync(async () => await server.MountTitleAsync() == Title);

        worker.Stop();
        await feeder;
    }

    /// <summary>
    /// A 440 Hz tone in 20 ms chunks of 16-bit stereo at the mixer's pace, in one reused buffer,
    /// while the worker runs.
    /// </summary>
    private static Task FeedToneAsync(StreamingWorkerInstance worker) => Task.Run(async () =>
    {
        // 3528 bytes is 20 ms at 44100 Hz: 882 stereo frames, each with two 16-bit samples, so
        // four bytes per frame.
        var chunk = new byte[3528];
        var clock = Stopwatch.StartNew();
        for (long n = 0, sample = 0; worker.IsRunning; n++)
        {
            // sample keeps counting across chunks, so the sine continues without a jump at chunk
            // edges.
            for (int i = 0; i < chunk.Length / 4; i++, sample++)
            {
                short value = (short)(8000 * Math.Sin(2 * Math.PI * 440 * sample / 44100));
                // The same value goes to left and right, at offsets 0 and 2 of each frame, in the
                // machine's byte order.
                BitConverter.TryWriteBytes(chunk.AsSpan(i * 4), value);
                BitConverter.TryWriteBytes(chunk.AsSpan(i * 4 + 2), value);
            }
            worker.PushPcmAudio(chunk, chunk.Length);
            // Pacing uses the stopwatch rather than a fixed delay. Chunk n is due at (n+1)*20 ms,
            // for example chunk 9 at 200 ms, so a late iteration catches up instead of drifting.
            int wait = (int)((n + 1) * 20 - clock.ElapsedMilliseconds);
            if (wait > 0) await Task.Delay(wait);
        }
    });

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            // Exceptions from the condition before the deadline count as not yet true.
            try { if (await condition()) return; }
            catch (Exception) when (DateTime.UtcNow < deadline) { }
            // After the deadline this assertion fails the test, and an exception at that point
            // propagates because the catch filter no longer matches.
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(200);
        }
    }

    private sealed class IcecastServer : IDisposable
    {
        private readonly ITestOutputHelper _output;
        private readonly string _dir = TestEnvironment.NewTempDir();
        private readonly Process _process;
        private readonly int _port;

        public HttpClient Http { get; }

        public IcecastServer(ITestOutputHelper output)
        {
            _output = output;
            // Tries icecast2 and then icecast in each PATH entry split on ':', taking the first
            // file that exists.
            string path = new[] { "icecast2", "icecast" }
                .SelectMany(name => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(d => Path.Combine(d, name)))
                .FirstOrDefault(File.Exists)
                ?? throw new InvalidOperationException("icecast2 is not installed (apt-get install -y icecast2)");

            _port = TestEnvironment.FreePort();
            // Started by root, icecast runs as nobody, which then opens its logs in this folder.
            string changeOwner = "";
            // When run as root on Linux, the config adds changeowner and the temp folder's mode is
            // widened, so the demoted server can write its logs and pid file there.
            if (Environment.UserName == "root" && OperatingSystem.IsLinux())
            {
                changeOwner = "<changeowner><user>nobody</user><group>nogroup</group></changeowner>";
                File.SetUnixFileMode(_dir, (UnixFileMode)0x1FF);
            }
            string config = Path.Combine(_dir, "icecast.xml");
            File.WriteAllText(config, $"""
                <icecast>
                  <hostname>127.0.0.1</hostname>
                  <authentication><source-password>fuente-prueba</source-password><admin-user>admin</admin-user><admin-password>admin-prueba</admin-password></authentication>
                  <listen-socket><port>{_port}</port><bind-address>127.0.0.1</bind-address></listen-socket>
                  <paths><basedir>/usr/share/icecast2</basedir><logdir>{_dir}</logdir><pidfile>{_dir}/icecast.pid</pidfile>
                    <webroot>/usr/share/icecast2/web</webroot><adminroot>/usr/share/icecast2/admin</adminroot></paths>
                  <logging><accesslog>access.log</accesslog><errorlog>error.log</errorlog><loglevel>3</loglevel></logging>
                  <security><chroot>0</chroot>{changeOwner}</security>
                </icecast>
                """);
            _process = Process.Start(new ProcessStartInfo(path, $"-c {config}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}"), Timeout = TimeSpan.FromSeconds(5) };
            // The constructor blocks on the poll, so a test only begins once the status page
            // answers.
            WaitForAsync(async () => (await Http.GetAsync("/status-json.xsl")).IsSuccessStatusCode).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Each call returns a new encoder item aimed at the test mount, with the config's source
        /// password.
        /// </summary>
        public StreamingEncoderItem Encoder() => new StreamingEncoderItem
        {
            Name = "alreTia prueba", ServerHost = "127.0.0.1", ServerPort = _port, MountPoint = "/prueba.ogg", Password = "fuente-prueba"
        };

        /// <summary>
        /// The title /status-json.xsl gives for the mount; icestats.source is one object or an array.
        /// </summary>
        public async Task<string?> MountTitleAsync()
        {
            using var status = JsonDocument.Parse(await Http.GetStringAsync("/status-json.xsl"));
            if (!status.RootElement.GetProperty("icestats").TryGetProperty("source", out var sources)) return null;
            // Normalizes the single-object and array shapes of source into one array.
            var mounts = sources.ValueKind == JsonValueKind.Array ? sources.EnumerateArray().ToArray() : new[] { sources };
            var mount = mounts.FirstOrDefault(m => m.GetProperty("listenurl").GetString()!.EndsWith("/prueba.ogg"));
            // When no mount matches, FirstOrDefault yields a default element whose kind is
            // Undefined, which is why the Object check is needed.
            return mount.ValueKind == JsonValueKind.Object && mount.TryGetProperty("title", out var title) ? title.GetString() : null;
        }

        public void Dispose()
        {
            Http.Dispose();
            // Kill(true) ends the whole process tree, and the server's logs are echoed to test
            // output afterwards.
            _process.Kill(true);
            _process.WaitForExit(5000);
            _process.Dispose();
            foreach (string log in Directory.GetFiles(_dir, "*.log")) _output.WriteLine(File.ReadAllText(log));
        }
    }
}
