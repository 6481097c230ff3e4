/*
 * Keeps one long-lived helper process in the speaker folder and exchanges one JSON line per call.
 * Call writes a request to stdin and waits up to seven seconds for a single reply line on stdout.
 * The lock serializes calls so replies can't be paired with the wrong request. The process starts
 * lazily on first use or after it has exited, and any failure kills it so the next call starts
 * fresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
internal sealed class SpeakerWorker : IDisposable {
 readonly object gate = new object();
 readonly string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "speaker");
 Process proc; bool disposed;
 public bool Installed { get { return File.Exists(Path.Combine(dir, ".venv\\Scripts\\python.exe")) && File.Exists(Path.Combine(dir, "speaker_worker.py")) && File.Exists(Path.Combine(dir, "speaker.onnx")); } }
 public bool IsolationInstalled { get { return Installed && File.Exists(Path.Combine(dir, "voxlock_enroll.onnx")) && File.Exists(Path.Combine(dir, "voxlock_chunk_int8.onnx")); } }
 void Stop() { if (proc == null) return; try { if (!proc.HasExited) proc.Kill(); } catch (InvalidOperationException) { } finally { proc.Dispose(); proc = null; } }
 public IDictionary<string, object> Call(object request, CancellationToken ct) {
  lock (gate) {
   if (disposed) throw new ObjectDisposedException("speaker");
   ct.ThrowIfCancellationRequested();
   if (!Installed) throw new IOException("話者照合の追加コンポーネントがありません。");
   // On any failure below the process is stopped, so a late reply to this request is never read as
   // the answer to the next one.
   try {
    if (proc == null || proc.HasExited) {
     Stop();
     proc = Process.Start(new ProcessStartInfo(Path.Combine(dir, ".venv\\Scripts\\python.exe"), "-u speaker_worker.py speaker.onnx") { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
     if (proc == null) throw new IOException("話者照合を開始できません。");
     // Stderr is drained and discarded so a full error pipe can't stall the helper.
     proc.ErrorDataReceived += (s, e) => { };
     proc.BeginErrorReadLine();
    }
    proc.StandardInput.WriteLine(Wire.Encode(request));
    proc.StandardInput.Flush();
    var read = proc.StandardOutput.ReadLineAsync();
    // Wait also throws OperationCanceledException when ct is cancelled.
    if (!read.Wait(7000, ct)) throw new IOException("話者照合が時間切れになりました。");
    string line = read.Result;
    if (string.IsNullOrEmpty(line) || line.Length > 256000) throw new IOException("話者照合の応答がありません。");
    var r = Wire.Obj(line);
    if (r == null) throw new IOException("話者照合の応答が不正です。");
    return r;
   } catch { Stop(); throw; }
  }
 }
 public void Dispose() { lock (gate) { disposed = true; Stop(); } }
}
