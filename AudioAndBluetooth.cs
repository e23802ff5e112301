/*
 * Runs speaker, microphone and Bluetooth discovery checks and reports progress through callbacks.
 * AudioSession starts this executable again with an --audio argument and relays each JSON line the
 * child prints as a stage name and detail. AudioTest plays generated tones and can replay a
 * microphone recording inside this process with NAudio. BluetoothTest races an LE advertisement
 * watcher against a native probe. Each class keeps the token source of its current run, so a new
 * Run or Dispose cancels the previous one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NAudio.Wave;
using Windows.Devices.Bluetooth.Advertisement;
using Application=System.Windows.Forms.Application;

namespace PelnoVia.Inspector {
sealed class AudioSession:IDisposable {
 /// <summary>
 /// A Run knows it has been replaced when generation changes while it waits for the previous child,
 /// because every Run, StopAsync and Dispose increments it.
 /// </summary>
 Task active=Task.CompletedTask; CancellationTokenSource running; int generation;
 sealed class CleanupException:InvalidOperationException { public CleanupException():base("音频设备尚未完成退出，请关闭程序后重试"){} }
 /// <summary>
 /// Waits for the previous child so only one runs at a time. Its errors are ignored except
 /// CleanupException, which every later call rethrows because active keeps that failed task.
 /// </summary>
 public async Task Run(int mode,bool record,int device,Action<string,string>stage){var my=++generation; running?.Cancel(); try{await active;}catch(CleanupException){throw;}catch{}
  if(my!=generation)throw new OperationCanceledException();var cancellation=new CancellationTokenSource();running=cancellation;active=RunCore(mode,record,device,stage,cancellation.Token);try{await active;}finally{if(ReferenceEquals(running,cancellation))running=null;cancellation.Dispose();}}
 static async Task RunCore(int mode,bool record,int device,Action<string,string>stage,CancellationToken token)
 { using var gate=CancellationTokenSource.CreateLinkedTokenSource(token);var context=SynchronizationContext.Current;
   using var process=new Process{StartInfo=new ProcessStartInfo(Application.ExecutablePath,"--audio "+mode+" "+(record?"1":"0")+" "+device){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8},EnableRaisingEvents=true};
   var completion=new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);var error="声音检测未完成";
   process.Exited+=(s,e)=>{try{completion.TrySetResult(process.ExitCode);}catch(InvalidOperationException){completion.TrySetCanceled();}};
   // Lines over 4000 characters, lines that are not JSON, and output after cancellation or timeout
   // are all dropped. The last non-empty stderr line becomes the failure message.
   process.OutputDataReceived+=(s,e)=>{if(e.Data==null||e.Data.Length>4000||gate.IsCancellationRequested)return;try{var item=JObject.Parse(e.Data);var name=(string)item["stage"];var detail=(string)item["detail"]??"";context.Post(_=>{if(!token.IsCancellationRequested)stage(name,detail);},null);}catch{}}; process.ErrorDataReceived+=(s,e)=>{if(!string.IsNullOrEmpty(e.Data))error=HelperConsole.ErrorText(e.Data);};
   gate.CancelAfter(45000);process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();
   using(gate.Token.Register(()=>{completion.TrySetCanceled();try{if(!process.HasExited)process.Kill();}catch{}})){
    // The parameterless WaitForExit lets redirected output drain before the exit code is checked.
    // If gate fires at 45 seconds while token is still live, the caller gets a TimeoutException.
    try{var code=await completion.Task;await Task.Run(()=>process.WaitForExit());if(code!=0)throw new InvalidOperationException(error);}catch(OperationCanceledException){token.ThrowIfCancellationRequested();throw new TimeoutException("声音检测超时，请检查系统音频设备");}
    finally{try{if(!process.HasExited)process.Kill();}catch{}await Task.Run(()=>{if(!process.WaitForExit(5000))throw new CleanupException();process.WaitForExit();});}
   }
 }
 /// <summary>
 /// Stops the current run without starting another, then waits for its child to be cleaned up.
 /// </summary>
 public async Task StopAsync(){generation++;running?.Cancel();try{await active;}catch(CleanupException){throw;}catch{}}
 public void Dispose(){generation++;running?.Cancel();}
}
sealed class AudioTest:IDisposable {
 /// <summary>
 /// Tone writes a sine wave into one channel of a 44.1 kHz 16-bit stereo stream and silence into
 /// the other: 440 Hz for channel 0, 660 Hz otherwise.
 /// </summary>
 CancellationTokenSource running; sealed class Tone:IWaveProvider { int sample;public WaveFormat WaveFormat {get;}=new WaveFormat(44100,16,2);readonly int channel;readonly double frequency;public Tone(int channel){this.channel=channel;frequency=channel==0?440:660;}
  /// <summary>
  /// Each frame is two little-endian 16-bit samples, 4 bytes. The tone stops after 90405 frames
  /// (2.05 s) and fades in and out over 60 ms. At t=0.03 s the gain is 0.5, so the peak is about
  /// 0.22×32767×0.5≈3604.
  /// </summary>
  public int Read(byte[]buffer,int offset,int count){int frames=Math.Min(count/4,90405-sample);if(frames<=0)return 0;for(int i=0;i<frames;i++){var t=sample/44100.0;var envelope=Math.Max(0,Math.Min(1,Math.Min(t/.06,(2.05-t)/.06)));var v=(short)(Math.Sin(2*Math.PI*frequency*t)*.22*32767*envelope);for(int c=0;c<2;c++){var value=c==channel?v:(short)0;buffer[offset++]=(byte)value;buffer[offset++]=(byte)(value>>8);}sample++;}return frames*4;}
 }
 /// <summary>
 /// Finishes when PlaybackStopped fires and passes on any error it carries. Cancelling the token or
 /// reaching 30 seconds stops the output device.
 /// </summary>
 static async Task Play(IWaveProvider source,CancellationToken token){using var output=new WaveOutEvent{DesiredLatency=100};var done=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);output.PlaybackStopped+=(s,e)=>{if(e.Exception!=null)done.TrySetException(e.Exception);else done.TrySetResult(true);};output.Init(source);using(token.Register(()=>{output.Stop();done.TrySetCanceled();})){token.ThrowIfCancellationRequested();output.Play();if(await Task.WhenAny(done.Task,Task.Delay(30000,token))!=done.Task){token.ThrowIfCancellationRequested();throw new TimeoutException("声音播放超时，请检查系统输出设备");}await done.Task;token.ThrowIfCancellationRequested();}}
 public async Task Run(int mode,bool record,int device,Action<string,string>stage)
 { Dispose();var cancellation=new CancellationTokenSource();running=cancellation;var token=cancellation.Token;WaveInEvent input=null;var gate=new object();var recordingStopped=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);Exception recordingError=null;var accepting=true;using var bytes=new MemoryStream();
  try{
 // At most 4194304 bytes are kept, about 47 s of 16-bit mono audio at 44.1 kHz. A microphone that
 // fails to open is reported, and the test goes on with speakers only.
 if(record){stage("microphoneOpening","");try{input=new WaveInEvent{DeviceNumber=device,WaveFormat=new WaveFormat(44100,16,1),BufferMilliseconds=100,NumberOfBuffers=3};input.DataAvailable+=(s,e)=>{lock(gate){if(!accepting)return;if(bytes.Length+e.BytesRecorded<=4194304)bytes.Write(e.Buffer,0,e.BytesRecorded);else recordingError=new InvalidDataException("录音超出检测时长");}};input.RecordingStopped+=(s,e)=>{if(e.Exception!=null)recordingError=e.Exception;recordingStopped.TrySetResult(true);};input.StartRecording();stage("recording","");await Task.Delay(500,token);}catch(Exception exception) when(!(exception is OperationCanceledException)){input?.Dispose();input=null;stage("microphoneError",exception.Message);}}
 // Mode 1 plays the left tone, mode 2 the right, and any other value plays both.
 foreach(var channel in mode==1?new[]{0}:mode==2?new[]{1}:new[]{0,1}){token.ThrowIfCancellationRequested();stage(channel==0?"left":"right","");await Play(new Tone(channel),token);stage(channel==0?"leftDone":"rightDone","");await Task.Delay(350,token);}
 if(input==null){stage("speakersComplete","");return;}else {stage("speak","");await Task.Delay(1800,token);input.StopRecording();if(await Task.WhenAny(recordingStopped.Task,Task.Delay(5000,token))!=recordingStopped.Task){token.ThrowIfCancellationRequested();throw new TimeoutException("停止录音超时");}input.Dispose();input=null;token.ThrowIfCancellationRequested();if(recordingError!=null)throw recordingError;if(bytes.Length==0)throw new InvalidDataException("未获得录音数据，请检查麦克风权限");bytes.Position=0;stage("replay","");using(var stream=new RawSourceWaveStream(bytes,new WaveFormat(44100,16,1)))await Play(stream,token);stage("complete","");}
  }finally{lock(gate)accepting=false;input?.Dispose();if(ReferenceEquals(running,cancellation))running=null;cancellation.Dispose();}
 }
 /// <summary>
 /// Cancels without waiting; the running call's finally disposes the token source.
 /// </summary>
 public void Dispose(){var c=running;running=null;if(c==null)return;c.Cancel();}
}
/// <summary>
/// The first LE advertisement completes found with its local name, or with a placeholder if it has
/// none. A failed start or a watcher stop is kept in bleError for the report.
/// </summary>
sealed class BluetoothTest:IDisposable { CancellationTokenSource running;public async Task Run(Action<string,string[]>status){Dispose();var cancellation=new CancellationTokenSource();running=cancellation;BluetoothLEAdvertisementWatcher watcher=null;var found=new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);var bleError="";var classicError="";try{try{watcher=new BluetoothLEAdvertisementWatcher{ScanningMode=BluetoothLEScanningMode.Active};watcher.Received+=(s,e)=>{if(!cancellation.IsCancellationRequested)found.TrySetResult(new []{string.IsNullOrWhiteSpace(e.Advertisement.LocalName)?"未命名低功耗蓝牙设备":e.Advertisement.LocalName});};watcher.Stopped+=(s,e)=>{if(!cancellation.IsCancellationRequested)bleError=e.Error.ToString();};watcher.Start();}catch(Exception error){bleError=error.Message;}
  // Up to 20 distinct non-empty names from the native probe also complete found. Its exceptions
  // are caught, so awaiting nativeProbe never throws.
  var native=ProbeProcess.Run("--bluetooth-probe",23000,cancellation.Token);var nativeProbe=Task.Run(async()=>{try{var result=await native;var names=result["devices"]?.Select(x=>(string)x["name"]).Where(x=>!string.IsNullOrEmpty(x)).Distinct().Take(20).ToArray()??Array.Empty<string>();if(names.Length!=0)found.TrySetResult(names);else classicError="原生扫描未发现在线设备（系统代码 "+result["errorCode"]?.ToString()+"）";}catch(Exception error){classicError=error.Message;}});
  // The first source to find devices wins. After 25 seconds the combined errors are reported as
  // pending, and both scans are stopped before returning.
  var first=await Task.WhenAny(found.Task,Task.Delay(25000,cancellation.Token));cancellation.Token.ThrowIfCancellationRequested();if(first==found.Task)status("passed",await found.Task);else status("pending",new[]{"未发现在线设备，请检查蓝牙开关和配件可发现状态。"+classicError+" "+bleError});cancellation.Cancel();try{watcher?.Stop();}catch{}await nativeProbe;}finally{cancellation.Cancel();try{watcher?.Stop();}catch{}if(ReferenceEquals(running,cancellation))running=null;cancellation.Dispose();}}
 public void Dispose(){var c=running;running=null;if(c==null)return;c.Cancel();}
}
}
