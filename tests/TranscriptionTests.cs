// Transcription and the vocabulary: the --transcribe-test and --lexicon-test switches through
// stubs/start, a turn transcribed through each whisper stand-in, the 単語登録 editor driven in the
// window, and the rules they rest on (SpeechWord.Apply and Valid, Correction.ReadFile).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class TranscriptionTests {
    /// <summary>
    /// Refused is the whole box text that Message returns, title and message joined by a colon and
    /// a space.
    /// </summary>
    const string Refused = "単語登録: 正しい表記と、読みか誤変換を入力してください。同じ読みや誤変換から異なる表記には直せません（最大100件、各80文字）。";

    static int Switch(params string[] args) {
        string output;
        // Muse and Irodori are switched off, and each run gets a fresh home folder of its own.
        var env = new Dictionary<string, string> { { "MUSE", "off" }, { "IRODORI", "off" }, { "UCHINOKO_HOME", Path.Combine(Ui.Temp(), "Muse") } };
        return Ui.Start(out output, env, args);
    }

    [Theory]
    [InlineData(0, "ggml-small-q5_1.bin", "ffmpeg.exe", "how are you")]
    [InlineData(4, "ggml-small-q5_1.bin", "ffmpeg.exe", "goodbye")]
    [InlineData(5, "missing-model.bin", "ffmpeg.exe", "how")]
    [InlineData(5, "ggml-small-q5_1.bin", "missing-ffmpeg.exe", "how")]
    public void TranscribeTestSwitch(int code, string model, string tool, string text) {
        // The expected codes are 0 when the transcript matches, 4 when it does not, and 5 when the
        // model or ffmpeg path is missing.
        Assert.Equal(code, Switch("--transcribe-test", Ui.Speech("how are you"), Path.Combine(Ui.App, model), Path.Combine(Ui.App, tool), text));
    }

    [Theory]
    [InlineData(0, "Luluna", "how", "Luluna are you")]
    [InlineData(4, "Luluna", "ho", "Luluna")]
    [InlineData(4, "how", "are", "how")]
    public void LexiconTestSwitch(int code, string word, string alias, string expected) {
        // The alias how becomes Luluna and gives 0, while an alias that is only part of a word, or
        // a phrase that does not match, gives 4.
        Assert.Equal(code, Switch("--lexicon-test", Ui.Speech("how are you"), Path.Combine(Ui.App, "ggml-small-q5_1.bin"), Path.Combine(Ui.App, "ffmpeg.exe"), word, alias, expected));
    }

    /// <summary>
    /// Runs one turn on the WAV's samples; with no Muse profile it stops after the transcript is shown.
    /// </summary>
    static async Task<string> Turn(Dialogue window, string wav) {
        // The 44-byte WAV header is skipped so that only the samples reach RunTurn.
        await (Task)Ui.Call(window, "RunTurn", File.ReadAllBytes(wav).Skip(44).ToArray());
        return Ui.Get<Label>(window, "last").Text;
    }

    [Fact]
    public void TurnTranscribesWithFfmpegOrOnlyWhisperCli() {
        WindowTests.Home();
        // A settings file beside the exe can name another whisper-cli, which the second window
        // below picks up.
        string wav = Ui.Speech("how are you"), settings = Path.Combine(Ui.App, "dialogue.settings.json");
        string cli = Path.Combine(Ui.Temp(), "whisper-cli.exe");
        // The wrapper touches a file named after itself and then runs the real whisper-cli with
        // the same arguments, so the .ran file proves it was used.
        File.WriteAllText(cli, "#!/bin/sh\ntouch \"$0.ran\"\nexec \"" + Path.Combine(Ui.App, "whisper-cli.exe") + "\" \"$@\"\n");
        Ui.Exec("chmod", "+x \"" + cli + "\"");
        Ui.Run(async () => {
            using (var window = new Dialogue()) Assert.Equal("あなた： how are you", await Turn(window, wav));
            File.WriteAllText(settings, Wire.Encode(new { whisper_exe = cli }));
            try { using (var window = new Dialogue()) Assert.Equal("あなた： how are you", await Turn(window, wav)); }
            finally { File.Delete(settings); }
        }, 120);
        Assert.True(File.Exists(cli + ".ran"));
    }

    /// <summary>
    /// Clicks the button from the message queue and returns the modal form it opens.
    /// </summary>
    static async Task<Form> Opened(Button button) {
        // Forms open before the click are noted so the one it opens can be told apart.
        var before = Application.OpenForms.Cast<Form>().ToList();
        Form form = null;
        // BeginInvoke queues the click instead of running it here, so the modal loop it starts
        // does not block this await.
        button.BeginInvoke((Action)button.PerformClick);
        await Ui.Until(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !before.Contains(f))) != null, 60);
        return form;
    }
    static async Task<string> Message(Button button) {
        var box = await Opened(button);
        // msgbox_text is read from the opened box, so the returned string is its title, a colon
        // and its message.
        string text = box.Text + ": " + Ui.Get<string>(box, "msgbox_text");
        box.Close();
        return text;
    }
    static async Task<Form[]> Editor(Dialogue window) {
        window.Show();
        var settings = await Opened(Ui.Find<Button>(window, "音声設定"));
        // The settings dialog is returned first and the 単語登録 editor it opens second.
        return new[] { settings, await Opened(Ui.Find<Button>(settings, "単語登録")) };
    }
    static string[][] Rows(DataGridView grid) {
        // The new-row placeholder is left out, and null cells become empty strings through
        // Convert.ToString.
        return grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).ToArray();
    }

    [Fact]
    public void LexiconEditorRefusesBadRowsAndSavesForNextTurnAndStart() {
        string root = WindowTests.Home(), file = Path.Combine(root, "UchinokoVoiceDialogue", "speech-words.json");
        string wav = Ui.Speech("how are you");
        Ui.Run(async () => {
            using (var window = new Dialogue()) {
                var forms = await Editor(window);
                Form editor = forms[1];
                var grid = Ui.Tree(editor).OfType<DataGridView>().Single();
                Button save = Ui.Find<Button>(editor, "保存");
                // A word with neither reading nor misrecognition must be refused on save.
                grid.Rows.Add("Luluna", "", "");
                Assert.Equal(Refused, await Message(save));
                grid.Rows[0].Cells[2].Value = "how";
                // Two rows turning the same misrecognition how into different words must be
                // refused.
                grid.Rows.Add("Other", "", "how");
                Assert.Equal(Refused, await Message(save));
                // A refused save writes no file.
                Assert.False(File.Exists(file));
                grid.CurrentCell = grid.Rows[1].Cells[0];
                Ui.Find<Button>(editor, "選択行を削除").PerformClick();
                Assert.Equal(new[] { new[] { "Luluna", "", "how" } }, Rows(grid));
                save.PerformClick();
                // A save that passes closes the editor, which shows it was accepted.
                await Ui.Until(() => !editor.Visible);
                forms[0].Close();
                await Ui.Until(() => !forms[0].Visible);
                // The file holds one JSON object in brackets; trimming them leaves the object,
                // whose Word must be Luluna.
                Assert.Equal("Luluna", Wire.Str(Wire.Obj(File.ReadAllText(file).Trim('[', ']')), "Word"));
                // The same window's next turn uses the saved word at once.
                Assert.Equal("あなた： Luluna are you", await Turn(window, wav));
            }
            using (var next = new Dialogue()) {
                var forms = await Editor(next);
                // A new window reloads the saved row into the editor.
                Assert.Equal(new[] { new[] { "Luluna", "", "how" } }, Rows(Ui.Tree(forms[1]).OfType<DataGridView>().Single()));
                forms[1].Close(); forms[0].Close();
            }
        }, 120);
    }

    [Fact]
    public void CorrectionFileStagesItsPairsOrShowsItsMessage() {
        WindowTests.Home();
        string dir = Ui.Temp(), wrapped = Path.Combine(dir, "wrapped.json"), bare = Path.Combine(dir, "bare.json"), broken = Path.Combine(dir, "broken.json");
        // The wrapped file holds two pairs, but ルナナ already has a row, so only one is expected to
        // be added.
        File.WriteAllText(wrapped, "{\"corrections\": [{\"before\": \"ルナナ\", \"after\": \"Luluna\"}, {\"before\": \"みゅー\", \"after\": \"Muse\"}]}");
        File.WriteAllText(bare, "[{\"before\": \"ほげ\", \"after\": \"Hoge\"}]");
        File.WriteAllText(broken, "{\"corrections\": ");
        var shown = new List<string>();
        // Mono's file dialog opens on the desktop folder and refuses every name where it is missing.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Ui.Run(async () => {
            using (var window = new Dialogue()) {
                var forms = await Editor(window);
                Form editor = forms[1];
                var grid = Ui.Tree(editor).OfType<DataGridView>().Single();
                grid.Rows.Add("Luluna", "", "ルナナ");
                foreach (string path in new[] { wrapped, bare, broken }) {
                    var chooser = await Opened(Ui.Find<Button>(editor, "修正ファイルを開く"));
                    var dialog = Ui.Get<FileDialog>(chooser, "owner");
                    // The file name box and open button are private fields of Mono's FileDialog,
                    // reached through reflection.
                    Func<string, object> part = name => typeof(FileDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                    ((ComboBox)part("fileNameComboBox")).Text = path;
                    shown.Add(await Message((Button)part("openSaveButton")));
                }
                // The rows come in file order after the existing one: Muse from wrapped, then Hoge
                // from bare.
                Assert.Equal(new[] { new[] { "Luluna", "", "ルナナ" }, new[] { "Muse", "", "みゅー" }, new[] { "Hoge", "", "ほげ" } }, Rows(grid));
                editor.Close(); forms[0].Close();
            }
        }, 120);
        Assert.Equal(new[] {
            "補正登録単語: 1件を編集欄に追加しました。内容を見て「保存」で辞書に反映します。同じ元の語がある候補は追加しません。",
            "補正登録単語: 1件を編集欄に追加しました。内容を見て「保存」で辞書に反映します。同じ元の語がある候補は追加しません。",
            "補正登録単語: 修正ファイルを読み込めません。JSON形式と修正前後の項目を確認してください。" }, shown);
    }

    [Fact]
    public void ApplyKeepsWordBoundariesLongestFormsAndDropsClashes() {
        var words = new[] {
            new SpeechWord { Word = "Luluna", Alias = "lulu" }, new SpeechWord { Word = "Tokyo", Alias = "東京" }, new SpeechWord { Word = "East", Alias = "東" },
            new SpeechWord { Word = "A1", Alias = "same" }, new SpeechWord { Word = "B1", Alias = "same" }, null, new SpeechWord { Word = " ", Alias = "x" } };
        // lulu is replaced only as a whole word of any case; 東京 wins over 東 as the longer form;
        // the aliases shared by A1 and B1 are dropped; a1 and b1 take their words' case.
        Assert.Equal("alulu lulus Luluna! Luluna-chan zTokyoへ East same A1 B1 x", SpeechWord.Apply("alulu lulus LULU! lulu-chan z東京へ 東 same a1 b1 x", words));
        // The full list is refused for its null entry, its blank word and the alias shared by two
        // words.
        Assert.False(SpeechWord.Valid(words));
        Assert.True(SpeechWord.Valid(words.Take(4)));
        // The first entry has only a word, and the second differs from it only in case.
        Assert.False(SpeechWord.Valid(new[] { new SpeechWord { Word = "Luluna" }, new SpeechWord { Word = "luluna", Alias = "lulu" } }));
        // One word may carry both an alias and a reading in separate rows.
        Assert.True(SpeechWord.Valid(new[] { new SpeechWord { Word = "Luluna", Alias = "lulu" }, new SpeechWord { Word = "Luluna", Reading = "LULU" } }));
    }

    [Fact]
    public void CorrectionFileKeepsValidPairsWithinItsLimits() {
        string dir = Ui.Temp();
        int n = 0;
        Func<string, string> file = text => { string path = Path.Combine(dir, ++n + ".json"); File.WriteAllText(path, text); return path; };
        Func<int, string> rows = count => Wire.Encode(Enumerable.Range(0, count).Select(i => new { before = "w" + i, after = "W" + i }));
        // Only the first two pairs are usable: the rest repeat a word, hold a control character,
        // run to 81 characters, hold only dots, lack before, or are not objects.
        var read = Correction.ReadFile(file(Wire.Encode(new object[] {
            new { before = "  ルナナ ", after = "Luluna" }, new { Before = "みゅー", After = "Muse" }, new { before = "same", after = "same" },
            new { before = "a\u0001b", after = "ab" }, new { before = new string('a', 81), after = "b" }, new { before = "・・", after = "x" }, new { after = "only" }, "text" })));
        // Before is trimmed of spaces, and the capitalised Before and After keys are read as well.
        Assert.Equal(new[] { "ルナナ>Luluna", "みゅー>Muse" }, read.Select(c => c.Before + ">" + c.After));
        // 100 pairs inside a corrections wrapper are still accepted.
        Assert.Equal(100, Correction.ReadFile(file("{\"corrections\": " + rows(100) + "}")).Length);
        Assert.Empty(Correction.ReadFile(file("[]")));
        string one = rows(1);
        // 65536 bytes, padding included, are still read; 65537 are refused below.
        Assert.Single(Correction.ReadFile(file(one.PadRight(65536))));
        // 101 pairs, an oversize file, a list with no usable pair, a corrections value that is not
        // a list, another key and cut-off JSON must each be refused.
        foreach (string bad in new[] { rows(101), one.PadRight(65537), "[{\"before\": \"same\", \"after\": \"same\"}]", "{\"corrections\": {}}", "{\"items\": []}", "[{\"before\": " })
            Assert.Throws<InvalidDataException>(() => Correction.ReadFile(file(bad)));
    }
}
