// Stand-in for the handles of the FastVideo GPU JPEG SDK's .NET wrapper, which can't be had here (no GPU, no SDK):
// the surface lives in host memory and the encoding is handed on to BitMiracle.LibJpeg.NET.
using System;
using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibJpeg.Classic;

namespace FastVideo
{
    public static class Handle_t
    {
        public static uint GetBitsPerChannelFromSurface(fastSurfaceFormat_t surfaceFormat)
        {
            return 8;
        }

        public static uint GetPitchFromSurface(fastSurfaceFormat_t surfaceFormat, uint width)
        {
            return width * 4;
        }

        public static IntPtr Malloc(int size)
        {
            return Marshal.AllocHGlobal(size);
        }

        public static void Free(IntPtr buffer)
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // RGB rows
    public class fastDeviceSurfaceBufferHandle_t : IDisposable
    {
        internal byte[][] rows;

        internal fastDeviceSurfaceBufferHandle_t(uint width, uint height)
        {
            rows = new byte[height][];
            for (int y = 0; y < height; y++)
            {
                rows[y] = new byte[width * 3];
            }
        }

        public void Dispose()
        {
            rows = null;
        }
    }

    public class fastImportFromHostHandle_t : IDisposable
    {
        private fastDeviceSurfaceBufferHandle_t surface;

        public fastImportFromHostHandle_t(fastSurfaceFormat_t surfaceFormat, uint width, uint height, out fastDeviceSurfaceBufferHandle_t surface)
        {
            surface = new fastDeviceSurfaceBufferHandle_t(width, height);
            this.surface = surface;
        }

        // Copies rows of 24-bit BGR pixels into the surface
        public void Copy(IntPtr source, uint width, uint pitch, uint height)
        {
            for (int y = 0; y < Math.Min(height, surface.rows.Length); y++)
            {
                byte[] row = surface.rows[y];
                Marshal.Copy(source + (int)(y * pitch), row, 0, (int)Math.Min(width * 3, row.Length));
                for (int x = 0; x < width * 3 && x < row.Length; x += 3)
                {
                    byte blue = row[x];
                    row[x] = row[x + 2];
                    row[x + 2] = blue;
                }
            }
        }

        public void Dispose()
        {
            surface = null;
        }
    }

    public class fastJpegEncoderHandle_t : IDisposable
    {
        private uint width;
        private uint height;
        private fastDeviceSurfaceBufferHandle_t surface;

        public fastJpegEncoderHandle_t(uint width, uint height, fastDeviceSurfaceBufferHandle_t surface)
        {
            this.width = width;
            this.height = height;
            this.surface = surface;
        }

        // Baseline 4:2:0 JPEG of the surface; jfifInfo gets the tables, the scan map and the scan data up to EOI
        public bool Encode(byte quality, fastJfifInfo_t jfifInfo)
        {
            MemoryStream jpeg = new MemoryStream();
            jpeg_compress_struct compressor = new jpeg_compress_struct(new jpeg_error_mgr());
            compressor.jpeg_stdio_dest(jpeg);
            compressor.Image_width = (int)width;
            compressor.Image_height = (int)height;
            compressor.Input_components = 3;
            compressor.In_color_space = J_COLOR_SPACE.JCS_RGB;
            compressor.jpeg_set_defaults();
            compressor.jpeg_set_quality(quality, true);
            compressor.Restart_interval = (int)jfifInfo.restartInterval;
            compressor.jpeg_start_compress(true);
            compressor.jpeg_write_scanlines(surface.rows, (int)height);
            compressor.jpeg_finish_compress();
            return readSegments(jpeg.ToArray(), jfifInfo);
        }

        private static bool readSegments(byte[] jpeg, fastJfifInfo_t jfifInfo)
        {
            byte[] channels = new byte[0];
            int pos = 2;
            while (pos + 4 <= jpeg.Length)
            {
                byte marker = jpeg[pos + 1];
                int end = pos + 2 + (jpeg[pos + 2] << 8 | jpeg[pos + 3]);
                int p = pos + 4;
                if (marker == 0xDB)
                {
                    while (p < end)
                    {
                        bool wide = jpeg[p] >> 4 == 1;
                        fastQuantTable_t table = new fastQuantTable_t();
                        jfifInfo.quantState.table[jpeg[p++] & 0x0F] = table;
                        for (int i = 0; i < 64; i++, p += wide ? 2 : 1)
                        {
                            table.data[i] = wide ? (ushort)(jpeg[p] << 8 | jpeg[p + 1]) : jpeg[p];
                        }
                    }
                }
                else if (marker == 0xC4)
                {
                    while (p < end)
                    {
                        fastHuffmanTable_t table = new fastHuffmanTable_t();
                        jfifInfo.huffmanState.table[(jpeg[p] >> 4) * 2 + (jpeg[p] & 0x0F)] = table;
                        Array.Copy(jpeg, p + 1, table.bucket, 0, 16);
                        int count = 0;
                        foreach (byte codes in table.bucket)
                        {
                            count += codes;
                        }
                        table.alphabet = new byte[count];
                        Array.Copy(jpeg, p + 17, table.alphabet, 0, count);
                        p += 17 + count;
                    }
                }
                else if (marker == 0xC0)
                {
                    channels = new byte[jpeg[p + 5]];
                    jfifInfo.scanMap.quantTableMask = 0;
                    for (int i = 0; i < channels.Length; i++)
                    {
                        channels[i] = jpeg[p + 6 + 3 * i];
                        jfifInfo.scanMap.quantTableMask |= (uint)jpeg[p + 8 + 3 * i] << 8 * i;
                    }
                }
                else if (marker == 0xDA)
                {
                    fastJpegScanStruct_t scanMap = jfifInfo.scanMap;
                    scanMap.scanChannelMask = 0;
                    scanMap.huffmanTableMask = new uint[2];
                    for (int i = 0; i < jpeg[p]; i++)
                    {
                        scanMap.scanChannelMask |= (uint)Array.IndexOf(channels, jpeg[p + 1 + 2 * i]) << 8 * i;
                        scanMap.huffmanTableMask[0] |= (uint)(jpeg[p + 2 + 2 * i] >> 4) << 8 * i;
                        scanMap.huffmanTableMask[1] |= (uint)(jpeg[p + 2 + 2 * i] & 0x0F) << 8 * i;
                    }
                    jfifInfo.bytestreamSize = (uint)(jpeg.Length - end);
                    Marshal.Copy(jpeg, end, jfifInfo.h_Bytestream, jpeg.Length - end);
                    return true;
                }
                pos = end;
            }
            return false;
        }

        public void Dispose()
        {
            surface = null;
        }
    }
}
