/*
 * Runs one Icecast source connection on a background task: Start launches RunAsync, which connects
 * and sends a PUT handshake, and StreamAsync then pulls PCM chunks from the bounded channel,
 * encodes them and writes the Ogg pages to the socket. The mixer fills that channel through
 * PushPcmAudio only while the state is Streaming. UpdateMetadata stores the title for the next Ogg
 * comment header and also pushes it over the admin HTTP API. SetState and Stop write Encoder.State
 * under _sync, and the token created by Start ends the connect, the read or the retry wait.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using alreTia.Models;
using OggVorbisEncoder;
using Encoding = System.Text.Encoding;

namespace alreTia.Services
{
    /// <summary>
    /// One source connection to an Icecast 2 server. The master PCM (16-bit stereo, 44.1 kHz) is
    /// encoded to Ogg Vorbis and sent to the encoder's mount point; a dropped connection is retried
    /// with a growing back-off until Stop.
    /// </summary>
    public class StreamingWorkerInstance : IDisposable
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // 250 chunks of 20 ms = 5 s of audio; when the connection stalls the oldest chunks are dropped
        private readonly Channel<byte[]> _pcm = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(250) { FullMode = BoundedChannelFullMode.DropOldest });
        private readonly object _sync = new object();
        private CancellationTokenSource? _cts;
        /// <summary>
        /// volatile because UpdateMetadata writes it on the caller's thread while the streaming
        /// task reads it when opening a new logical stream.
        /// </summary>
        private volatile string _title = string.Empty;

        public StreamingEncoderItem Encoder { get; }
        public bool IsRunning { get; private set; }
        public bool UsesInternalPlayoutMix => true;

        public event Action<StreamingEncoderItem>? OnStateChanged;
        public event Action<StreamingEncoderItem, string>? OnLogMessage;

        public StreamingWorkerInstance(StreamingEncoderItem encoder)
        {
            Encoder = encoder;
        }

        public void Start()
        {
            // Under the lock, a second Start while running does nothing. The token is captured
            // there, so the task always holds the source created by this call.
            CancellationToken token;
            lock (_sync)
            {
                if (IsRunning) return;
                IsRunning = true;
                _cts = new CancellationTokenSource();
                token = _cts.Token;
            }
            _ = Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (!IsRunning) return;
                IsRunning = false;
                // Cancelling ends the pending connect, handshake, PCM read or back-off delay.
                // Disconnected is written under the same lock that SetState uses, and SetState
                // skips its write once the token is cancelled, so the run loop cannot overwrite
                // this state.
                _cts!.Cancel();
                Encoder.State = EncoderState.Disconnected;
            }
            Log("Desconectado.");
            OnStateChanged?.Invoke(Encoder);
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Called from the mixer thread, which reuses the buffer: the chunk is copied.
        /// </summary>
        public void PushPcmAudio(byte[] buffer, int length)
        {
            // Audio is dropped unless the encoder is connected, so nothing piles up during
            // connecting or back-off.
            if (Encoder.State != EncoderState.Streaming) return;
            var chunk = new byte[length];
            Buffer.BlockCopy(buffer, 0, chunk, 0, length);
            // TryWrite on a DropOldest channel always succeeds, evicting the oldest chunk when the
            // channel is full, so the mixer thread never blocks here.
            _pcm.Writer.TryWrite(chunk);
        }

        public void UpdateMetadata(string title)
        {
            _title = title;
            // The live update is fire-and-forget, and SendMetadataAsync logs its own failures.
            // When not streaming, only the stored title changes.
            if (Encoder.State == EncoderState.Streaming) _ = SendMetadataAsync(title);
        }

        private async Task RunAsync(CancellationToken token)
        {
            SetState(EncoderState.Connecting, token);
            int attempt = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var client = new TcpClient();
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // The linked source gives the connect and the handshake 10 seconds
                        // together, and it still aborts at once on Stop.
                        timeout.CancelAfter(TimeSpan.FromSeconds(10));
                        await client.ConnectAsync(Encoder.ServerHost, Encoder.ServerPort, timeout.Token);
                        await HandshakeAsync(client.GetStream(), timeout.Token);
                    }
                    // The counter is reset only after a successful handshake, so a later drop
                    // starts the back-off again at 2 s.
                    attempt = 0;
                    // Drains chunks left over from the previous connection, so the new stream
                    // starts with current audio instead of stale sound.
                    while (_pcm.Reader.TryRead(out _)) { }
                    SetState(EncoderState.Streaming, token);
                    Log($"Conectado a {Encoder.ServerHost}:{Encoder.ServerPort}{Encoder.MountPoint}");
                    // StreamAsync returns only by throwing, either on a socket error or on
                    // cancellation, so control always passes through one of the catches.
                    await StreamAsync(client.GetStream(), token);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    // An error caused by Stop ends the loop without logging it or setting
                    // Reconnecting.
                    break;
                }
                catch (Exception ex)
                {
                    Log($"Error de conexión: {ex.Message}");
                }

                attempt++;
                // Attempt 1 gives 1<<1 = 2 s, and then 4, 8 and 16 s. At attempt 5 the shift gives
                // 32, which is capped to 30, and Math.Min(attempt, 5) keeps later shifts from
                // growing further.
                int delaySeconds = Math.Min(30, 1 << Math.Min(attempt, 5));
                SetState(EncoderState.Reconnecting, token);
                Log($"Reintentando en {delaySeconds} s...");
                try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task HandshakeAsync(NetworkStream stream, CancellationToken token)
        {
            var e = Encoder;
            // The source authenticates with Basic credentials. The ice-* headers carry the stream
            // name, description and genre, and ice-public is sent as 1 or 0.
            string request =
                $"PUT {e.MountPoint} HTTP/1.1\r\n" +
                $"Host: {e.ServerHost}:{e.ServerPort}\r\n" +
                $"Authorization: Basic {Credentials()}\r\n" +
                "User-Agent: alreTia\r\n" +
                "Content-Type: audio/ogg\r\n" +
                $"ice-name: {e.Name}\r\n" +
                $"ice-description: {e.Description}\r\n" +
                $"ice-genre: {e.Genre}\r\n" +
                $"ice-public: {(e.IsPublic ? 1 : 0)}\r\n" +
                "Expect: 100-continue\r\n\r\n";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(request), token);

            var response = new StringBuilder();
            var one = new byte[1];
            // Reads one byte at a time up to the blank line that ends the headers, so nothing past
            // the response header is consumed. A socket closed before that point throws
            // IOException.
            while (!response.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one, token) == 0) throw new IOException("el servidor cerró la conexión");
                response.Append((char)one[0]);
            }
            string status = response.ToString().Split("\r\n")[0];
            // Either 100 Continue (the answer to Expect: 100-continue) or 200 counts as accepted.
            // Any other status line, such as a 401, fails this attempt and leads to a retry.
            if (!status.Contains(" 100 ") && !status.Contains(" 200 ")) throw new IOException($"el servidor respondió {status}");
        }

        /// <summary>
        /// Encodes the queued PCM until the connection fails or the worker stops. The encoder counts
        /// granule positions in 32 bits, so a new Ogg logical stream is chained every 12 hours,
        /// before the count wraps.
        /// </summary>
        private async Task StreamAsync(NetworkStream stream, CancellationToken token)
        {
            // Two channels at 44,100 Hz match the master PCM, and Encoder.Quality sets the
            // variable bit-rate quality.
            var info = VorbisInfo.InitVariableBitRate(2, 44100, Encoder.Quality);
            OggStream? ogg = null;
            ProcessingState? state = null;
            long samples = 0;
            while (true)
            {
                byte[] chunk = await _pcm.Reader.ReadAsync(token);
                // 12 × 3600 × 44,100 = 1,905,120,000 frames. That is below 2,147,483,647 (about
                // 13.5 h), so the chain point comes before the count wraps.
                if (ogg == null || state == null || samples > 12L * 3600 * 44100)
                {
                    if (ogg != null && state != null)
                    {
                        // The old logical stream is closed with an end-of-stream packet and its
                        // remaining pages are flushed before the new one begins.
                        state.WriteEndOfStream();
                        await WritePagesAsync(stream, ogg, state, token);
                    }
                    // A new logical stream clears the title on the server, so its comment header carries
                    // the current one (the encoder writes each char as one byte: given UTF-8 bytes)
                    var comments = new Comments();
                    if (_title.Length > 0) comments.AddTag("TITLE", Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(_title)));
                    // Each chained logical stream gets its own serial number, taken at random.
                    ogg = new OggStream(Random.Shared.Next());
                    ogg.PacketIn(HeaderPacketBuilder.BuildInfoPacket(info));
                    ogg.PacketIn(HeaderPacketBuilder.BuildCommentsPacket(comments));
                    ogg.PacketIn(HeaderPacketBuilder.BuildBooksPacket(info));
                    // Forcing PageOut puts the three header packets on their own pages before any
                    // audio packet is added.
                    while (ogg.PageOut(out OggPage page, true))
                    {
                        await stream.WriteAsync(page.Header, token);
                        await stream.WriteAsync(page.Body, token);
                    }
                    state = ProcessingState.Create(info);
                    samples = 0;
                }

                // A stereo frame is four bytes, two 16-bit samples. A 20 ms chunk of 3,528 bytes
                // gives 882 frames, and any trailing bytes short of a frame are ignored.
                int frames = chunk.Length / 4;
                var pcm = new[] { new float[frames], new float[frames] };
                for (int i = 0; i < frames; i++)
                {
                    // Little-endian interleaved left and right samples are split into two planes
                    // and scaled by 1/32768 into -1..1; for example, 16384 becomes 0.5.
                    pcm[0][i] = BitConverter.ToInt16(chunk, i * 4) / 32768f;
                    pcm[1][i] = BitConverter.ToInt16(chunk, i * 4 + 2) / 32768f;
                }
                state.WriteData(pcm, frames);
                samples += frames;
                await WritePagesAsync(stream, ogg, state, token);
            }
        }

        private static async Task WritePagesAsync(NetworkStream stream, OggStream ogg, ProcessingState state, CancellationToken token)
        {
            // Moves each finished packet into the Ogg stream and writes only full pages, because
            // force is false. Finished stops the output once the end-of-stream page has gone out.
            while (!ogg.Finished && state.PacketOut(out OggPacket packet))
            {
                ogg.PacketIn(packet);
                while (!ogg.Finished && ogg.PageOut(out OggPage page, false))
                {
                    await stream.WriteAsync(page.Header, token);
                    await stream.WriteAsync(page.Body, token);
                }
            }
        }

        private async Task SendMetadataAsync(string title)
        {
            var e = Encoder;
            try
            {
                // mode=updinfo changes the title on the running mount. Mount and title are
                // URL-escaped, and charset=UTF-8 tells the server how to decode them.
                string url = $"http://{e.ServerHost}:{e.ServerPort}/admin/metadata?mount={Uri.EscapeDataString(e.MountPoint)}&mode=updinfo&charset=UTF-8&song={Uri.EscapeDataString(title)}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Credentials());
                using var response = await _http.SendAsync(request);
                if (!response.IsSuccessStatusCode) Log($"El servidor rechazó los metadatos: {(int)response.StatusCode} {response.ReasonPhrase}");
            }
            catch (Exception ex)
            {
                Log($"No se pudieron enviar los metadatos: {ex.Message}");
            }
        }

        /// <summary>
        /// Base64 of the UTF-8 "user:password" string, used by both the PUT handshake and the
        /// metadata request.
        /// </summary>
        private string Credentials() => Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Encoder.Username}:{Encoder.Password}"));

        private void SetState(EncoderState state, CancellationToken token)
        {
            lock (_sync)
            {
                if (token.IsCancellationRequested) return;
                Encoder.State = state;
            }
            OnStateChanged?.Invoke(Encoder);
        }

        private void Log(string message) => OnLogMessage?.Invoke(Encoder, message);
    }
}
