/*
 * A dialog that records seven read-aloud samples, one per fixed sentence, turns each into a voice
 * vector through the worker, and saves a profile once all seven exist. StartSample opens the
 * microphone and starts a 20 ms timer. On each tick, Read drains audio into a buffer; after five
 * seconds it closes the input, sends the PCM for embedding and cuts a three-second reference clip.
 * AcceptSample stores the result in its slot. RefreshSlots and ShowSample rebuild the list and
 * button states from the vectors array, so a failed retake keeps the previous sample.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
internal sealed class VoiceEnrollment : Form {
 readonly SpeakerWorker worker; readonly InputChoice device; readonly string path; readonly int micGain; PcmInput input; readonly List<byte> audio=new List<byte>();
 /// <summary>
 /// Indexed by slot: a slot counts as recorded when its vector is set, and its clip and clip score
 /// are set together with it.
 /// </summary>
 readonly double[][] vectors=new double[7][]; readonly byte[][] references=new byte[7][]; readonly double[] referenceScores=new double[7];
 readonly Label info=new Label{Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter}; readonly AudioPlot plot=new AudioPlot();
 readonly ComboBox slots=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="録音するサンプル"};
 readonly Button sample=new Button{Text="このサンプルを録る",AutoSize=true}, save=new Button{Text="登録して有効にする",AutoSize=true,Enabled=false}; readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=20};
 int recordingSlot=-1;
 bool processing, closed;
 DateTime started, arrival;
 /// <summary>
 /// Set while RefreshSlots rebuilds the list, so the SelectedIndexChanged handler doesn't redraw
 /// halfway through.
 /// </summary>
 bool updating;
 readonly CancellationTokenSource life=new CancellationTokenSource();
 readonly string[] lines=new[]{"今日はのんびり話します。よろしくお願いします。","この部屋から外の空を見ています。","いま、声の確認をしています。","夕方には少し散歩に行こうと思います。","窓を開けると風の音が聞こえます。","いつもどおりの声で話しています。","これが最後の音声サンプルです。"};
 public VoiceEnrollment(SpeakerWorker worker, InputChoice device, string path, int micGain = 100, string legacyPath = null) {
  this.worker = worker; this.device = device; this.path = path; this.micGain = micGain;
  Text="自分の声を登録"; ClientSize=new Size(680,460); MinimumSize=new Size(640,430);
  AutoScaleMode=AutoScaleMode.Dpi; Font=new Font("Yu Gothic UI",10);
  Padding=new Padding(14);
  BackColor=Color.FromArgb(19,24,39); ForeColor=Color.FromArgb(235,240,250);
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5};
  root.RowStyles.Add(new RowStyle(SizeType.Absolute,54)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,38)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,78)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
  var head=new Label{Text="1本ずつ録音し、録り直せます。分離用に録音の一部（3秒）をこのPCに暗号化して保存します。録音は外部に送りません。",Dock=DockStyle.Fill};
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
  var remove=new Button{Text="登録を削除",AutoSize=true,Enabled=File.Exists(path)||(legacyPath!=null&&File.Exists(legacyPath))};
  var close=new Button{Text="閉じる",AutoSize=true};
  foreach(var b in new[]{sample,save,remove,close}){b.MinimumSize=new Size(0,34);b.FlatStyle=FlatStyle.Flat;b.BackColor=Color.FromArgb(40,53,77);b.ForeColor=ForeColor;}
  buttons.Controls.AddRange(new Control[]{sample,save,remove,close});
  root.Controls.Add(head,0,0);root.Controls.Add(slots,0,1);root.Controls.Add(plot,0,2);root.Controls.Add(info,0,3);root.Controls.Add(buttons,0,4);Controls.Add(root);
  close.Click+=(s,e)=>Close(); sample.Click+=(s,e)=>StartSample(); timer.Tick+=async(s,e)=>await Read();
  slots.SelectedIndexChanged+=(s,e)=>{if(!updating)ShowSample("");};
  save.Click+=(s,e)=>{
   if(!save.Enabled) return;
   try {
    var p=SpeakerProfile.Create(vectors,device.Name);
    // Uses the clip with the highest BestReference score; on a tie IndexOf takes the first slot.
    int best=Array.IndexOf(referenceScores,referenceScores.Max());
    p.Reference=references[best];
    if(p.Reference==null) throw new IOException("分離用の声が短すぎます。文をゆっくり読んで録り直してください。");
    p.Save(path); DialogResult=DialogResult.OK; Close();
   } catch(Exception ex) { ShowSample(ex is IOException ? ex.Message : "登録を保存できませんでした。"); }
  };
  remove.Click+=(s,e)=>{
   if(processing || input != null) return;
   if(MessageBox.Show(this,"このPCに保存された話者の登録を削除しますか？","登録を削除",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
   try { File.Delete(path); if(legacyPath!=null)File.Delete(legacyPath); remove.Enabled=false; DialogResult=DialogResult.OK; Close(); }
   catch(IOException) { ShowSample("削除できませんでした。"); }
  };
  // Cancels any pending embed and zeroes the buffered audio and stored clips so they don't outlive
  // the dialog.
  FormClosed+=(s,e)=>{closed=true;life.Cancel();CloseInput();timer.Dispose();audio.Clear();Array.Clear(vectors,0,vectors.Length);foreach(var r in references)if(r!=null)Array.Clear(r,0,r.Length);Array.Clear(references,0,references.Length);};
  RefreshSlots(0);
  plot.SetState("マイク OFF",false);
 }
 void RefreshSlots(int index) {
  updating=true; slots.BeginUpdate();
  try {
   slots.Items.Clear();
   for(int i=0;i<lines.Length;i++) slots.Items.Add((i+1)+" / 7  "+(vectors[i]==null?"未収録":"収録済み"));
   slots.SelectedIndex=index;
  } finally { slots.EndUpdate(); updating=false; }
  ShowSample("");
 }
 void ShowSample(string warning) {
  int i=slots.SelectedIndex;
  if(i<0) return;
  int n=vectors.Count(v=>v!=null); bool busy=processing||input!=null;
  slots.Enabled=sample.Enabled=!busy;
  save.Enabled=!busy&&n==vectors.Length;
  sample.Text=vectors[i]==null?"このサンプルを録る":"このサンプルを録り直す";
  info.Text=(string.IsNullOrEmpty(warning)?"":warning+"\n")+n+"/7 収録済み　「"+lines[i]+"」";
 }
 void StartSample() {
  if(processing||input!=null||slots.SelectedIndex<0)return;
  recordingSlot=slots.SelectedIndex;
  audio.Clear();
  try { input=new PcmInput(device.Id); started=arrival=DateTime.UtcNow; ShowSample(""); plot.SetState("収録中（5秒）",true); timer.Start(); }
  catch(IOException ex) { recordingSlot=-1; ShowSample(ex.Message); }
 }
 void AcceptSample(int index,double[] voice) {
  bool wasEmpty=vectors[index]==null;
  vectors[index]=voice;
  // A newly filled slot moves the selection to the next empty slot, wrapping to the start: filling
  // slot 6 while slot 2 is empty selects 2. A retake of a filled slot stays put.
  int next=wasEmpty?Array.FindIndex(vectors,index+1,v=>v==null):-1;
  if(wasEmpty&&next<0)next=Array.FindIndex(vectors,v=>v==null);
  RefreshSlots(next<0?index:next);
 }
 void CloseInput(){timer.Stop();if(input!=null){input.Dispose();input=null;}}
 async Task Read() {
  if(input==null)return;
  string warning="";
  try {
   // Reads up to 12 chunks per tick. The buffer is capped at 160000 bytes, five seconds at the
   // 32000 bytes per second implied by a 96000-byte three-second clip.
   for(int n=0;n<12;n++) { var d=input.Read(); if(d==null)break; arrival=DateTime.UtcNow; Dialogue.ScalePcm(d,micGain); plot.Feed(d); if(audio.Count<160000)audio.AddRange(d); }
   // No chunk arriving for two seconds counts as a lost input.
   if(DateTime.UtcNow-arrival>TimeSpan.FromSeconds(2))throw new IOException("入力が途切れました。");
   // Before five seconds have passed the tick returns with the input still open, so the finally
   // block leaves the state untouched.
   if(DateTime.UtcNow-started<TimeSpan.FromSeconds(5))return;
   int index=recordingSlot; CloseInput(); processing=true; ShowSample(""); plot.SetState("声の特徴を確認中 / マイク OFF",false);
   var pcm=audio.ToArray(); audio.Clear();
   var r=await Task.Run(()=>worker.Call(new{op="embed",pcm=Convert.ToBase64String(pcm)},life.Token),life.Token);
   // The dialog may have closed during the await, and its arrays have already been cleared.
   if(closed)return;
   if(Equals(Wire.Get(r,"ok"),true)) {
    var v=SpeakerProfile.VectorOf(Wire.Get(r,"vector"));
    double observation;
    var reference=BestReference(pcm,out observation);
    // A sample with a valid vector but no usable clip is still rejected, since saving needs a
    // clip.
    if(reference!=null){if(references[index]!=null)Array.Clear(references[index],0,references[index].Length); references[index]=reference; referenceScores[index]=observation; AcceptSample(index,v);} else warning="本人の声を十分に録れませんでした。少しゆっくり読んで録り直してください。";
   } else warning="声が短いか入力を確認できません。取り直してください。";
  }
  catch(Exception) { CloseInput(); warning="音声を確認できません。入力と音量を確認してください。"; }
  finally { if(input==null&&!closed) { recordingSlot=-1;processing=false;audio.Clear(); ShowSample(warning); plot.SetState("マイク OFF",false); } }
 }
 /// <summary>
 /// Slides a 96000-byte window (48000 little-endian 16-bit samples) in 640-byte steps, so each
 /// window holds 150 frames of 320 samples. A frame is voiced when its mean square exceeds 40000,
 /// that is an RMS above 200. A window is skipped if it has fewer than 48 voiced frames or more
 /// than 480 samples beyond ±32000. Each remaining window scores voiced frames times window RMS,
 /// and the highest score wins. Returns null when no window qualifies, including input shorter than
 /// 96000 bytes.
 /// </summary>
 static byte[] BestReference(byte[] pcm,out double best) {
  best=0; int start=-1;
  for(int offset=0;offset+96000<=pcm.Length;offset+=VoiceGate.Bytes) {
   double total=0; int voiced=0,clipped=0;
   for(int i=offset;i<offset+96000;i+=VoiceGate.Bytes){double e=0;for(int j=i;j<i+VoiceGate.Bytes;j+=2){int v=(short)(pcm[j]|(pcm[j+1]<<8));e+=v*(double)v;if(Math.Abs(v)>32000)clipped++;} if(e/320>40000)voiced++;total+=e;}
   if(voiced<48||clipped>480)continue;
   double score=voiced*Math.Sqrt(total/48000);
   if(score>best){best=score;start=offset;}
  }
  if(start<0)return null;
  var r=new byte[96000];Buffer.BlockCopy(pcm,start,r,0,r.Length);return r;
 }
 /// <summary>
 /// Self-check with no worker or device. It fills all slots, then simulates a failed retake and a
 /// successful one on slot 2. It throws if the selection, the save button or any other slot
 /// changes. The final DrawToBitmap exercises layout and painting.
 /// </summary>
 internal static void VerifyRetake() {
  using (var form=new VoiceEnrollment(null,null,Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")))) {
   var sample=new double[512];sample[0]=1;
   if(form.slots.Items.Count!=7||form.slots.SelectedIndex!=0||form.save.Enabled)throw new Exception("initial");
   for(int i=0;i<7;i++)form.AcceptSample(i,sample);
   if(!form.save.Enabled)throw new Exception("all samples");
   var replacement=(double[])sample.Clone();
   form.slots.SelectedIndex=2;form.ShowSample("mock failed retake");
   if(form.vectors[2]!=sample||!form.save.Enabled)throw new Exception("failure preserves previous sample");
   form.AcceptSample(2,replacement);
   if(form.slots.SelectedIndex!=2||form.vectors[2]!=replacement||!form.save.Enabled||form.vectors.Where((_,i)=>i!=2).Any(v=>v!=sample))throw new Exception("replaces only selected sample");
   form.PerformLayout();
   using (var image=new Bitmap(form.Width,form.Height)) form.DrawToBitmap(image,new Rectangle(0,0,form.Width,form.Height));
  }
 }
}
