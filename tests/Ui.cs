// Test helpers: run window code on a UI thread with a message loop, reach the program's private
// members, find controls by text, answer modal dialogs, run the program through stubs/start and
// start the stand-ins.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Ui {
    public static readonly string App = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Root = Path.GetFullPath(Path.Combine(App, "..", ".."));
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    static Control host;

    /// <summary>
    /// Runs body on the one UI thread that all window tests share (Mono posts every await of a
    /// Windows Forms context to the thread that first made one), and rethrows its failure.
    /// </summary>
    public static void Run(Func<Task> body, int seconds = 60) {
        lock (typeof(Ui)) {
            if (host == null) {
                var ready = new ManualResetEvent(false);
                var thread = new Thread(() => {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    host = new Control(); host.CreateControl(); ready.Set(); Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start(); ready.WaitOne();
            }
        }
        var done = new TaskCompletionSource<bool>();
        host.BeginInvoke((Action)(async () => {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
            finally { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose(); }
        }));
        if (!done.Task.Wait(seconds * 1000)) throw new TimeoutException("UI test");
    }

    /// <summary>
    /// Waits, pumping messages, until the condition holds.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 20) {
        var clock = Stopwatch.StartNew();
        while (!condition()) {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition");
            await Task.Delay(20);
        }
    }

    public static T Get<T>(object target, string name) {
        var type = target as Type ?? target.GetType();
        var field = type.GetField(name, All);
        if (field != null) return (T)field.GetValue(target is Type ? null : target);
        return (T)type.GetProperty(name, All).GetValue(target is Type ? null : target);
    }
    public static void Set(object target, string name, object value) { target.GetType().GetField(name, All).SetValue(target, value); }
    public static object Call(object target, string name, params object[] args) {
        var type = target as Type ?? target.GetType();
        try { return type.GetMethod(name, All).Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    public static IEnumerable<Control> Tree(Control root) {
        foreach (Control c in root.Controls) { yield return c; foreach (var d in Tree(c)) yield return d; }
    }
    public static T Find<T>(Control root, string text) where T : Control {
        return Tree(root).OfType<T>().First(c => c.Text == text);
    }

    /// <summary>
    /// When a form with this title opens (a modal dialog runs its own loop on this thread), act
    /// is called on it once, from the message queue: Mono fires no timer while a tick handler runs.
    /// </summary>
    public static void OnDialog(string title, Action<Form> act) {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) => {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title && f.Visible);
            if (form == null) return;
            timer.Dispose(); form.BeginInvoke((Action)(() => act(form)));
        };
        timer.Start();
    }

    /// <summary>
    /// Runs stubs/start with the arguments and environment; returns the exit code and output.
    /// </summary>
    public static int Start(out string output, IDictionary<string, string> env, params string[] args) {
        var start = new ProcessStartInfo("/bin/bash", "\"" + Path.Combine(Root, "stubs", "start") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["STUB_LOG"] = Temp();
        if (env != null) foreach (var pair in env) start.EnvironmentVariables[pair.Key] = pair.Value;
        using (var process = Process.Start(start)) {
            var error = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public static string Temp() {
        var path = Path.Combine(Path.GetTempPath(), "uchinoko-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Starts a Python stand-in; the returned process is killed by the caller.
    /// </summary>
    public static Process Stub(string script, string args) {
        return Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", script) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    /// <summary>
    /// Speech made with espeak-ng as a 16-bit mono WAV at the given rate.
    /// </summary>
    public static string Speech(string text, int rate = 16000, string voice = "en") {
        string dir = Temp(), raw = Path.Combine(dir, "raw.wav"), wav = Path.Combine(dir, "speech.wav");
        Exec("espeak-ng", "-v " + voice + " -s 140 -w \"" + raw + "\" \"" + text + "\"");
        Exec("sox", "\"" + raw + "\" -r " + rate + " -c 1 -b 16 \"" + wav + "\"");
        return wav;
    }
    public static void Exec(string file, string args) {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) { p.WaitForExit(); if (p.ExitCode != 0) throw new Exception(file + " " + args); }
    }
}
