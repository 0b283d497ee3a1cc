// Stand-in for the types of the FastVideo GPU JPEG SDK's .NET wrapper, which can't be had here (no GPU, no SDK):
// only the members galrovo uses.
using System;

namespace FastVideo
{
    public enum fastSurfaceFormat_t
    {
        FASTVIDEO_ARGB8_SURFACE
    }

    public enum fastJpegFormat_t
    {
        FASTVIDEO_JPEG_FORMAT_MONO,
        FASTVIDEO_JPEG_FORMAT_YUV_420,
        FASTVIDEO_JPEG_FORMAT_YUV_422
    }

    public enum fastJpegMode_t
    {
        FASTVIDEO_JPEG_MODE_BASELINE
    }

    public enum fastStatus_t
    {
        FASTVIDEO_OK
    }

    // 64 entries, in the order the DQT segment holds them
    public class fastQuantTable_t
    {
        public ushort[] data = new ushort[64];
    }

    public class fastHuffmanTable_t
    {
        public byte[] bucket = new byte[16];
        public byte[] alphabet;
    }

    public class fastJpegQuantState_t
    {
        public fastQuantTable_t[] table = new fastQuantTable_t[4];
    }

    // DC 0, DC 1, AC 0, AC 1
    public class fastJpegHuffmanState_t
    {
        public fastHuffmanTable_t[] table = new fastHuffmanTable_t[4];
    }

    // One byte per channel position: the quant table of each channel, the channel of each scan component and
    // the DC (0) and AC (1) table of each scan component
    public class fastJpegScanStruct_t
    {
        public uint quantTableMask;
        public uint scanChannelMask;
        public uint[] huffmanTableMask = new uint[2];
    }

    public class fastJpegExifSection_t
    {
        public ushort exifCode;
        public int exifLength;
        public IntPtr exifData;
    }

    public class fastJfifInfo_t
    {
        public fastJpegFormat_t jpegFmt;
        public fastJpegMode_t jpegMode;
        public uint restartInterval;
        public uint bitsPerChannel;
        public uint width;
        public uint height;
        public fastJpegQuantState_t quantState = new fastJpegQuantState_t();
        public fastJpegHuffmanState_t huffmanState = new fastJpegHuffmanState_t();
        public fastJpegScanStruct_t scanMap = new fastJpegScanStruct_t();
        public IntPtr h_Bytestream;
        public uint bytestreamSize;
    }
}
