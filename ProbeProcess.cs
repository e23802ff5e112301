/*
 * Runs this executable again in one of three probe modes, inside a ChildJob, and parses its
 * standard output as a JSON object. A linked token source combines the caller's token with a
 * timeout, and a finally block kills the child if it is still running.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelnoVia.Inspector{
internal static class ProbeProcess{
 public static async Task<JObject> Run(string mode,int timeoutMilliseconds,CancellationToken cancellation){
  if(mode!="--collect-probe"&&mode!="--bluetooth-probe"&&mode!="--cameras")throw new ArgumentException("检测模式无效");
  using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){
   var process=new Process{StartInfo=new ProcessStartInfo(Application.ExecutablePath,mode){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8},EnableRaisingEvents=true};
   try{
   var completion=new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);var output=new StringBuilder();var error=new StringBuilder();var gate=new object();
   process.Exited+=(s,e)=>{try{completion.TrySetResult(process.ExitCode);}catch(InvalidOperationException){completion.TrySetCanceled();}};
   // Output beyond 1,000,000 characters fails the run with InvalidDataException and kills the
   // child.
   process.OutputDataReceived+=(s,e)=>{if(e.Data==null)return;lock(gate){if(output.Length+e.Data.Length>1000000){completion.TrySetException(new InvalidDataException("检测响应过大"));try{if(!process.HasExited)process.Kill();}catch{}return;}output.AppendLine(e.Data);}};
   process.ErrorDataReceived+=(s,e)=>{if(e.Data==null)return;lock(gate){if(error.Length<4000)error.AppendLine(HelperConsole.ErrorText(e.Data));}};
   // If the job cannot be created, the child is killed before the error propagates.
   timeout.CancelAfter(timeoutMilliseconds);process.Start();ChildJob job;try{job=new ChildJob(process);}catch{try{if(!process.HasExited)process.Kill();}catch{}throw;}
   process.BeginOutputReadLine();process.BeginErrorReadLine();
   using(job)using(timeout.Token.Register(()=>{completion.TrySetCanceled();try{if(!process.HasExited)process.Kill();}catch{}})){
    // The parameterless WaitForExit lets buffered output arrive before parsing, and a nonzero exit
    // reports the collected stderr. A cancellation is rethrown as is when the caller asked for it;
    // otherwise it is reported as a timeout.
    try{var code=await completion.Task.ConfigureAwait(false);process.WaitForExit();if(code!=0)throw new InvalidOperationException(error.Length==0?"系统检测未完成":error.ToString());return JObject.Parse(output.ToString());}
    catch(OperationCanceledException){cancellation.ThrowIfCancellationRequested();throw new TimeoutException("系统检测超时，请重试");}
    finally{try{if(!process.HasExited)process.Kill();}catch{}}
   }
   }finally{process.Dispose();}
  }
 }
}
}
