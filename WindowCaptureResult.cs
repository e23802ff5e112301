/*
 * Holds a captured window image as raw bytes with its pixel width and height, all set once in the
 * constructor.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    internal sealed class WindowCaptureResult
    {
        internal byte[] Bytes { get; }
        internal int Width { get; }
        internal int Height { get; }
        internal WindowCaptureResult(byte[] bytes, int width, int height)
        {
            Bytes = bytes;
            Width = width;
            Height = height;
        }
    }
}
