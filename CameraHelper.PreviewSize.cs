using DirectShowLib;
using System;
using System.Runtime.InteropServices;

namespace PelnoVia.Inspector {
static partial class CameraHelper {
 /// <summary>
 /// Picks the preview format through the source's IAMStreamConfig, on the preview pin or else the
 /// capture pin. The choice is the VIDEOINFOHEADER format of at most 1280x720 with the most pixels,
 /// taken only when it has more pixels than the driver's current format (one whose size cannot be
 /// read counts as none); ties keep the first offered. Any failed call keeps the driver's default.
 /// Every AM_MEDIA_TYPE is freed, the better candidate being swapped in so the other one is freed.
 /// </summary>
 static void PreferPreviewSize(ICaptureGraphBuilder2 capture,IBaseFilter source){var iid=typeof(IAMStreamConfig).GUID;object found=null;var caps=IntPtr.Zero;AMMediaType chosen=null;
  try{if(capture.FindInterface(PinCategory.Preview,MediaType.Video,source,iid,out found)<0)found=null;if(found==null&&capture.FindInterface(PinCategory.Capture,MediaType.Video,source,iid,out found)<0)return;
   if(!(found is IAMStreamConfig config)||config.GetFormat(out var current)<0||current==null)return;long most;try{most=Pixels(current,false);}finally{DsUtils.FreeAMMediaType(current);}
   if(config.GetNumberOfCapabilities(out var count,out var size)<0||size<=0)return;caps=Marshal.AllocCoTaskMem(size);
   for(int i=0;i<count;i++){if(config.GetStreamCaps(i,out var type,caps)<0||type==null)continue;try{var pixels=Pixels(type,true);if(pixels>most){most=pixels;var old=chosen;chosen=type;type=old;}}finally{if(type!=null)DsUtils.FreeAMMediaType(type);}}
   if(chosen!=null)config.SetFormat(chosen);}
  catch{}
  finally{if(chosen!=null)DsUtils.FreeAMMediaType(chosen);if(caps!=IntPtr.Zero)Marshal.FreeCoTaskMem(caps);if(found!=null&&Marshal.IsComObject(found))Marshal.ReleaseComObject(found);}}
 /// <summary>
 /// Width times height of a VIDEOINFOHEADER format, or 0 for any other format; with capped, also 0
 /// past 1280x720. A negative height marks a top-down bitmap.
 /// </summary>
 static long Pixels(AMMediaType type,bool capped){if(type==null||type.formatType!=FormatType.VideoInfo||type.formatPtr==IntPtr.Zero||type.formatSize<Marshal.SizeOf(typeof(VideoInfoHeader)))return 0;var header=(VideoInfoHeader)Marshal.PtrToStructure(type.formatPtr,typeof(VideoInfoHeader));int width=header.BmiHeader.Width,height=Math.Abs(header.BmiHeader.Height);return width<=0||capped&&(width>1280||height>720)?0:(long)width*height;}
}
}
