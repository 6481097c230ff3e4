/*
 * Holds one enrolled speaker: a unit-length 512-value voice vector, an acceptance threshold, the
 * capture device name and an optional 96000-byte reference clip. Create averages the seven sample
 * vectors and derives the threshold from how well they agree. Save encrypts the Wire-encoded
 * profile for the current Windows user and swaps it in through a temp file. Read reverses this and
 * rejects any profile whose model tag, vector length, threshold or clip length is off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
internal sealed class SpeakerProfile {
 internal const string Model = "3dspeaker-eres2net-base-200k-v1";
 /// <summary>
 /// Extra entropy given to both Protect and Unprotect, so data encrypted with any other value fails
 /// to decrypt.
 /// </summary>
 static readonly byte[] Scope = Encoding.ASCII.GetBytes("Uchinoko.Voice.Speaker.v1");
 internal string Device; internal double[] Vector; internal double Threshold; internal byte[] Reference;
 public static SpeakerProfile Read(string path) {
  if (!File.Exists(path)) return null;
  if (new FileInfo(path).Length > 256000L) throw new InvalidDataException("speaker profile size");
  var o = Wire.Obj(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Scope, DataProtectionScope.CurrentUser)));
  var v = VectorOf(Wire.Get(o, "vector"));
  var t = Convert.ToDouble(Wire.Get(o, "threshold"), CultureInfo.InvariantCulture);
  // NaN fails every comparison, so it needs its own test to be rejected.
  if (Wire.Str(o, "model") != Model || v.Length != 512 || t < .25 || t > .8 || double.IsNaN(t)) throw new InvalidDataException("speaker profile does not match");
  var r = Wire.Str(o, "reference_pcm"); var pcm = r.Length == 0 ? null : Convert.FromBase64String(r);
  if (pcm != null && pcm.Length != 96000) throw new InvalidDataException("reference length");
  return new SpeakerProfile { Device = Wire.Str(o, "device"), Vector = v, Threshold = t, Reference = pcm };
 }
 public void Save(string path) {
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  var data = Wire.Encode(new { model = Model, device = Device, threshold = Threshold, vector = Vector, reference_pcm = Reference == null ? "" : Convert.ToBase64String(Reference) });
  var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(data), Scope, DataProtectionScope.CurrentUser);
  var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
  try {
   // CreateNew with a random name never overwrites anything, and Flush(true) pushes the bytes to
   // disk before the swap, so an interrupted save leaves the old profile or the new one.
   using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(protectedData, 0, protectedData.Length); f.Flush(true); }
   if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
  } finally { if (File.Exists(temp)) File.Delete(temp); }
 }
 public static double[] VectorOf(object o) {
  var l = o as IList; if (l == null || l.Count != 512) throw new InvalidDataException("speaker vector");
  var v = new double[l.Count];
  for (int i = 0; i < v.Length; i++) v[i] = Convert.ToDouble(l[i], CultureInfo.InvariantCulture);
  return Unit(v);
 }
 static double[] Unit(double[] v) {
  var n = Math.Sqrt(v.Sum(t => t * t));
  if (n <= 0 || double.IsNaN(n) || double.IsInfinity(n)) throw new InvalidDataException("speaker vector");
  return v.Select(x => x / n).ToArray();
 }
 /// <summary>
 /// This is cosine similarity only because every caller passes unit vectors; the loop length comes
 /// from a.
 /// </summary>
 internal static double Similarity(double[] a, double[] b) {
  double s = 0;
  for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
  return s;
 }
 public static SpeakerProfile Create(IList<double[]> parts, string device) {
  if (parts.Count != 7) throw new IOException("音声を7回登録してください。");
  var sum = new double[512]; foreach (var p in parts) for (int i = 0; i < sum.Length; i++) sum[i] += p[i];
  sum = Unit(sum); double d = 1;
  // Leave-one-out agreement: each sample is compared with the normalized sum of the other six, and
  // d keeps the worst score.
  for (int i = 0; i < parts.Count; i++) {
   var other = new double[512];
   for (int j = 0; j < parts.Count; j++) if (j != i) for (int k = 0; k < 512; k++) other[k] += parts[j][k];
   d = Math.Min(d, Similarity(parts[i], Unit(other)));
  }
  if (d < .35) throw new IOException("声のサンプルが揃いませんでした。静かな場所で取り直してください。");
  // The threshold sits .15 below the worst agreement, clamped to .3–.55: d = .62 gives .47, d =
  // .40 gives .30 and d = .80 gives .55.
  return new SpeakerProfile { Device = device, Vector = sum, Threshold = Math.Max(.3, Math.Min(.55, d - .15)) };
 }
}
