/*
 * Stand-in for DirectShowLib, the .NET interop library for DirectShow, which NuGet does not serve
 * here. It is a plain stand-in: it declares only the members PelnoVia Inspector calls, with the
 * real library's names and signatures (HRESULT-returning int methods), so that the real library can
 * replace it on Windows. The interfaces are not [ComImport]: they list only some methods, so they
 * must never be bound to a real COM object's vtable. This machine has no camera, so
 * GetDevicesOfCat returns no device.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public class DsDevice : IDisposable
    {
        public IMoniker Mon { get; private set; }
        public string Name { get; }
        public string DevicePath { get; }
        public static DsDevice[] GetDevicesOfCat(Guid FilterCategory) => new DsDevice[0];
        public void Dispose() { Mon = null; }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null) return;
            if (mediaType.formatSize != 0) Marshal.FreeCoTaskMem(mediaType.formatPtr);
            if (mediaType.unkPtr != IntPtr.Zero) Marshal.Release(mediaType.unkPtr);
            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
            mediaType.unkPtr = IntPtr.Zero;
        }
    }

    public static class FilterCategory { public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86"); }
    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
    }
    public static class MediaType { public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71"); }
    public static class FormatType { public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a"); }

    [Flags] public enum WindowStyle { ClipChildren = 0x02000000, ClipSiblings = 0x04000000, Child = 0x40000000 }
    public enum OABool { False = 0, True = -1 }

    [ComImport, Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")] public class FilterGraph { }
    [ComImport, Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5")] public class CaptureGraphBuilder2 { }

    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DsRect { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, ImageSize, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")] public interface IBaseFilter { }
    [Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770")] public interface IGraphBuilder { }

    [Guid("36b73882-c2c8-11cf-8b46-00805f6cef60")]
    public interface IFilterGraph2 : IGraphBuilder
    {
        [PreserveSig] int AddSourceFilterForMoniker([In] IMoniker pMoniker, [In] IBindCtx pCtx, [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName, [Out] out IBaseFilter ppFilter);
    }

    [Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D")]
    public interface ICaptureGraphBuilder2
    {
        [PreserveSig] int SetFiltergraph([In] IGraphBuilder pfg);
        [PreserveSig] int FindInterface([In, MarshalAs(UnmanagedType.LPStruct)] Guid pCategory, [In, MarshalAs(UnmanagedType.LPStruct)] Guid pType, [In] IBaseFilter pbf, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, [Out, MarshalAs(UnmanagedType.IUnknown)] out object ppint);
        [PreserveSig] int RenderStream([In, MarshalAs(UnmanagedType.LPStruct)] Guid PinCategory, [In, MarshalAs(UnmanagedType.LPStruct)] Guid MediaType, [In, MarshalAs(UnmanagedType.IUnknown)] object pSource, [In] IBaseFilter pfCompressor, [In] IBaseFilter pfRenderer);
    }

    [Guid("C6E13340-30AC-11d0-A18C-00A0C9118956")]
    public interface IAMStreamConfig
    {
        [PreserveSig] int SetFormat([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);
        [PreserveSig] int GetFormat([Out] out AMMediaType pmt);
        [PreserveSig] int GetNumberOfCapabilities([Out] out int piCount, [Out] out int piSize);
        [PreserveSig] int GetStreamCaps([In] int iIndex, [Out] out AMMediaType ppmt, [In] IntPtr pSCC);
    }

    [Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770")]
    public interface IVideoWindow
    {
        [PreserveSig] int put_WindowStyle([In] WindowStyle WindowStyle);
        [PreserveSig] int put_Visible([In] OABool Visible);
        [PreserveSig] int put_Owner([In] IntPtr hwnd);
        [PreserveSig] int SetWindowPosition([In] int Left, [In] int Top, [In] int Width, [In] int Height);
    }

    [Guid("56a868b5-0ad4-11ce-b03a-0020af0ba770")]
    public interface IBasicVideo
    {
        [PreserveSig] int GetVideoSize([Out] out int pWidth, [Out] out int pHeight);
    }

    [Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770")]
    public interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Stop();
    }
}
