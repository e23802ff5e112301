/*
 * Hosts one camera preview at a time in a child copy of this executable, started with "--camera",
 * the device index and a parent window handle, and counts a "READY" line on the child's output as
 * success. Open and StopAsync each bump a generation counter, so an Open that is still awaiting
 * the previous child's cleanup gives up when a newer call arrives.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace PelnoVia.Inspector{
internal sealed class CameraSession : IDisposable{Process process;CancellationTokenSource pending;int generation;
 /// <summary>
 /// Stderr lines replace the failure message. An exit before READY faults the wait with that
 /// message, unless WaitForExit throws InvalidOperationException, which cancels the wait instead.
 /// After 15 s without READY a TimeoutException is thrown, or OperationCanceledException if
 /// StopCore cancelled first.
 /// </summary>
 public async Task Open(int index,IntPtr parent){var ticket=++generation;StopCore();await cleanup;if(ticket!=generation)throw new OperationCanceledException();var cancellation=new CancellationTokenSource();pending=cancellation;var child=new Process{StartInfo=new ProcessStartInfo(Application.ExecutablePath,"--camera "+index+" "+parent.ToInt64()){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8}};process=child;var ready=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);var detail="摄像头启动失败，请检查隐私权限与设备占用";child.OutputDataReceived+=(s,e)=>{if(e.Data=="READY")ready.TrySetResult(true);};child.ErrorDataReceived+=(s,e)=>{if(!string.IsNullOrWhiteSpace(e.Data))detail=HelperConsole.ErrorText(e.Data);};child.Exited+=(s,e)=>{try{child.WaitForExit();ready.TrySetException(new InvalidOperationException(detail));}catch(InvalidOperationException){ready.TrySetCanceled();}};child.Start();child.BeginOutputReadLine();child.BeginErrorReadLine();child.EnableRaisingEvents=true;using(cancellation.Token.Register(()=>ready.TrySetCanceled()))try{var completed=await Task.WhenAny(ready.Task,Task.Delay(15000,cancellation.Token));if(completed!=ready.Task){cancellation.Token.ThrowIfCancellationRequested();throw new TimeoutException("摄像头启动超时，请检查占用后重试");}await ready.Task;}catch{if(process==child)Dispose();throw;}}
 Task cleanup=Task.CompletedTask;
 /// <summary>
 /// If Kill fails with InvalidOperationException there is nothing left to stop. Any other failure
 /// becomes a faulted cleanup, which the next Open rethrows. The background wait allows 5 s, then
 /// the parameterless WaitForExit lets redirected output finish before disposal.
 /// </summary>
 void StopCore(){pending?.Cancel();pending?.Dispose();pending=null;var child=process;process=null;if(child==null)return;try{if(!child.HasExited)child.Kill();}catch(InvalidOperationException){child.Dispose();cleanup=Task.CompletedTask;return;}catch(Exception ex){child.Dispose();cleanup=Task.FromException(ex);return;}cleanup=Task.Run(()=>{try{if(!child.WaitForExit(5000))throw new InvalidOperationException("摄像头驱动未完成退出，请关闭程序后重试");child.WaitForExit();}finally{child.Dispose();}});cleanup.ContinueWith(task=>{var ignored=task.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
 public Task StopAsync(){generation++;StopCore();return cleanup;}
 public void Dispose(){StopAsync();}
}
}
