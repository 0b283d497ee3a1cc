/*
 * Encodes each bitmap to JPEG with the FastVideo encoder and writes a complete JFIF file into a
 * memory stream. compressImage picks a quality from the settings, the sensor speed and a feedback
 * hint, and rebuilds the encoder whenever the frame size changes. bitmapSave copies the locked
 * pixels to the device, encodes them, and has fastJfifStoreToStream write the marker segments
 * built by the Append helpers followed by the encoded bytes. initFast and disposeFast own the
 * native handles and the host byte-stream buffer, and they share them through the jfifInfo,
 * hImportFromHost, srcBuffer and hEncoder fields.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using galrovo.data;
using FastVideo;

namespace galrovo.processing
{
    /// <summary>
    /// Holds one set of native encoder handles, sized for a single frame size at a time.
    /// </summary>
    internal class ImageProcessorFast : ImageProcessor
    {
        private const uint BYTE_SIZE = 8;
        /// <summary>
        /// An 8x8 DCT block gives the 64 entries of an 8-bit quantization table.
        /// </summary>
        private const uint DCT_SIZE = 8;
        /// <summary>
        /// Sixteen is the number of code-length counts in a Huffman table. initFast also uses it as
        /// the restart interval.
        /// </summary>
        private const uint MAX_CODE_LEN = 16;

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);
        
        /// <summary>
        /// Kept between 0 and 4 by adjustCompression. compressImage adds its integer part to the
        /// compression step when videoQuality is -1.
        /// </summary>
        private float compressionHint = 0;

        /// <summary>
        /// compressImage clamps the compression step to at most 9 and maps it to quality (10 -
        /// step) * 9, so a step of 9 gives 9 and a step of 1 gives 81.
        /// </summary>
        private static int COMPRESSION_LEVELS = 10;

        /// <summary>
        /// initFast sets these to -1, so the first frame never matches and always sizes the
        /// encoder.
        /// </summary>
        private int prevWidth;
        private int prevHeight;

        /// <summary>
        /// Carries the encoder configuration, the quantization and Huffman state written to the
        /// header, and the host byte-stream buffer.
        /// </summary>
        private fastJfifInfo_t jfifInfo;
        private fastImportFromHostHandle_t hImportFromHost;
        private fastDeviceSurfaceBufferHandle_t srcBuffer;
        private fastJpegEncoderHandle_t hEncoder;

        public ImageProcessorFast(DataBridge dataBridge, Settings settings) : base(dataBridge, settings)
        {
            this.settings = settings;
        }

        internal override void init()
        {
            prevWidth = -1;
            prevHeight = -1;
        }

        internal override void adjustCompression(bool increase)
        {
            // Raising adds a whole step and lowering takes off only 0.6. From 0, two raises give 2
            // and one lowering gives 1.4, which compressImage truncates to 1.
            if (increase)
                compressionHint += 1;
            else
                compressionHint -= 0.6f;
            if (compressionHint>4)
                compressionHint = 4;
            if (compressionHint<0)
                compressionHint = 0;
            dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Compression hint "+compressionHint);
        }

        protected override void resetAdjustCompression()
        {
            compressionHint = 0;
        }

        /// <summary>
        /// Returns a working processor only if a test encode succeeds. If anything throws, it logs,
        /// frees whatever native resources were made and returns null.
        /// </summary>
        public static ImageProcessorFast checkCompatible(DataBridge dataBridge, Settings settings)
        {
            ImageProcessorFast res = null;
            try
            {
                res = new ImageProcessorFast(dataBridge, settings);
                // Native setup uses 1024x1024, while the probe bitmap is 500x500. The encoded
                // output goes into a stream that is thrown away.
                res.initFast(1024, 1024);

                using (Bitmap bmp = new Bitmap(500, 500))
                {
                    using (MemoryStream stream = new MemoryStream())
                    { 
                        res.bitmapSave(70, bmp, stream);
                    }
                }
                res.disposeFast();
            }
            catch (Exception)
            {
				dataBridge.notifyInfoMsg(DataBridge.LOG_INFO, 0, "Nvidia check failed");
                if (res != null)
                    res.disposeFast();
                res = null;
            }
            return res;
        }

        protected void initFast(int width, int height)
        {
            FastVideo.fastSurfaceFormat_t surfaceFormat = FastVideo.fastSurfaceFormat_t.FASTVIDEO_ARGB8_SURFACE;

            // A non-null jfifInfo means handles from an earlier size still exist. They are freed
            // before new ones are made.
            if (jfifInfo != null)
                disposeFast();

            jfifInfo = new fastJfifInfo_t();
            jfifInfo.jpegFmt = fastJpegFormat_t.FASTVIDEO_JPEG_FORMAT_YUV_420;
            jfifInfo.restartInterval = MAX_CODE_LEN;
            jfifInfo.jpegMode = fastJpegMode_t.FASTVIDEO_JPEG_MODE_BASELINE;
            jfifInfo.bitsPerChannel = Handle_t.GetBitsPerChannelFromSurface(surfaceFormat);

            jfifInfo.width = (uint)width;
            jfifInfo.height = (uint)height;
            // Creates the host-to-device import handle and, through the out parameter, the device
            // surface the encoder reads from. It must run before the encoder is built on
            // srcBuffer.
            hImportFromHost = new fastImportFromHostHandle_t(surfaceFormat, jfifInfo.width, jfifInfo.height, out srcBuffer);

            hEncoder = new fastJpegEncoderHandle_t((uint)width, (uint)height, srcBuffer);
            // The buffer is twice the raw ARGB surface size (pitch times height). The size is then
            // reset to 0, and fastJfifStoreToStream copies encoded bytes only while it is nonzero.
            jfifInfo.bytestreamSize = Handle_t.GetPitchFromSurface(surfaceFormat, jfifInfo.width) * jfifInfo.height;
            jfifInfo.h_Bytestream = Handle_t.Malloc((int)jfifInfo.bytestreamSize * 2);
            jfifInfo.bytestreamSize = 0;
        }

        protected override void compressImage(Bitmap bitmap, Stream stream)
        {
            // Any change in width or height rebuilds every native handle through initFast before
            // encoding.
            if (bitmap.Width!=prevWidth || bitmap.Height!=prevHeight)
            {
                initFast(bitmap.Width, bitmap.Height);
                prevWidth = bitmap.Width;
                prevHeight = bitmap.Height;
            }
            // -1 selects automatic quality. It starts from step 2 with motion boost or step 1
            // without, plus the truncated compressionHint. For values of 0 and above, videoQuality
            // itself is the starting step.
            if (settings.videoQuality == -1)
            {
                if (settings.motionBoost)
                {
                    int speed = dataBridge.getSensorSpeed();
                    int comp = 2 + (int)compressionHint;
                    if (speed != 0)
                    {
                        // Speed scales the step up by speed/5 of the 9-step range. With hint 0 and
                        // speed 2 the step is 2 + 3 = 5, so quality is 45. Speed 10 gives 2 + 18,
                        // which is clamped to 9, so quality is 9.
                        comp = comp + (int)(speed / 5.0f * (COMPRESSION_LEVELS - 1));
                    }
                    comp = Math.Min(COMPRESSION_LEVELS - 1, comp);
                    // The stream must be a MemoryStream, because the cast throws for any other
                    // stream type.
                    bitmapSave((COMPRESSION_LEVELS - comp) * 9, bitmap, (MemoryStream)stream);
                }
                else
                {
                    int comp = 1 + (int)compressionHint;
                    comp = Math.Min(COMPRESSION_LEVELS - 1, comp);
                    bitmapSave((COMPRESSION_LEVELS - comp) * 9, bitmap, (MemoryStream)stream);
                }
            }
            if (settings.videoQuality >= 0)
            {
                if (settings.motionBoost)
                {
                    int speed = dataBridge.getSensorSpeed();
                    int comp = settings.videoQuality;
                    if (speed != 0)
                    {
                        // Unlike the automatic branch, any nonzero speed here adds one extra step.
                        // With videoQuality 3 and speed 1, the step is 3 + 1 + 1 = 5, giving
                        // quality 45.
                        comp = comp + (int)(speed / 5.0f * (COMPRESSION_LEVELS - 1)) + 1;
                    }
                    comp = Math.Min(COMPRESSION_LEVELS - 1, comp);
                    bitmapSave((COMPRESSION_LEVELS - comp) * 9, bitmap, (MemoryStream)stream);
                }
                else
                {
                    int comp = settings.videoQuality;
                    comp = Math.Min(COMPRESSION_LEVELS - 1, comp);
                    bitmapSave((COMPRESSION_LEVELS - comp) * 9, bitmap, (MemoryStream)stream);
                }
            }
        }

        private void bitmapSave(int compression, Bitmap _source, MemoryStream stream)
        {
            // The bitmap stays locked as 24-bit RGB while the copy and the encode run. It is
            // unlocked only after the JPEG has been written to the stream.
            BitmapData bmpData = _source.LockBits(new Rectangle(0, 0, _source.Width, _source.Height), 
                                                  ImageLockMode.ReadOnly, 
                                                  PixelFormat.Format24bppRgb);
            hImportFromHost.Copy(bmpData.Scan0, (uint)bmpData.Width, (uint)bmpData.Stride, (uint)bmpData.Height);
            // The quality byte comes from compressImage. If Encode returns false, nothing is
            // written for this frame.
            if (hEncoder.Encode((byte)compression, jfifInfo))
            {
                fastJfifStoreToStream(stream, jfifInfo);
            }
            _source.UnlockBits(bmpData);
        }

        /// <summary>
        /// Checks each handle for null, so it runs even after a partial initFast. Clearing jfifInfo
        /// tells initFast there is nothing left to free.
        /// </summary>
        private void disposeFast()
        {
            if (hEncoder != null)
                hEncoder.Dispose();
            if (hImportFromHost != null)
                hImportFromHost.Dispose();
            if (srcBuffer != null)
                srcBuffer.Dispose();
            if (jfifInfo != null)
                Handle_t.Free(jfifInfo.h_Bytestream);
            jfifInfo = null;
        }

        internal override void endInternal()
        {
            disposeFast();
        }

        /// <summary>
        /// BinaryWriter writes little-endian, so swapping the bytes first puts JPEG's big-endian
        /// values in the right order. 0xFFDB becomes 0xDBFF and is written as FF DB.
        /// </summary>
        private static ushort BE2LE(ushort val)
        {
            return (ushort)(((val & 0xFF) << 8) | ((val >> 8) & 0xFF));
        }

        /// <summary>
        /// Reads byte number pos from a packed word. With map 0x00010100, pos 0 gives 0, pos 1
        /// gives 1 and pos 2 gives 1.
        /// </summary>
        private static uint Map_host(uint map, uint pos)
        {
            return ((map >> ((int)pos * 8)) & 0xFF);
        }

        private static byte ChannelLabelFromChannelPos(byte channelPos)
        {
            // Channel positions 0, 1 and 2 give the component ids 13, 16 and 19. SOF0 and SOS both
            // use this mapping, so their ids match.
            return (byte)(channelPos * 3 + 13);
        }

        private static void AppendDQT(Stream _stream, fastQuantTable_t q, byte Pq, byte Tq)
        {
            BinaryWriter binaryWriter = new BinaryWriter(_stream);
            binaryWriter.Write(BE2LE(0xFFDB));
            // The length counts itself (2), the precision and id byte (1) and the table. That is
            // 64 bytes for 8-bit (0x43 = 67) or 128 bytes for 16-bit (131).
            binaryWriter.Write(BE2LE((ushort)(0x43 + 64 * Pq)));  /*length*/
            // The high nibble is the precision (1 means 16-bit entries) and the low nibble is the
            // table slot.
            binaryWriter.Write((byte)((Pq << 4) | Tq));

            if (q.data != null)
            {
                if (Pq == 1) /* 16 bit */
                {
                    for (int i = 0; i < q.data.Length; i++)
                    {
                        binaryWriter.Write(q.data[i]);
                    }

                }
                else
                {
                    for (int i = 0; i < DCT_SIZE * DCT_SIZE; i++)
                    {
                        binaryWriter.Write((byte)q.data[i]);
                    }
                }
            }
        }

        private static void AppendDHT(Stream _stream, fastHuffmanTable_t table, byte Tc, byte Th)
        {
            UInt32 numOfAlphabetsInBytestream = 0;

            // The sixteen bucket counts sum to the number of symbols that follow them.
            for (uint i = 0; i < MAX_CODE_LEN; i++)
                numOfAlphabetsInBytestream += table.bucket[i];

            BinaryWriter binaryWriter = new BinaryWriter(_stream);
            binaryWriter.Write(BE2LE(0xFFC4));
            // 0x13 = 19 covers the 2-byte length, the class and id byte, and the 16 counts. The
            // symbol count is added to that.
            binaryWriter.Write(BE2LE((ushort)(0x13 + numOfAlphabetsInBytestream)));
            binaryWriter.Write((byte)((Tc << 4) | Th));
            binaryWriter.Write(table.bucket);
            for (UInt32 i = 0; i < numOfAlphabetsInBytestream; i++)
                binaryWriter.Write(table.alphabet[i]);
        }

        private static void AppendSOF0(Stream _stream,
                               ushort H,
                               ushort W,
                               uint bitsPerChannel,
                               fastJpegScanStruct_t scanStruct,
                               fastJpegFormat_t samplingFmt)
        {
            byte NumOfchs = (byte)((samplingFmt == fastJpegFormat_t.FASTVIDEO_JPEG_FORMAT_MONO) ? 1 : 3);

            BinaryWriter binaryWriter = new BinaryWriter(_stream);
            // 0xFFC0 (baseline) is used only for 8-bit samples. Any other depth gets 0xFFC1.
            binaryWriter.Write(BE2LE((ushort)((bitsPerChannel == 8) ? 0xFFC0 : 0xFFC1)));
            // A length of 8 plus 3 bytes per component gives 17 for three channels and 11 for
            // mono.
            binaryWriter.Write(BE2LE((ushort)(8 + 3 * NumOfchs)));
            binaryWriter.Write((byte)bitsPerChannel);
            binaryWriter.Write(BE2LE(H));
            binaryWriter.Write(BE2LE(W));
            binaryWriter.Write(NumOfchs);

            // Only the first component gets factors of 2. For the YUV 420 format that initFast
            // sets, the first component gets sampling byte 0x22 and the other two get 0x11.
            uint[] horzSampls = {
                (uint)((samplingFmt == fastJpegFormat_t.FASTVIDEO_JPEG_FORMAT_YUV_420) ? 2 : 1),
                1,
                1
            };

            uint[] vertSampls = {
                (uint)((samplingFmt == fastJpegFormat_t.FASTVIDEO_JPEG_FORMAT_YUV_420 || samplingFmt == fastJpegFormat_t.FASTVIDEO_JPEG_FORMAT_YUV_422) ? 2 : 1),
                1,
                1
             };


            for (byte i = 0; i < NumOfchs; i++)
            {
                byte chId = ChannelLabelFromChannelPos(i);
                byte h_v_Samplings = (byte)((vertSampls[i] << 4) | horzSampls[i]);
                // Reads the quantization table slot for channel i out of the packed mask.
                // AppendHeader emits a DQT segment for every slot referenced here.
                byte QTable = (byte)Map_host(scanStruct.quantTableMask, i);

                binaryWriter.Write(chId);
                binaryWriter.Write(h_v_Samplings);
                binaryWriter.Write(QTable);
            }
        }

        private static void AppendSOS(Stream _stream,
                              fastJpegFormat_t samplingFmt,
                              fastJpegScanStruct_t scanStruct)
        {
            byte NumOfchs = (byte)((samplingFmt == fastJpegFormat_t.FASTVIDEO_JPEG_FORMAT_MONO) ? 1 : 3);

            BinaryWriter binaryWriter = new BinaryWriter(_stream);
            binaryWriter.Write(BE2LE(0xFFDA));
            // A length of 6 plus 2 bytes per component gives 12 for three channels.
            binaryWriter.Write(BE2LE((ushort)(6 + 2 * NumOfchs)));
            binaryWriter.Write(NumOfchs);
            byte i;
            for (i = 0; i < NumOfchs; i++)
            {
                byte chNum = ChannelLabelFromChannelPos((byte)Map_host(scanStruct.scanChannelMask, i));
                // The DC table number goes in the high nibble and the AC table number in the low
                // nibble, taken from the two packed Huffman masks.
                byte DCnumAC = (byte)((Map_host(scanStruct.huffmanTableMask[0], i) << 4) | Map_host(scanStruct.huffmanTableMask[1], i));
                binaryWriter.Write(chNum);
                binaryWriter.Write(DCnumAC);
            }

            byte firstSpecMeaning = 0;
            // A spectral range of 0 to 63 with approximation 0 selects a full sequential scan, as
            // baseline JPEG requires.
            byte secondSpecMeaning = 0x3f;
            byte approxBitPosition = 0;
            binaryWriter.Write(firstSpecMeaning);
            binaryWriter.Write(secondSpecMeaning);
            binaryWriter.Write(approxBitPosition);
        }

        private static void AppendSOI(Stream _stream)
        {
            BinaryWriter binaryWriter = new BinaryWriter(_stream);
            binaryWriter.Write(BE2LE(0xFFD8));
        }

        private static void AppendDRI(Stream _stream, ushort restartInterval)
        {
            BinaryWriter binaryWriter = new BinaryWriter(_stream);
            binaryWriter.Write(BE2LE(0xFFDD));
            // The DRI segment length is always 4: the length field plus the 2-byte interval.
            binaryWriter.Write(BE2LE(4));
            binaryWriter.Write(BE2LE(restartInterval));
        }

        private static void AppendAPP0(Stream _stream)
        {
            //Described in JFIF 7.1 Internal, JFIF markers
            byte[] JFIFdescr = {
                0x4A,                //0
                0x46,                //1'
                0x49,                //2'
                0x46,                //3'
                0x0,                 //4
                0x1,                 //5'
                0x1,                 //6'
                0x0, //units for resolution
                0x0, //high x density
                0x1, //low  x density
                0x0, //high y density
                0x1, //low  y density
                0x0, //thumb m_width
                0x0, //thumb m_heigth
            };

            BinaryWriter binaryWriter = new BinaryWriter(_stream);
            binaryWriter.Write(BE2LE(0xFFE0));
            // The length field counts its own two bytes, giving 16 for the 14-byte descriptor.
            binaryWriter.Write(BE2LE((ushort)(JFIFdescr.Length + 2)));
            binaryWriter.Write(JFIFdescr);
        }

        private static void AppendAPP(Stream _stream, fastJpegExifSection_t exif)
        {
            BinaryWriter binaryWriter = new BinaryWriter(_stream);
            binaryWriter.Write(BE2LE(exif.exifCode));
            // The length covers the payload plus the 2-byte length field. The payload is copied
            // out of unmanaged memory at exifData.
            binaryWriter.Write(BE2LE((ushort)(exif.exifLength + 2)));

            if (exif.exifLength > 0)
            {
                byte[] tmpBuf = new byte[exif.exifLength];

                Marshal.Copy(exif.exifData, tmpBuf, 0, exif.exifLength);

                for (int i = 0; i < exif.exifLength; i++)
                {
                    binaryWriter.Write(tmpBuf[i]);
                }
            }
        }

        private static void AppendHeader(Stream _stream,
                             ushort imageH,
                             ushort imageW,
                             uint bitsPerChannel,
                             fastJpegQuantState_t quantState,
                             fastJpegHuffmanState_t huffmanState,
                             fastJpegScanStruct_t scanMap,
                             fastJpegFormat_t samplingFmt,
                             ushort restartInterval,
                             fastJpegExifSection_t[] exifSections)
        {
            // Segments go in this order: SOI, then the application segments, the DQT tables, SOF,
            // the DHT tables, DRI and finally SOS. The caller appends the entropy-coded data right
            // after SOS.
            AppendSOI(_stream);

            // APP0 is written only when no exif sections are given. fastJfifStoreToStream always
            // passes null, so APP0 is always written.
            if (exifSections == null || exifSections.Length == 0)
            {
                AppendAPP0(_stream);
            }
            else
            {
                for (int i = 0; i < exifSections.Length; i++)
                {
                    AppendAPP(_stream, exifSections[i]);
                }
            }

            // Records which of the four quantization slots the channels use, so each is emitted
            // once. A slot index above 3 in the mask would throw.
            bool[] quanttablesByMask = new bool[4]; /*set of all quant tables by mask channel*/
            // The first index is the class (0 for DC, 1 for AC) and the second is the table id. A
            // mask value above 1 would be out of range.
            bool[,] huffmantablesByMask = new bool[2, 2];/*set of DC and AC tables by channel mask*/

            uint numOfchannels = (uint)((samplingFmt == fastJpegFormat_t.FASTVIDEO_JPEG_FORMAT_MONO) ? 1 : 3);

            for (byte i = 0; i < numOfchannels; i++)
            {
                byte channelMask = (byte)Map_host(scanMap.quantTableMask, i);
                quanttablesByMask[channelMask] = true;
            }


            for (byte i = 0; i < 2; i++)
            {
                for (byte ch = 0; ch < numOfchannels; ch++)
                {
                    byte usedHuffTable = (byte)Map_host(scanMap.huffmanTableMask[i], ch);
                    huffmantablesByMask[i, usedHuffTable] = true;
                }
            }

            for (byte i = 0; i < 4; i++)
            {
                if (quanttablesByMask[i])
                {
                    AppendDQT(_stream,
                              quantState.table[i],
                              (byte)((bitsPerChannel == 12) ? 1 : 0),
                              i);
                }
            }

            AppendSOF0(_stream,
                       imageH,
                       imageW,
                       bitsPerChannel,
                       scanMap,
                       samplingFmt);

            for (byte i = 0; i < 2; i++)
            {
                for (byte j = 0; j < 2; j++)
                {
                    if (huffmantablesByMask[i, j])
                    {
                        AppendDHT(_stream,
                                  huffmanState.table[i * 2 + j],
                                  i,
                                  j);
                    }
                }
            }
            AppendDRI(_stream, restartInterval);
            AppendSOS(_stream, samplingFmt, scanMap);
        }

        private fastStatus_t fastJfifStoreToStream(MemoryStream stream, fastJfifInfo_t jfifInfo)
        {
            AppendHeader(stream,
                         (ushort)jfifInfo.height,
                         (ushort)jfifInfo.width,
                         jfifInfo.bitsPerChannel,
                         jfifInfo.quantState,
                         jfifInfo.huffmanState,
                         jfifInfo.scanMap,
                         jfifInfo.jpegFmt,
                         (ushort)jfifInfo.restartInterval,
                         null);

            // The encoded bytes are copied out of the native host buffer and appended right after
            // the SOS header. The method returns OK whether or not any bytes were copied.
            if (jfifInfo.bytestreamSize > 0 && jfifInfo.h_Bytestream != IntPtr.Zero)
            {
                byte[] jpeg = new byte[jfifInfo.bytestreamSize];

                Marshal.Copy(jfifInfo.h_Bytestream, jpeg, 0, jpeg.Length);

                stream.Write(jpeg, 0, jpeg.Length);
            }

            return fastStatus_t.FASTVIDEO_OK;
        }
    }
}
