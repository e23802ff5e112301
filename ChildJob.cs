/*
 * Wraps a Windows job object. The constructor creates an unnamed job, sets a single flag in the
 * Basic limits of the Extended structure and assigns the given process to it, and Dispose closes
 * the job handle.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

namespace PelnoVia.Inspector{
internal sealed class ChildJob:IDisposable{
 /// <summary>
 /// A SafeHandle subclass, so the job handle is released through CloseHandle even if Dispose is
 /// never called; zero and -1 count as invalid.
 /// </summary>
 sealed class Handle:SafeHandleZeroOrMinusOneIsInvalid{public Handle():base(true){}protected override bool ReleaseHandle(){return CloseHandle(handle);}}
 [DllImport("kernel32.dll",EntryPoint="CreateJobObject",CharSet=CharSet.Unicode,SetLastError=true)] static extern Handle CreateJobObject(IntPtr attributes,string name);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetInformationJobObject(Handle job,int type,ref Extended info,uint size);
 [DllImport("kernel32.dll",EntryPoint="AssignProcessToJobObject",SetLastError=true)] static extern bool AssignProcessToJobObject(Handle job,IntPtr process);
 [DllImport("kernel32.dll",EntryPoint="CloseHandle")] static extern bool CloseHandle(IntPtr handle);
 /// <summary>
 /// Field order and widths must match the native layout, because the size of Extended is passed to
 /// SetInformationJobObject.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]struct Limits{public long ProcessTime,JobTime;public uint Flags;public UIntPtr MinimumWorkingSet,MaximumWorkingSet;public uint ActiveProcesses;public UIntPtr Affinity;public uint Priority,Scheduling;}
 [StructLayout(LayoutKind.Sequential)]struct Io{public ulong ReadOps,WriteOps,OtherOps,ReadBytes,WriteBytes,OtherBytes;}
 [StructLayout(LayoutKind.Sequential)]struct Extended{public Limits Basic;public Io Io;public UIntPtr ProcessMemory,JobMemory,PeakProcessMemory,PeakJobMemory;}
 readonly Handle handle;
 /// <summary>
 /// The process must already be started for process.Handle to be valid. Any failure disposes the
 /// new handle and then rethrows with the Win32 error of the failed call.
 /// </summary>
 public ChildJob(Process process){handle=CreateJobObject(IntPtr.Zero,null);try{if(handle.IsInvalid)throw new Win32Exception();Extended info=new Extended();info.Basic.Flags=0x2000;if(!SetInformationJobObject(handle,9,ref info,(uint)Marshal.SizeOf(typeof(Extended)))||!AssignProcessToJobObject(handle,process.Handle))throw new Win32Exception();}catch{handle.Dispose();throw;}}
 public void Dispose(){handle.Dispose();}
}
}
