/*
 * Lists DirectShow video capture devices and shows a live preview of one inside an existing
 * window. Preview builds a capture graph for the device and makes its video window a child of the
 * given handle. It then prints READY and runs a message loop in which a 200 ms timer keeps the
 * video fitted to the parent. The loop ends when the parent's client rectangle can no longer be
 * read, and the graph is then stopped, detached and released.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelnoVia.Inspector {
static partial class CameraHelper {
 [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
 /// <summary>
 /// Fit does nothing until the client size changes, then scales the video to fit, keeps its aspect
 /// ratio and centres it. For a 1000×500 client and 640×480 video, s=min(1.5625,1.0417), which
 /// gives 666×500 at x=167. If either size is unknown, the video fills the client area.
 /// </summary>
 class Window { public nint Parent; public Rect Previous; public DirectShowLib.IBasicVideo Basic; public DirectShowLib.IVideoWindow Video; internal void Fit(){ Rect r; if(!GetClientRect(Parent,out r)){Application.ExitThread();return;} if(r.Right==Previous.Right&&r.Bottom==Previous.Bottom)return; Previous=r; int w=r.Right,h=r.Bottom,vw,vh; Basic.GetVideoSize(out vw,out vh); if(vw>0&&vh>0&&w>0&&h>0){ double s=Math.Min((double)w/vw,(double)h/vh); int nw=(int)(vw*s),nh=(int)(vh*s); Video.SetWindowPosition((w-nw)/2,(h-nh)/2,nw,nh);} else Video.SetWindowPosition(0,0,w,h); } internal void Tick(object s,EventArgs e){Fit();}
 }
 [DllImport("user32.dll")] static extern bool GetClientRect(nint window,out Rect rect);
 /// <summary>
 /// Each entry's index is the device's position in the list, which is the same position Preview
 /// looks up.
 /// </summary>
 public static JArray Devices(){ var devices=new JArray(); var list=DirectShowLib.DsDevice.GetDevicesOfCat(DirectShowLib.FilterCategory.VideoInputDevice); try{for(int i=0;i<list.Length;i++)devices.Add(new JObject{["index"]=i,["name"]=list[i].Name,["path"]=list[i].DevicePath});}finally{foreach(var d in list)d.Dispose();} return devices; }
 public static int Preview(int index,nint parent){ var window=new Window{Parent=parent};DirectShowLib.IFilterGraph2 graph=null;DirectShowLib.ICaptureGraphBuilder2 capture=null;DirectShowLib.IBaseFilter source=null;DirectShowLib.DsDevice[] list=null;
  // The device list is enumerated again here, so an index from an earlier Devices call is checked
  // against the current count.
  try{list=DirectShowLib.DsDevice.GetDevicesOfCat(DirectShowLib.FilterCategory.VideoInputDevice);if(index<0||index>=list.Length)throw new InvalidOperationException("摄像头已断开，请刷新设备列表");graph=(DirectShowLib.IFilterGraph2)new DirectShowLib.FilterGraph();capture=(DirectShowLib.ICaptureGraphBuilder2)new DirectShowLib.CaptureGraphBuilder2();DirectShowLib.DsError.ThrowExceptionForHR(capture.SetFiltergraph((DirectShowLib.IGraphBuilder)graph));DirectShowLib.DsError.ThrowExceptionForHR(graph.AddSourceFilterForMoniker(list[index].Mon,null,"Camera",out source));PreferPreviewSize(capture,source);DirectShowLib.DsError.ThrowExceptionForHR(capture.RenderStream(DirectShowLib.PinCategory.Preview,DirectShowLib.MediaType.Video,source,null,null));window.Video=(DirectShowLib.IVideoWindow)graph;DirectShowLib.DsError.ThrowExceptionForHR(window.Video.put_Owner(window.Parent));DirectShowLib.DsError.ThrowExceptionForHR(window.Video.put_WindowStyle(DirectShowLib.WindowStyle.Child|DirectShowLib.WindowStyle.ClipSiblings|DirectShowLib.WindowStyle.ClipChildren));window.Previous=new Rect();window.Basic=(DirectShowLib.IBasicVideo)graph;window.Fit();DirectShowLib.DsError.ThrowExceptionForHR(window.Video.put_Visible(DirectShowLib.OABool.True));DirectShowLib.DsError.ThrowExceptionForHR(((DirectShowLib.IMediaControl)graph).Run());Console.WriteLine("READY");Console.Out.Flush();
   // Returns 0 once the message loop ends. An error is written through HelperConsole and returns
   // 1.
   using(var timer=new Timer()){timer.Interval=200;timer.Tick+=window.Tick;timer.Start();Application.Run(new ApplicationContext());}return 0;}
  catch(Exception e){HelperConsole.WriteError("--camera",e);return 1;}
  finally{if(graph!=null){try{((DirectShowLib.IMediaControl)graph).Stop();((DirectShowLib.IVideoWindow)graph).put_Visible(DirectShowLib.OABool.False);((DirectShowLib.IVideoWindow)graph).put_Owner(IntPtr.Zero);}catch{}}if(source!=null)Marshal.ReleaseComObject(source);if(capture!=null)Marshal.ReleaseComObject(capture);if(graph!=null)Marshal.ReleaseComObject(graph);if(list!=null)foreach(var d in list)d.Dispose();}
 }
}
}
