/*
 * Provides the program entry point, which either opens the conversation window or runs one
 * self-test chosen by a command-line switch, plus three helpers. Each test reports its result
 * through the process exit code. SpeechWord rewrites transcribed text so that any listed spelling,
 * reading or alias becomes the entry's word, with hiragana and katakana treated alike. VoiceExtras
 * measures speech length and the longest pause in 16-bit mono PCM, and draws a small waveform that
 * an external ffmpeg executable converts to WebP under a byte cap. Correction gathers before/after
 * word pairs from a JSON file or from a message log, keeping only pairs tied to a request that
 * asked for feedback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// A lexicon entry. Reading and Alias are extra forms that Apply also replaces with Word.
/// </summary>
sealed class SpeechWord
{
    public string Word { get; set; }
    public string Reading { get; set; }
    public string Alias { get; set; }
    /// <summary>
    /// Shifts hiragana U+3041–U+3096 to katakana by adding 0x60, so 'る' (U+308B) becomes 'ル'
    /// (U+30EB); every other character is returned unchanged.
    /// </summary>
    static char Kana(char c) => c >= 0x3041 && c <= 0x3096 ? (char)(c + 0x60) : c;
    /// <summary>
    /// Folding maps one character to one character, so an index into the folded text points at the
    /// same character in the original; null folds to an empty string.
    /// </summary>
    static string Fold(string s) => new string((s ?? "").Select(Kana).ToArray());
    /// <summary>
    /// Word-like characters are katakana plus ASCII letters, digits and underscore. Hiragana and
    /// kanji are not, so a match next to them is still replaced.
    /// </summary>
    static bool Token(char c) => (c >= '\u30A1' && c <= '\u30FF') || (c < 128 && (char.IsLetterOrDigit(c) || c == '_'));
    /// <summary>
    /// Yields a (folded form, Word) pair for every non-blank form of every entry whose Word is
    /// non-blank, so Word also maps to itself.
    /// </summary>
    static IEnumerable<KeyValuePair<string, string>> Pairs(IEnumerable<SpeechWord> words)
    {
        return words.Where(w => w != null && !string.IsNullOrWhiteSpace(w.Word)).SelectMany(w =>
            new[] { w.Word, w.Reading, w.Alias }.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => new KeyValuePair<string, string>(Fold(k), w.Word)));
    }
    /// <summary>
    /// True when no folded form, compared case-insensitively, maps to two different Words; an empty
    /// list is valid. For example, adding Word "別" with Reading "るるな" folds to "ルルナ", which the
    /// first entry's Reading already claims, so the list becomes invalid.
    /// </summary>
    public static bool Valid(IEnumerable<SpeechWord> words)
    {
        return Pairs(words).GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase).All(g => g.Select(x => x.Value).Distinct().Count() == 1);
    }
    public static string Apply(string text, SpeechWord[] words)
    {
        // Null or empty text, or an empty lexicon, returns the input as is.
        if (string.IsNullOrEmpty(text) || words == null || words.Length == 0) return text;
        // Ambiguous forms are dropped rather than raising an error. Duplicate forms for the same
        // Word collapse to one. Longest forms come first, so at any position a longer match beats
        // a shorter one.
        var rules = Pairs(words).GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Where(g => g.Select(x => x.Value).Distinct().Count() == 1).Select(g => g.First()).OrderByDescending(x => x.Key.Length).ToArray();
        // Matching runs against the folded text, so hiragana input matches katakana forms.
        // Unmatched characters are copied from the original text, so their kana stay unchanged.
        string folded = Fold(text);
        StringBuilder result = new StringBuilder(text.Length);
        // Greedy left-to-right scan: at each position the first fitting rule is written out and
        // its length skipped; otherwise one character is copied.
        for (int i = 0; i < text.Length; )
        {
            int consumed = 0;
            foreach (var rule in rules)
            {
                int n = rule.Key.Length;
                if (i + n > text.Length || string.Compare(folded, i, rule.Key, 0, n, StringComparison.OrdinalIgnoreCase) != 0) continue;
                // A form that starts with a word-like character is not replaced when the preceding
                // text character is also word-like. In "アイルルナ", the 'イ' before "ルルナ" blocks the
                // match, so that word is kept.
                if (i > 0 && Token(rule.Key[0]) && Token(text[i - 1])) continue;
                // The same guard applies at the end, so a form is not cut out of a longer
                // word-like run that follows it.
                if (i + n < text.Length && Token(rule.Key[n - 1]) && Token(text[i + n])) continue;
                result.Append(rule.Value);
                consumed = n;
                break;
            }
            if (consumed == 0) { result.Append(text[i]); consumed = 1; }
            i += consumed;
        }
        return result.ToString();
    }
    /// <summary>
    /// Throws when any case fails. The cases cover a hiragana reading and an alias being replaced,
    /// a katakana run inside a longer word being left alone, text with no forms passing through,
    /// and a clash being detected.
    /// </summary>
    public static void Check()
    {
        var words = new[] { new SpeechWord { Word = "Luluna", Reading = "ルルナ", Alias = "ルナナ" } };
        if (Apply("るるなさん、ルナナです。アイルルナと普通の言葉", words) != "Lulunaさん、Lulunaです。アイルルナと普通の言葉") throw new Exception("custom speech lexicon");
        if (Apply("（笑）", words) != "（笑）") throw new Exception("custom speech lexicon");
        if (!Valid(words) || Valid(words.Concat(new[] { new SpeechWord { Word = "別", Reading = "るるな" } }))) throw new Exception("custom speech lexicon");
    }
}
static class Program
{
    /// <summary>
    /// Each switch that matches runs one check without showing the window. Exit codes tell the
    /// modes apart: 0 means pass, and any other code marks a failed or crashed mode.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length == 5 && args[0] == "--isolation-test")
        {
            // Any exception becomes exit code 9. Otherwise Main returns and the process exits with
            // 0.
            try { Dialogue.CheckIsolation(args[1], args[2], args[3], args[4]); }
            catch { Environment.Exit(9); }
            return;
        }
        if (args.Length == 5 && args[0] == "--transcribe-test")
        {
            // Exit 0 when the transcript contains the expected text in args[4], 4 when it does
            // not, and 5 on any error. Environment.Exit ends the process, so this branch needs no
            // return.
            try { Environment.Exit(Dialogue.Transcribe(args[1], args[2], args[3], "", CancellationToken.None).Contains(args[4]) ? 0 : 4); }
            catch { Environment.Exit(5); }
        }
        if (args.Length == 7 && args[0] == "--lexicon-test")
        {
            try
            {
                string raw = Dialogue.Transcribe(args[1], args[2], args[3], "", CancellationToken.None);
                string converted = SpeechWord.Apply(raw, new[] { new SpeechWord { Word = args[4], Alias = args[5] } });
                // Passes only when the raw transcript lacks Word (args[4]) yet the converted text
                // contains args[6]. This shows that Apply, not the transcriber, supplied the word.
                Environment.Exit(!raw.Contains(args[4]) && converted.Contains(args[6]) ? 0 : 4);
            }
            catch { Environment.Exit(5); }
            return;
        }
        if (args.Length == 2 && args[0] == "--extras-test")
        {
            try { VoiceExtras.Check(args[1]); Correction.Check(); }
            catch (Exception ex)
            {
                // The full exception goes to a temp file, because exit code 11 alone cannot say
                // which check failed.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "voice-extras-test-error.txt"), ex.ToString());
                Environment.Exit(11);
            }
            return;
        }
        if (args.Length == 1 && args[0] == "--self-test")
        {
            // Needs no external services. It builds a four-message log where one message has a
            // different id and one has dir "in".
            Dialogue.CheckGate(); Dialogue.CheckVolume();
            string id = Guid.NewGuid().ToString("N"); string now = DateTimeOffset.Now.ToString("o");
            var log = Wire.Results(Wire.Obj(Wire.Encode(new { items = new[] {
                new { dir = "out", body = Wire.Encode(new { protocol = "muse.voice.knock.v1", id, kind = "local_agent_result", status = "ok", clip_id = 1, played_at = now }) },
                new { dir = "out", body = Wire.Encode(new { protocol = "muse.voice.knock.v1", id = "other", kind = "ack", status = "ok", clip_id = 3, played_at = now }) },
                new { dir = "in", body = Wire.Encode(new { protocol = "muse.voice.knock.v1", id, kind = "ack", status = "ok", clip_id = 3, played_at = now }) },
                new { dir = "out", body = Wire.Encode(new { protocol = "muse.voice.knock.v1", id, kind = "ack", status = "ok", clip_id = 7, played_at = now }) }
            } })), id).ToArray();
            // Expects Results to return exactly two entries for this id, the first not played and
            // the second played, and expects Request to produce kind "voice_request". Any mismatch
            // exits with 1.
            if (log.Length != 2 || Wire.Played(log[0]) || !Wire.Played(log[1]) || Wire.Str(Wire.Request(id, "こんにちは", DateTimeOffset.Now), "kind") != "voice_request") Environment.Exit(1);
            return;
        }
        if (args.Length == 2 && args[0] == "--wire-test")
        {
            try
            {
                // The port is parsed with the invariant culture, so a malformed argument throws
                // and ends as exit 3.
                int port = int.Parse(args[1], CultureInfo.InvariantCulture); string id = Guid.NewGuid().ToString("N");
                using (var shelf = new Shelf(port, "dummy-test-token"))
                {
                    shelf.Call(Wire.Encode(Wire.Request(id, "こんにちは、音声拡張のテストです。", DateTimeOffset.Now)), CancellationToken.None).GetAwaiter().GetResult();
                    var results = Wire.Results(shelf.Call(null, CancellationToken.None).GetAwaiter().GetResult(), id).ToArray();
                    // A result of the wrong count or shape exits with 2.
                    if (results.Length != 2 || Wire.Played(results[0]) || !Wire.Played(results[1])) Environment.Exit(2);
                }
            }
            catch { Environment.Exit(3); }
            return;
        }
        // Windows Forms requires both calls before any window is created. Only modes that build a
        // Dialogue run past this point.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length == 1 && args[0] == "--enrollment-test")
        {
            try { VoiceEnrollment.VerifyRetake(); } catch { Environment.Exit(8); }
            return;
        }
        // The conversation test takes an optional third argument, which becomes null when absent.
        if (args.Length == 2 || (args.Length == 3 && args[0] == "--conversation-test"))
        {
            if (args[0] == "--conversation-test")
            {
                try
                {
                    // Constructing a form installs a Windows Forms synchronization context on this
                    // thread. Clearing it again after construction lets awaited continuations run
                    // elsewhere, because GetResult blocks this thread and no message loop would
                    // run them.
                    SynchronizationContext.SetSynchronizationContext(null);
                    using (var dialogue = new Dialogue())
                    {
                        SynchronizationContext.SetSynchronizationContext(null);
                        dialogue.ConversationFixture(args[1], args.Length == 3 ? args[2] : null).GetAwaiter().GetResult();
                    }
                }
                catch { Environment.Exit(6); }
                return;
            }
        }
        if (args.Length == 2 && args[0] == "--render-sample")
        {
            try
            {
                using (var dialogue = new Dialogue())
                {
                    // Writes the idle window image into the folder given as args[1], then checks
                    // the sound-check view; any failure exits with 7.
                    SoundCheck.Offscreen(dialogue);
                    dialogue.ValidateLayout();
                    using (var bitmap = new Bitmap(dialogue.Width, dialogue.Height)) { dialogue.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(args[1], "voice-idle.png"), System.Drawing.Imaging.ImageFormat.Png); }
                }
                SoundCheck.VerifyUi(Path.Combine(args[1], "voice-soundcheck.png"));
            }
            catch { Environment.Exit(7); }
            return;
        }
        if (args.Length == 1 && args[0] == "--main-volume-test")
        {
            // Checks the volume control at the window's minimum size. The error goes to standard
            // error and exit code 9, which is the same code the isolation test uses.
            try { using (var dialogue = new Dialogue()) { SoundCheck.Offscreen(dialogue); dialogue.Size = dialogue.MinimumSize; dialogue.PerformLayout(); dialogue.VerifyMainVolume(true); } }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.Exit(9); }
            return;
        }
        if (args.Length == 1 && args[0] == "--avatar-name-test")
        {
            // A unique temp root keeps settings written by the test apart from real ones. The home
            // variable is pointed there and then restored.
            string root = Path.Combine(Path.GetTempPath(), "UchinokoAvatarNameTest-" + Guid.NewGuid().ToString("N"));
            string previous = Environment.GetEnvironmentVariable("UCHINOKO_HOME");
            try
            {
                Environment.SetEnvironmentVariable("UCHINOKO_HOME", Path.Combine(root, "Muse"));
                using (var dialogue = new Dialogue()) { SoundCheck.Offscreen(dialogue); dialogue.VerifyAvatarName(root); }
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); Environment.ExitCode = 13; }
            finally
            {
                Environment.SetEnvironmentVariable("UCHINOKO_HOME", previous);
                try
                {
                    // Removes only the known settings file and its folders. Directory.Delete is
                    // not recursive, so any other leftover raises IOException, which is ignored.
                    string displayRoot = Path.Combine(root, "UchinokoVoiceDialogue");
                    if (Directory.Exists(displayRoot)) { File.Delete(Path.Combine(displayRoot, "display-settings.json")); Directory.Delete(displayRoot); }
                    if (Directory.Exists(root)) Directory.Delete(root);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return;
        }
        if (args.Length == 1 && args[0] == "--ui-test")
        {
            // No catch here, so any failure ends the process with an unhandled exception.
            using (var dialogue = new Dialogue())
            {
                dialogue.CreateControl(); dialogue.PerformLayout(); dialogue.ValidateLayout(); dialogue.VerifyAudioSettings(); dialogue.VerifyMainVolume(false);
                using (var bitmap = new Bitmap(dialogue.Width, dialogue.Height)) { dialogue.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); }
            }
            SoundCheck.VerifyUi(null);
            return;
        }
        // In normal runs a startup failure is shown in a message box rather than crashing.
        try { Application.Run(new Dialogue()); }
        catch (Exception exception) { MessageBox.Show(exception.Message, "うちのこ音声対話"); }
    }
}
static class VoiceExtras
{
    /// <summary>
    /// Largest WebP size, in bytes, that Image returns.
    /// </summary>
    public const int ImageLimit = 2048;
    /// <summary>
    /// Never blocks: returns the result only for a task that completed successfully, and null for a
    /// null, pending, faulted or cancelled task.
    /// </summary>
    public static T Ready<T>(Task<T> t) where T : class { return t != null && t.Status == TaskStatus.RanToCompletion ? t.Result : null; }
    /// <summary>
    /// Reads sample i as little-endian signed 16-bit at byte offset 2·i.
    /// </summary>
    static int Sample(byte[] pcm, int i) { i *= 2; return (short)(pcm[i] | (pcm[i + 1] << 8)); }
    public static object Traits(byte[] pcm)
    {
        // Fewer than 6400 bytes (3200 samples, 0.2 s at 16 kHz) yields null.
        if (pcm == null || pcm.Length < 6400) return null;
        // Each 640-byte chunk holds 320 samples, which is 20 ms; a trailing partial chunk is
        // ignored.
        int chunks = pcm.Length / VoiceGate.Bytes; var rms = new double[chunks];
        for (int c = 0; c < chunks; c++)
        {
            double sum = 0;
            for (int j = 0; j < 320; j++) { double x = Sample(pcm, c * 320 + j) / 32768.0; sum += x * x; }
            rms[c] = Math.Sqrt(sum / 320);
        }
        // Loudness threshold is 15% of the loudest frame's RMS, with a floor of 0.006. For
        // example, a peak RMS of 0.1 gives 0.015.
        double threshold = Math.Max(0.006, rms.Max() * 0.15);
        int first = Array.FindIndex(rms, x => x >= threshold), last = Array.FindLastIndex(rms, x => x >= threshold);
        // An all-quiet buffer gives first = -1. Spans shorter than six frames also yield null, so
        // the zeroed buffer in Check returns null.
        if (first < 0 || last - first < 5) return null;
        int run = 0, longest = 0;
        // Counts the longest run of quiet frames between the first and last loud ones. In Check,
        // samples 13001–17499 are silent, so frames 41–53 are quiet and the result is duration_ms
        // 2000 and longest_quiet_gap_ms 260.
        for (int c = first; c <= last; c++) { run = rms[c] < threshold ? run + 1 : 0; longest = Math.Max(longest, run); }
        return new { duration_ms = (last - first + 1) * 20, longest_quiet_gap_ms = longest * 20 };
    }
    public static byte[] Image(byte[] pcm, string ffmpeg, CancellationToken token)
    {
        // Every failure path returns null instead of throwing, and that includes a missing
        // executable, under 640 bytes, cancellation, a timeout, a nonzero exit or an oversize
        // image.
        if (!File.Exists(ffmpeg) || pcm == null || pcm.Length < VoiceGate.Bytes || token.IsCancellationRequested) return null;
        string stem = Path.Combine(Path.GetTempPath(), "muse-waveform-" + Guid.NewGuid().ToString("N"));
        string bmp = stem + ".bmp", webp = stem + ".webp";
        try
        {
            using (var bitmap = new Bitmap(384, 100, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var axis = new Pen(Color.FromArgb(79, 94, 124)))
            using (var wave = new Pen(Color.FromArgb(109, 212, 231)))
            using (var font = new Font("Segoe UI", 8))
            {
                graphics.Clear(Color.FromArgb(18, 24, 35));
                // step sets how many samples each of the 352 columns covers. For 32000 samples,
                // step is 90, so samples past 31680 are not drawn. peak starts at 1 so the scaling
                // never divides by zero.
                int count = pcm.Length / 2, step = Math.Max(1, count / 352), peak = 1;
                for (int i = 0; i < count; i++) peak = Math.Max(peak, Math.Abs(Sample(pcm, i)));
                graphics.DrawLine(axis, 12, 51, 370, 51); graphics.DrawLine(axis, 12, 84, 370, 84);
                graphics.DrawString("WAVEFORM  |  relative level", font, Brushes.White, 10, 1);
                graphics.DrawString("0 s", font, Brushes.LightGray, 12, 85);
                // The duration label assumes 16000 samples per second.
                graphics.DrawString((count / 16000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s", font, Brushes.LightGray, 326, 85);
                for (int x = 0; x < 352; x++)
                {
                    int low = 0, high = 0;
                    // Each column draws its sample minimum to maximum, scaled so that the peak
                    // reaches 29 pixels from the centre line at y 51. A column of silence draws
                    // nothing.
                    for (int i = x * step; i < Math.Min((x + 1) * step, count); i++) { int v = Sample(pcm, i); low = Math.Min(low, v); high = Math.Max(high, v); }
                    if (low != 0 || high != 0) graphics.DrawLine(wave, 14 + x, 51 - high * 29 / peak, 14 + x, 51 - low * 29 / peak);
                }
                bitmap.Save(bmp, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            // Tries narrower widths in turn until the WebP fits within ImageLimit. Each attempt
            // overwrites the same output file.
            foreach (int width in new[] { 384, 288, 208, 160 })
            {
                if (token.IsCancellationRequested) return null;
                using (var process = Process.Start(new ProcessStartInfo(ffmpeg, "-y -nostdin -loglevel error -i \"" + bmp + "\" -vf scale=" + width + ":-1 -frames:v 1 -c:v libwebp -quality 25 -compression_level 3 \"" + webp + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (process == null) return null;
                    // Polling every 25 ms lets cancellation stop the converter quickly. Each
                    // attempt is killed after 1.2 s.
                    var clock = Stopwatch.StartNew();
                    while (!process.WaitForExit(25))
                    {
                        if (token.IsCancellationRequested || clock.ElapsedMilliseconds >= 1200)
                        {
                            try { process.Kill(); } catch (InvalidOperationException) { }
                            process.WaitForExit(500); return null;
                        }
                    }
                    if (process.ExitCode != 0) return null;
                }
                var info = new FileInfo(webp);
                // Returns the first attempt that fits; if none fits, the loop ends with null.
                if (info.Exists && info.Length <= ImageLimit) return File.ReadAllBytes(webp);
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is ExternalException) { return null; }
        finally { foreach (string p in new[] { bmp, webp }) try { File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    public static void Check(string ffmpeg)
    {
        byte[] pcm = new byte[64000];
        // Two seconds of 16 kHz sine at amplitude 7000, with a silent stretch in the middle.
        for (int i = 0; i < pcm.Length / 2; i++) { short value = i > 13000 && i < 17500 ? (short)0 : (short)(Math.Sin(i * 0.08) * 7000); pcm[2 * i] = (byte)value; pcm[2 * i + 1] = (byte)(value >> 8); }
        var clock = Stopwatch.StartNew(); byte[] webp = Image(pcm, ffmpeg, CancellationToken.None); object traits = Traits(pcm);
        // Checks the RIFF and WEBP header bytes, the size cap, that traits are present, and that a
        // silent buffer yields no traits.
        if (webp == null || webp.Length > ImageLimit || Encoding.ASCII.GetString(webp, 0, 4) != "RIFF" || Encoding.ASCII.GetString(webp, 8, 4) != "WEBP" || traits == null || Traits(new byte[32000]) != null) throw new Exception("waveform or traits");
        string id = Guid.NewGuid().ToString("N"); var body = Wire.Obj(Wire.VoiceBody(id, "テスト", DateTimeOffset.UtcNow, traits, webp, false, false));
        // With these arguments the body must carry voice_waveform and want_correction_feedback
        // true, and it must omit voice_waveform when no image is given.
        if (Wire.Get(body, "voice_waveform") == null || !Equals(Wire.Get(body, "want_correction_feedback"), true) || Wire.Get(Wire.Obj(Wire.VoiceBody(id, "テスト", DateTimeOffset.UtcNow, traits, null, false, false)), "voice_waveform") != null) throw new Exception("waveform switch");
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "voice-extras-test-result.txt"), "WEBP_BYTES=" + webp.Length + "; IMAGE_AND_TRAITS_MS=" + clock.ElapsedMilliseconds + "; " + Wire.Encode(traits));
    }
}
sealed class Correction
{
    public string Before { get; set; }
    public string After { get; set; }
    /// <summary>
    /// Accepts 1–80 characters with no control characters and at least one letter or digit.
    /// </summary>
    static bool Valid(string s) { return !string.IsNullOrWhiteSpace(s) && s.Length <= 80 && s.All(x => !char.IsControl(x)) && s.Any(char.IsLetterOrDigit); }
    /// <summary>
    /// Both sides are trimmed; an invalid side or an identical pair yields null.
    /// </summary>
    static Correction Make(string a, string b) { a = (a ?? "").Trim(); b = (b ?? "").Trim(); return Valid(a) && Valid(b) && a != b ? new Correction { Before = a, After = b } : null; }
    /// <summary>
    /// Reads the lowercase key first and falls back to the capitalised one.
    /// </summary>
    static string Text(IDictionary<string, object> d, string a, string b) { string text = Wire.Str(d, a); return text.Length > 0 ? text : Wire.Str(d, b); }
    /// <summary>
    /// Lazy. A null list or one over 100 rows yields nothing, and invalid rows are skipped
    /// silently.
    /// </summary>
    static IEnumerable<Correction> Entries(IList rows)
    {
        if (rows != null && rows.Count <= 100) foreach (object row in rows)
        {
            var d = row as IDictionary<string, object>;
            var c = Make(Text(d, "before", "Before"), Text(d, "after", "After"));
            if (c != null) yield return c;
        }
    }
    public static Correction[] ReadFile(string path)
    {
        // Files over 64 KiB are rejected before being read.
        if (new FileInfo(path).Length > 65536L) throw new InvalidDataException("file size");
        string raw = File.ReadAllText(path);
        // A bare JSON array is wrapped so it parses as a corrections object.
        if (raw.TrimStart().StartsWith("[")) raw = "{\"corrections\":" + raw + "}";
        var rows = Wire.Get(Wire.Obj(raw), "corrections") as IList;
        if (rows == null || rows.Count > 100) throw new InvalidDataException("correction format");
        var items = Entries(rows).ToArray();
        // An empty list returns an empty array, but a non-empty list with no usable row is an
        // error.
        if (rows.Count > 0 && items.Length == 0) throw new InvalidDataException("no valid entries");
        return items;
    }
    /// <summary>
    /// Works in two passes. The first records request text by id from incoming voice_request
    /// messages that ask for feedback and collects outgoing voice_correction messages. The second
    /// keeps the pairs whose Before appears literally in the matching request's text.
    /// </summary>
    public static Correction[] FromShelf(IDictionary<string, object> shelf)
    {
        IList raw = Wire.Get(shelf, "items") as IList;
        if (raw == null || raw.Count > 500) return new Correction[0];
        var requests = new Dictionary<string, string>(StringComparer.Ordinal);
        var received = new List<IDictionary<string, object>>();
        foreach (object possible in raw)
        {
            var item = possible as IDictionary<string, object>;
            string dir = Wire.Str(item, "dir"), body = Wire.Str(item, "body");
            // Bodies that are empty or over 8000 characters are skipped, as are bodies that fail
            // to parse.
            if (body.Length < 1 || body.Length > 8000) continue;
            IDictionary<string, object> shape;
            try { shape = Wire.Obj(body); } catch (InvalidDataException) { continue; }
            string id = Wire.Str(shape, "id");
            // Requires the expected protocol and an id of 32 lowercase hex characters, the Guid
            // "N" format.
            if (Wire.Str(shape, "protocol") != "muse.voice.knock.v1" || id.Length != 32 || id.Any(x => !"0123456789abcdef".Contains(x))) continue;
            string kind = Wire.Str(shape, "kind");
            // A later request with the same id replaces the earlier text.
            if (dir == "in" && kind == "voice_request" && Equals(Wire.Get(shape, "want_correction_feedback"), true)) requests[id] = Wire.Str(shape, "text");
            if (dir == "out" && kind == "voice_correction") received.Add(shape);
        }
        var result = new List<Correction>();
        foreach (var shape in received)
        {
            string body;
            if (!requests.TryGetValue(Wire.Str(shape, "id"), out body)) continue;
            foreach (Correction pair in Entries(Wire.Get(shape, "corrections") as IList))
                if (body.IndexOf(pair.Before, StringComparison.Ordinal) >= 0 && !result.Any(c => c.Before == pair.Before && c.After == pair.After)) result.Add(pair);
        }
        return result.Take(100).ToArray();
    }
    public static void Check()
    {
        string a = Guid.NewGuid().ToString("N"), b = Guid.NewGuid().ToString("N");
        var items = FromShelf(Wire.Obj(Wire.Encode(new { items = new[] {
            new { dir = "in", body = Wire.VoiceBody(a, "ルナナに聞いて", DateTimeOffset.UtcNow, null, null, false, false) },
            new { dir = "out", body = Wire.Encode(new { protocol = "muse.voice.knock.v1", id = a, kind = "voice_correction", corrections = new[] { new { before = "ルナナ", after = "ルルナ" }, new { before = "関係ない語", after = "除外" } } }) },
            new { dir = "out", body = Wire.Encode(new { protocol = "muse.voice.knock.v1", id = b, kind = "voice_correction", corrections = new[] { new { before = "ルナナ", after = "誤り" } } }) }
        } })));
        // Id a's "ルナナ"→"ルルナ" is kept; "関係ない語" is dropped because it is absent from the request; id
        // b's pair is dropped because b has no request. The Apply call confirms that an empty
        // lexicon leaves the text unchanged.
        if (items.Length != 1 || items[0].After != "ルルナ" || SpeechWord.Apply("ルナナに聞いて", new SpeechWord[0]) != "ルナナに聞いて") throw new Exception("corrections inbox changed live dictionary");
    }
}
