/*
 * Stand-in for DirectShowLib, the .NET interop library for DirectShow, which NuGet does not serve
 * here. It is a plain stand-in: it declares only the members PelnoVia Inspector calls, with the
 * real library's names and signatures (HRESULT-returning int methods), so that the real library can
 * replace it on Windows. The interfaces are not [ComImport]: they list only some methods, so they
 * must never be bound to a real COM object's vtable. Mono has no COM, so FilterGraph and
 * CaptureGraphBuilder2 are plain classes that implement the interfaces CameraHelper calls.
 *
 * The video input devices are the camera lines of the device file (stubs/devices.txt, see
 * stubs/Devices/DeviceFile.cs): "camera <W>x<H>[,<W>x<H>...] <name>". A device's moniker binds to
 * a source filter whose one output pin, of the capture category as on most webcams, offers those
 * sizes through IAMStreamConfig as VIDEOINFOHEADER media types, the first of them being its
 * current format. The renderer is not rebuilt: once RenderStream has connected the source, the
 * graph's IVideoWindow accepts every call and draws nothing, and IBasicVideo answers the source's
 * current size. IMediaControl accepts Run and Stop; no frame is ever captured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using PelnoVia.Devices;

namespace DirectShowLib
{
    public class DsDevice : IDisposable
    {
        internal DsDevice(IMoniker mon, string name, string devicePath) { Mon = mon; Name = name; DevicePath = devicePath; }
        public IMoniker Mon { get; private set; }
        public string Name { get; }
        public string DevicePath { get; }

        /// <summary>The camera lines of the device file, read again at each call, in their order;
        /// the i-th one has the device path "camera:i". No other category has devices here.</summary>
        public static DsDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            if (FilterCategory != DirectShowLib.FilterCategory.VideoInputDevice) return new DsDevice[0];
            return DeviceFile.Lines("camera", 1).Select((line, i) => new DsDevice(new CameraMoniker(line[0]), line[1], "camera:" + i)).ToArray();
        }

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

    static class HResult
    {
        public const int S_OK = 0, S_FALSE = 1, VFW_S_NOPREVIEWPIN = 0x0004027E;
        public const int E_FAIL = unchecked((int)0x80004005), E_NOINTERFACE = unchecked((int)0x80004002), E_POINTER = unchecked((int)0x80004003);
        public const int E_UNEXPECTED = unchecked((int)0x8000FFFF), VFW_E_INVALIDMEDIATYPE = unchecked((int)0x80040200);
    }

    // The graph and the builder implement their interfaces explicitly, so that, as with the real
    // library's COM classes, they are used only through those interfaces.

    /// <summary>The filter graph: it holds the source filters added to it and, once a stream is
    /// rendered, the pin whose video the (not rebuilt) renderer shows.</summary>
    [Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    public class FilterGraph : IFilterGraph2, IMediaControl, IVideoWindow, IBasicVideo
    {
        internal readonly List<IBaseFilter> Filters = new List<IBaseFilter>();
        internal CameraSource.CapturePin Rendered;

        /// <summary>Binds the moniker to its source filter, as DirectShow does, and adds it; a failed
        /// bind answers the HRESULT of its exception.</summary>
        int IFilterGraph2.AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            ppFilter = null;
            if (pMoniker == null) return HResult.E_POINTER;
            try
            {
                var iid = typeof(IBaseFilter).GUID;
                pMoniker.BindToObject(pCtx, null, ref iid, out var filter);
                ppFilter = (IBaseFilter)filter;
            }
            catch (Exception e) { return Marshal.GetHRForException(e); }
            Filters.Add(ppFilter);
            return HResult.S_OK;
        }

        int IMediaControl.Run() => HResult.S_OK;
        int IMediaControl.Stop() => HResult.S_OK;

        // Without a rendered stream the graph has no video renderer to pass these calls to.
        int IVideoWindow.put_WindowStyle(WindowStyle WindowStyle) => Rendered == null ? HResult.E_NOINTERFACE : HResult.S_OK;
        int IVideoWindow.put_Visible(OABool Visible) => Rendered == null ? HResult.E_NOINTERFACE : HResult.S_OK;
        int IVideoWindow.put_Owner(IntPtr hwnd) => Rendered == null ? HResult.E_NOINTERFACE : HResult.S_OK;
        int IVideoWindow.SetWindowPosition(int Left, int Top, int Width, int Height) => Rendered == null ? HResult.E_NOINTERFACE : HResult.S_OK;

        int IBasicVideo.GetVideoSize(out int pWidth, out int pHeight)
        {
            pWidth = Rendered?.Current.Width ?? 0;
            pHeight = Rendered?.Current.Height ?? 0;
            return Rendered == null ? HResult.E_NOINTERFACE : HResult.S_OK;
        }
    }

    [Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5")]
    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        FilterGraph graph;

        int ICaptureGraphBuilder2.SetFiltergraph(IGraphBuilder pfg)
        {
            if (pfg == null) return HResult.E_POINTER;
            if (graph != null) return HResult.E_UNEXPECTED;
            graph = pfg as FilterGraph;
            return graph == null ? HResult.E_NOINTERFACE : HResult.S_OK;
        }

        /// <summary>Finds the interface on the filter's video pin of the category. The source has a
        /// capture pin only, so a preview pin is not found.</summary>
        int ICaptureGraphBuilder2.FindInterface(Guid pCategory, Guid pType, IBaseFilter pbf, Guid riid, out object ppint)
        {
            ppint = null;
            if (!(pbf is CameraSource source) || pCategory != PinCategory.Capture || pType != MediaType.Video) return HResult.E_FAIL;
            if (riid != typeof(IAMStreamConfig).GUID) return HResult.E_NOINTERFACE;
            ppint = source.Pin;
            return HResult.S_OK;
        }

        /// <summary>Connects the source's capture pin to the video renderer. A preview stream is split
        /// off the capture pin, as the real builder does with a Smart Tee, which its success code
        /// tells.</summary>
        int ICaptureGraphBuilder2.RenderStream(Guid PinCategory, Guid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            if (graph == null) return HResult.E_UNEXPECTED;
            var preview = PinCategory == DirectShowLib.PinCategory.Preview;
            if (!(pSource is CameraSource source) || !graph.Filters.Contains(source) || !preview && PinCategory != DirectShowLib.PinCategory.Capture || MediaType != DirectShowLib.MediaType.Video) return HResult.E_FAIL;
            graph.Rendered = source.Pin;
            return preview ? HResult.VFW_S_NOPREVIEWPIN : HResult.S_OK;
        }
    }

    /// <summary>A camera line's moniker: binding it to IBaseFilter makes that device's source filter
    /// from the line's sizes. No other IMoniker method is called, and none is implemented.</summary>
    sealed class CameraMoniker : IMoniker
    {
        readonly string sizes;
        internal CameraMoniker(string sizes) { this.sizes = sizes; }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            if (riidResult != typeof(IBaseFilter).GUID) throw new InvalidCastException("The camera moniker binds to IBaseFilter only.");
            ppvResult = new CameraSource(sizes.Split(',').Select(size => size.Split('x')).Select(size => new Size(int.Parse(size[0], CultureInfo.InvariantCulture), int.Parse(size[1], CultureInfo.InvariantCulture))).ToArray());
        }

        public void GetClassID(out Guid pClassID) => throw new NotImplementedException();
        public int IsDirty() => throw new NotImplementedException();
        public void Load(IStream pStm) => throw new NotImplementedException();
        public void Save(IStream pStm, bool fClearDirty) => throw new NotImplementedException();
        public void GetSizeMax(out long pcbSize) => throw new NotImplementedException();
        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj) => throw new NotImplementedException();
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) => throw new NotImplementedException();
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) => throw new NotImplementedException();
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) => throw new NotImplementedException();
        public int IsEqual(IMoniker pmkOtherMoniker) => throw new NotImplementedException();
        public void Hash(out int pdwHash) => throw new NotImplementedException();
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) => throw new NotImplementedException();
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out System.Runtime.InteropServices.ComTypes.FILETIME pFileTime) => throw new NotImplementedException();
        public void Inverse(out IMoniker ppmk) => throw new NotImplementedException();
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) => throw new NotImplementedException();
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) => throw new NotImplementedException();
        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName) => throw new NotImplementedException();
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) => throw new NotImplementedException();
        public int IsSystemMoniker(out int pdwMksys) => throw new NotImplementedException();
    }

    struct Size
    {
        public readonly int Width, Height;
        public Size(int width, int height) { Width = width; Height = height; }
    }

    /// <summary>A camera's source filter with its one output pin.</summary>
    sealed class CameraSource : IBaseFilter
    {
        internal readonly CapturePin Pin;
        internal CameraSource(Size[] sizes) { Pin = new CapturePin(sizes); }

        /// <summary>The capture pin offers each size as uncompressed YUY2 at 30 frames a second and
        /// starts at the first.</summary>
        internal sealed class CapturePin : IAMStreamConfig
        {
            static readonly Guid YUY2 = new Guid("32595559-0000-0010-8000-00AA00389B71");
            const int CapsSize = 128; // sizeof(VIDEO_STREAM_CONFIG_CAPS)
            const long FrameTime = 333333; // 100 ns units
            readonly Size[] sizes;
            internal Size Current;
            internal CapturePin(Size[] sizes) { this.sizes = sizes; Current = sizes[0]; }

            public int GetFormat(out AMMediaType pmt) { pmt = Type(Current); return HResult.S_OK; }

            public int SetFormat(AMMediaType pmt)
            {
                if (pmt == null) return HResult.E_POINTER;
                if (pmt.majorType != MediaType.Video || pmt.formatType != FormatType.VideoInfo || pmt.formatPtr == IntPtr.Zero || pmt.formatSize < Marshal.SizeOf(typeof(VideoInfoHeader))) return HResult.VFW_E_INVALIDMEDIATYPE;
                var header = (VideoInfoHeader)Marshal.PtrToStructure(pmt.formatPtr, typeof(VideoInfoHeader));
                var offered = sizes.Where(s => s.Width == header.BmiHeader.Width && s.Height == Math.Abs(header.BmiHeader.Height)).ToArray();
                if (offered.Length == 0) return HResult.VFW_E_INVALIDMEDIATYPE;
                Current = offered[0];
                return HResult.S_OK;
            }

            public int GetNumberOfCapabilities(out int piCount, out int piSize) { piCount = sizes.Length; piSize = CapsSize; return HResult.S_OK; }

            /// <summary>The index-th media type, and in pSCC its VIDEO_STREAM_CONFIG_CAPS: the format
            /// type, the size as input, smallest and largest output, and the frame time.</summary>
            public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
            {
                ppmt = null;
                if (iIndex < 0 || iIndex >= sizes.Length) return HResult.S_FALSE;
                if (pSCC == IntPtr.Zero) return HResult.E_POINTER;
                var size = sizes[iIndex];
                Marshal.Copy(new byte[CapsSize], 0, pSCC, CapsSize);
                Marshal.Copy(FormatType.VideoInfo.ToByteArray(), 0, pSCC, 16);
                foreach (var offset in new[] { 20, 60, 68 }) { Marshal.WriteInt32(pSCC, offset, size.Width); Marshal.WriteInt32(pSCC, offset + 4, size.Height); }
                Marshal.WriteInt64(pSCC, 104, FrameTime);
                Marshal.WriteInt64(pSCC, 112, FrameTime);
                ppmt = Type(size);
                return HResult.S_OK;
            }

            /// <summary>A media type whose format block is allocated with CoTaskMem, for
            /// DsUtils.FreeAMMediaType to free.</summary>
            static AMMediaType Type(Size size)
            {
                var bytes = size.Width * size.Height * 2;
                var header = new VideoInfoHeader
                {
                    SrcRect = new DsRect(),
                    TargetRect = new DsRect(),
                    BitRate = (int)Math.Min(int.MaxValue, bytes * 8L * 30),
                    AvgTimePerFrame = FrameTime,
                    BmiHeader = new BitmapInfoHeader { Size = Marshal.SizeOf(typeof(BitmapInfoHeader)), Width = size.Width, Height = size.Height, Planes = 1, BitCount = 16, Compression = BitConverter.ToInt32(YUY2.ToByteArray(), 0), ImageSize = bytes },
                };
                var type = new AMMediaType { majorType = MediaType.Video, subType = YUY2, fixedSizeSamples = true, sampleSize = bytes, formatType = FormatType.VideoInfo, formatSize = Marshal.SizeOf(typeof(VideoInfoHeader)) };
                type.formatPtr = Marshal.AllocCoTaskMem(type.formatSize);
                Marshal.StructureToPtr(header, type.formatPtr, false);
                return type;
            }
        }
    }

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
