/*
 * Carries voice requests and replies between this program and a local companion host over loopback
 * HTTP, and cuts microphone audio into utterances that can be saved as WAV. Wire builds and checks
 * the JSON messages. Shelf posts them to the extension's data endpoint and polls the host's
 * playback, receipt and job endpoints. VoiceGate turns a stream of 20 ms PCM frames into finished
 * utterance buffers. A body from Wire.VoiceBody goes out through Shelf.Call, and a later GET
 * through Shelf.Call returns a shelf that Wire.Results filters for the same id.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Wire {
    public const string Protocol = "muse.voice.knock.v1";
    public const string Extension = "voice-dialogue-knock-v1";

    /// <summary>
    /// Optional fields are added only when they apply: the playback mode needs local, two_stage
    /// needs both local and twoStage, and the waveform is sent only if its raw bytes number at most
    /// 2048.
    /// </summary>
    public static string VoiceBody(string id, string speech, DateTimeOffset at, object traits, byte[] webp, bool local = false, bool twoStage = false) {
        var value = Request(id, speech, at);
        if (local) value["playback"] = "windows-local-v1";
        if (local && twoStage) value["two_stage"] = true;
        value["want_correction_feedback"] = true;
        if (traits != null) value["voice_traits"] = traits;
        if (webp != null && webp.Length <= 2048) value["voice_waveform"] = new {
            mime = "image/webp", encoding = "base64", data = Convert.ToBase64String(webp)
        };
        var body = Encode(value);
        // Size caps apply in order. A body over 7800 characters loses the waveform first, and if
        // it is still over 7900 the traits go too. For example, a 7950-character body carrying a
        // 400-character waveform drops to about 7550 and keeps its traits.
        if (body.Length > 7800) { value.Remove("voice_waveform"); body = Encode(value); }
        if (body.Length > 7900) { value.Remove("voice_traits"); body = Encode(value); }
        return body;
    }

    /// <summary>
    /// A new serializer is made for each call, with an 8 MiB length cap and a nesting limit of 32.
    /// </summary>
    private static JavaScriptSerializer Serializer() {
        return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 32 };
    }
    public static string Encode(object x) { return Serializer().Serialize(x); }
    /// <summary>
    /// Returns null when the text is valid JSON but not an object, such as an array or a number.
    /// Parse failures become InvalidDataException, so callers only need to catch one type.
    /// </summary>
    public static IDictionary<string, object> Obj(string s) {
        try { return Serializer().DeserializeObject(s) as IDictionary<string, object>; }
        catch (ArgumentException) { throw new InvalidDataException("JSONの形式が不正です。"); }
        catch (InvalidOperationException) { throw new InvalidDataException("JSONの形式が不正です。"); }
    }
    /// <summary>
    /// A null dictionary or an absent key gives null; Str further maps null or non-string values to
    /// "".
    /// </summary>
    public static object Get(IDictionary<string, object> o, string k) { object v; return o != null && o.TryGetValue(k, out v) ? v : null; }
    public static string Str(IDictionary<string, object> o, string k) { return Get(o, k) as string ?? ""; }
    public static IDictionary<string, object> Request(string id, string text, DateTimeOffset at) {
        return new Dictionary<string, object> { { "protocol", Protocol }, { "kind", "voice_request" }, { "id", id }, { "text", text }, { "sent_at", at.ToString("o") } };
    }
    /// <summary>
    /// Because this is a lazy iterator, the check on items (which must exist and hold at most 500
    /// entries) throws only when enumeration starts. Only outgoing entries are kept, and only when
    /// their body of 1 to 8000 characters parses to an object with this protocol, this id and one
    /// of five reply kinds. Anything else is skipped silently.
    /// </summary>
    public static IEnumerable<IDictionary<string, object>> Results(IDictionary<string, object> shelf, string id) {
        var list = Get(shelf, "items") as System.Collections.IList; if (list == null || list.Count > 500) throw new InvalidDataException("結果の一覧形式が不正です。");
        foreach (var raw in list) {
            var entry = raw as IDictionary<string, object>;
            if (Str(entry, "dir") != "out") continue;
            var body = Str(entry, "body"); if (body.Length == 0 || body.Length > 8000) continue;
            IDictionary<string, object> v; try { v = Obj(body); } catch { continue; }
            if (Str(v, "protocol") != Protocol || Str(v, "id") != id) continue;
            if (Str(v, "kind") != "ack" && Str(v, "kind") != "local_agent_result" &&
                Str(v, "kind") != "voice_reply" && Str(v, "kind") != "voice_clip" &&
                Str(v, "kind") != "voice_capability") continue;
            // Stamps the parsed body with the shelf entry's own at value, or "" when it is absent.
            v["_shelf_at"] = Str(entry, "at");
            yield return v;
        }
    }
    /// <summary>
    /// Removes bracketed asides of up to 70 characters in full-width parentheses, square brackets,
    /// ASCII parentheses or lenticular brackets, then checks whether any letter or digit is left.
    /// "(laughs)" gives false, "(laughs) ok" gives true, and null gives false.
    /// </summary>
    public static bool HasSpeech(string value) {
        var speech = Regex.Replace(value ?? "",
            "（[^）]{0,70}）|\\[[^\\]]{0,70}\\]|\\([^)]{0,70}\\)|【[^】]{0,70}】", "");
        return speech.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// True only for an ok ack whose clip_id parses as a positive integer and whose played_at
    /// parses as a date. A number or a numeric string both pass, because both go through
    /// Convert.ToString.
    /// </summary>
    public static bool Played(IDictionary<string, object> b) {
        long id; DateTimeOffset at;
        return Str(b, "kind") == "ack" && Str(b, "status") == "ok" &&
            long.TryParse(Convert.ToString(Get(b, "clip_id"), CultureInfo.InvariantCulture), out id) &&
            id > 0 && DateTimeOffset.TryParse(Str(b, "played_at"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out at);
    }
}

internal sealed class Shelf : IDisposable {
    private readonly HttpClient http; private readonly Uri url;
    public Shelf(int port, string token) {
        url = new Uri("http://127.0.0.1:" + port + "/extensions/" + Wire.Extension + "/data");
        // Redirects, proxies and cookies are turned off, so each request goes straight to the
        // loopback port. The 5 second timeout applies to each single request, including every poll
        // inside PlayPcCore.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false });
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.Timeout = TimeSpan.FromSeconds(5);
    }
    /// <summary>
    /// A null body reads the shelf with GET; otherwise the body is posted, wrapped as an incoming
    /// item. A post counts as stored only when the reply has ok set to true and echoes an item with
    /// dir "in" and the identical body string; otherwise it throws InvalidDataException.
    /// </summary>
    public async Task<IDictionary<string, object>> Call(string body, CancellationToken ct) {
        using (var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url)) {
            if (body != null) req.Content = new StringContent(Wire.Encode(new { dir = "in", body }), Encoding.UTF8, "application/json");
            using (var res = await http.SendAsync(req, ct)) {
                if (!res.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + (int)res.StatusCode + (res.StatusCode == HttpStatusCode.NotFound ? "：対話拡張の登録を確認してください。" : ""));
                var value = Wire.Obj(await res.Content.ReadAsStringAsync()); if (value == null) throw new InvalidDataException("ミューズからJSONが返りませんでした。");
                if (body != null) {
                    var item = Wire.Get(value, "item") as IDictionary<string, object>;
                    if (!Equals(Wire.Get(value, "ok"), true) || Wire.Str(item, "dir") != "in" || Wire.Str(item, "body") != body)
                        throw new InvalidDataException("要求の登録を照合できませんでした。");
                }
                return value;
            }
        }
    }

    /// <summary>
    /// Returns -1 when /status answers 404 or has no voice_pc section, 1 when voice_pc reports both
    /// available and volume_control as true, and 0 otherwise. The leading slash makes the relative
    /// URI replace the extension path, so the query goes to the host root.
    /// </summary>
    public async Task<int> PcRoute(CancellationToken ct) {
        using (var response = await http.GetAsync(new Uri(url, "/status"), ct)) {
            if (response.StatusCode == HttpStatusCode.NotFound) return -1;
            if (!response.IsSuccessStatusCode) throw new HttpRequestException(
                "Stage status HTTP " + (int)response.StatusCode);
            var body = Wire.Obj(await response.Content.ReadAsStringAsync());
            var voicePc = Wire.Get(body, "voice_pc") as IDictionary<string, object>;
            if (voicePc == null) return -1;
            return Equals(Wire.Get(voicePc, "available"), true)
                && Equals(Wire.Get(voicePc, "volume_control"), true) ? 1 : 0;
        }
    }

    public async Task PlayPcCore(string id, string text, Func<int> currentVolume,
            Action onPlaying, CancellationToken outer) {
        var enqueueUrl = new Uri(url, "/voice/pc");
        var receiptUrl = new Uri(url, "/voice/pc?request_id=" + Uri.EscapeDataString(id));
        var sound = false;
        var volume = currentVolume();
        var pcLiveVolume = false;
        // This GET only finds out whether live volume is supported. A non-success status leaves
        // pcLiveVolume false, and the volume then stays at its starting value.
        using (var status = await http.GetAsync(enqueueUrl, outer)) {
            if (status.IsSuccessStatusCode)
                pcLiveVolume = Equals(Wire.Get(Wire.Obj(
                    await status.Content.ReadAsStringAsync()), "live_volume"), true);
        }
        using (var gate = CancellationTokenSource.CreateLinkedTokenSource(outer)) {
            // The whole enqueue and wait is capped at 125 seconds on top of the caller's token.
            gate.CancelAfter(TimeSpan.FromSeconds(125));
            var token = gate.Token;
            var enqueued = false;
            using (var body = new StringContent(Wire.Encode(new {
                request_id = id, text, volume_percent = volume, live_volume = pcLiveVolume
            }), Encoding.UTF8, "application/json")) {
                // A non-success status throws out of the method. A transport error, or a client
                // timeout that is not a cancellation of token, instead sets enqueued. With
                // enqueued set, up to nine "missing" receipts are tolerated while polling; after a
                // clean post, the first "missing" receipt fails.
                try {
                    using (var response = await http.PostAsync(enqueueUrl, body, token))
                        if (!response.IsSuccessStatusCode) throw new InvalidDataException(
                            "PC playback HTTP " + (int)response.StatusCode);
                } catch (HttpRequestException) { enqueued = true; }
                  catch (TaskCanceledException) when (!token.IsCancellationRequested) { enqueued = true; }
            }
            var appliedVolume = volume; var missing = 0;
            while (true) {
                token.ThrowIfCancellationRequested();
                // Transport errors and per-request timeouts during a poll are swallowed, and the
                // loop retries after the delay. Only the 125 second gate or the caller's token
                // ends the wait by cancellation.
                try {
                    using (var response = await http.GetAsync(receiptUrl, token)) {
                        if (!response.IsSuccessStatusCode) throw new HttpRequestException(
                            "PC playback status " + (int)response.StatusCode);
                        var body = Wire.Obj(await response.Content.ReadAsStringAsync());
                        if (Wire.Str(body, "request_id") != id) throw new InvalidDataException(
                            "Wrong PC playback ID");
                        // A "done" state ends the loop, while "failed" and "unknown" throw. A
                        // "playing" state calls onPlaying once. "accepted" and "generating" keep
                        // waiting, and any other state throws.
                        var state = Wire.Str(body, "state");
                        if (state == "done") break;
                        if (state == "failed") throw new InvalidDataException(
                            "PC playback failed: " + Wire.Str(body, "error"));
                        if (state == "unknown") throw new InvalidDataException(
                            "PC playback interrupted");
                        if (state == "playing") {
                            if (!sound) { sound = true; onPlaying(); }
                        } else if (state == "missing" && enqueued && ++missing < 10) {
                        } else if (state == "missing") {
                            // This is reached on the first missing receipt after a clean post, or
                            // on the tenth after an uncertain one, because ++missing < 10 lets
                            // polls 1 to 9 pass.
                            throw new InvalidDataException("No PC playback receipt");
                        } else if (state != "accepted" && state != "generating")
                            throw new InvalidDataException("Invalid PC playback status");
                    }
                } catch (HttpRequestException) {
                } catch (TaskCanceledException) when (!token.IsCancellationRequested) {
                }
                // Posts a volume only when currentVolume has changed; for example, moving from 60
                // to 45 posts 45 once. A 404 leaves appliedVolume unchanged, so the next pass
                // tries again. Any other failure status throws.
                if (pcLiveVolume) {
                    var desired = currentVolume();
                    if (desired != appliedVolume) {
                        using (var body = new StringContent(Wire.Encode(new {
                            request_id = id, volume_percent = desired }), Encoding.UTF8, "application/json"))
                        try {
                            using (var response = await http.PostAsync(new Uri(url,
                                "/voice/pc/volume"), body, token)) {
                                if (response.IsSuccessStatusCode) appliedVolume = desired;
                                else if (response.StatusCode != HttpStatusCode.NotFound)
                                    throw new InvalidDataException("PC volume HTTP " +
                                        (int)response.StatusCode);
                            }
                        } catch (HttpRequestException) {
                        } catch (TaskCanceledException) when (!token.IsCancellationRequested) {
                        }
                    }
                }
                // With live volume the loop polls faster, so volume changes reach the host sooner.
                await Task.Delay(pcLiveVolume ? 75 : 200, token);
            }
        }
    }

    /// <summary>
    /// Returns true only when the host's receipt for this id says "missing". A non-success status
    /// gives false instead of throwing.
    /// </summary>
    public async Task<bool> ReceiptMissing(string id, CancellationToken ct) {
        var uri = new Uri(url, "/voice/receipt?request_id=" + Uri.EscapeDataString(id));
        using (var res = await http.GetAsync(uri, ct)) {
            if (!res.IsSuccessStatusCode) return false;
            var body = Wire.Obj(await res.Content.ReadAsStringAsync());
            return Wire.Str(body, "request_id") == id && Wire.Str(body, "state") == "missing";
        }
    }

    /// <summary>
    /// Builds the URI from the host root. Returns the clip id only for an "accepted" receipt of
    /// this id with a positive clip_id; everything else, including a non-success status, gives 0.
    /// </summary>
    public async Task<int> AcceptedClip(string id, CancellationToken token) {
        var endpoint = url.GetLeftPart(UriPartial.Authority);
        var uri = new Uri(endpoint + "/voice/receipt?request_id=" + Uri.EscapeDataString(id));
        using (var response = await http.GetAsync(uri, token)) {
            if (!response.IsSuccessStatusCode) return 0;
            var body = Wire.Obj(await response.Content.ReadAsStringAsync());
            int clip;
            return Wire.Str(body, "request_id") == id && Wire.Str(body, "state") == "accepted" &&
                int.TryParse(Convert.ToString(Wire.Get(body, "clip_id"), CultureInfo.InvariantCulture),
                    out clip) && clip > 0 ? clip : 0;
        }
    }
    /// <summary>
    /// Returns "" on a non-success status or when state is absent.
    /// </summary>
    public async Task<string> JobState(int clip, CancellationToken token) {
        var endpoint = url.GetLeftPart(UriPartial.Authority);
        var uri = new Uri(endpoint + "/modules/voice/jobs/" + clip.ToString(CultureInfo.InvariantCulture));
        using (var response = await http.GetAsync(uri, token)) {
            if (!response.IsSuccessStatusCode) return "";
            return Wire.Str(Wire.Obj(await response.Content.ReadAsStringAsync()), "state");
        }
    }
    /// <summary>
    /// Disposes the shared client, after which no Shelf call can be made.
    /// </summary>
    public void Dispose() { http.Dispose(); }
}

/// <summary>
/// Segments speech by frame energy. While idle it keeps a short pre-roll queue and adapts a noise
/// floor; while active it collects the utterance until enough silence or the length cap ends it.
/// </summary>
internal sealed class VoiceGate {
    public const int Rate = 16000, Bytes = 640; // 20 ms of 16 kHz mono s16le
    private readonly Queue<byte[]> pre = new Queue<byte[]>();
    private readonly List<byte[]> utter = new List<byte[]>();
    private double floor = 0.0025;
    private int lead, quiet, voiced;
    private bool active;
    public int SilenceFrames = 45; // roughly 900 ms of trailing silence
    public double Factor = 3.2; // speech energy must be well above the floor
    public bool Active { get { return active; } }
    public double Level { get; private set; }

    /// <summary>
    /// Returns null for every frame except the one that finishes a kept utterance.
    /// </summary>
    public byte[] Push(byte[] frame) {
        if (frame == null || frame.Length != Bytes) throw new ArgumentException("PCM frame");
        double sum = 0;
        // Reads little-endian signed 16-bit samples scaled into [-1, 1) and takes the RMS over the
        // 320 samples.
        for (var i = 0; i < Bytes; i += 2) {
            var s = (short)(frame[i] | frame[i + 1] << 8) / 32768.0;
            sum += s * s;
        }
        Level = Math.Sqrt(sum / 320);
        // The threshold is floor times Factor, clamped to [0.006, 0.045]; with the starting floor
        // 0.0025 it is 0.008. Once active, a frame counts as voiced above 68% of that (0.00544),
        // so quieter syllables don't end speech.
        var threshold = Math.Max(0.006, Math.Min(0.045, floor * Factor));
        var voicedFrame = Level > threshold * (active ? 0.68 : 1.0);
        if (!active) {
            // Each unvoiced idle frame moves the floor 2.5% toward its level; a 0.005 frame lifts
            // 0.0025 to 0.0025625. The floor never moves while active, and Reset keeps it.
            if (!voicedFrame) floor = .975 * floor + .025 * Level;
            if (pre.Count == 14) pre.Dequeue(); // rolling ~0.28 s
            pre.Enqueue(frame);
            lead = voicedFrame ? lead + 1 : 0;
            // Five voiced frames in a row (100 ms) start an utterance. The buffered pre-roll,
            // including those five frames, becomes its beginning, so voiced starts at 5.
            if (lead >= 5) { active = true; voiced = lead; quiet = 0; utter.AddRange(pre); pre.Clear(); }
            return null;
        }
        utter.Add(frame);
        if (voicedFrame) { voiced++; quiet = 0; } else quiet++;
        // The utterance ends after SilenceFrames unvoiced frames in a row, or at 1250 frames (25
        // s) in total.
        if (quiet < SilenceFrames && utter.Count < 1250) return null;
        byte[] completed = null;
        // Utterances with fewer than 10 voiced frames are dropped. Trailing silence is trimmed
        // down to 8 frames: 200 frames ending in 45 quiet ones keep 163, which is 104320 bytes.
        if (voiced >= 10) {
            var keep = utter.Count - Math.Max(0, quiet - 8);
            completed = new byte[keep * Bytes];
            for (var i = 0; i < keep; i++) Buffer.BlockCopy(utter[i], 0, completed, i * Bytes, Bytes);
        }
        Reset(); return completed;
    }
    /// <summary>
    /// Clears the buffers and counters but not the floor or Level.
    /// </summary>
    public void Reset() { pre.Clear(); utter.Clear(); lead = quiet = voiced = 0; active = false; }
    /// <summary>
    /// CreateNew makes this throw if the file already exists rather than overwrite it.
    /// </summary>
    public static void Wav(string path, byte[] pcm) {
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) WriteWave(file, pcm);
    }
    /// <summary>
    /// Writes the 44-byte header in little-endian order: RIFF size 36 plus the data length, then
    /// PCM format 1, mono, 16000 Hz, byte rate 32000, block align 2, 16 bits. The writer leaves
    /// target open.
    /// </summary>
    public static void WriteWave(Stream target, byte[] pcm) {
        using (var w = new BinaryWriter(target, Encoding.UTF8, true)) {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2);
            w.Write((short)2); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length); w.Write(pcm);
        }
    }
}
