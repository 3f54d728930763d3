using System;
using System.IO;
using NAudio.Wave;  // Include the NAudio.Wave namespace 
using Pacsgear.DicomLib;

namespace QCImage
{
    public class WaveFile : IDisposable
    {
        public MemoryStream WaveBuffer;

        private BinaryWriter writer;
        
        private WaveOut wo;

        private WaveFileReader wfr;

        /// <summary>
        /// When set, this must be a Viewport, because wo_PlaybackStopped casts it.
        /// </summary>
        public object Tag;
        
        public WaveFile()
        {
            WaveBuffer = new MemoryStream();
            writer = new BinaryWriter(WaveBuffer);
        }
        /// <summary>
        /// Only the player is released. A failure while disposing it is ignored, and the field is
        /// cleared so the null checks elsewhere skip it.
        /// </summary>
        public void Dispose()
        {
            if (wo != null)
            {
                try { wo.Dispose(); } catch { }
            }
            wo = null;
        }
        
        // data_in needs to be the raw data yet the byte dereferences will always be little endian, so switch beforehand
        private void SetUp(int n_channels, int n_samplespersec, int n_bitspersample, byte [] wf_data)
        {
            WaveHeader h = new WaveHeader();
            WaveFormatChunk fmt = new WaveFormatChunk((ushort) n_channels,(uint) n_samplespersec,(ushort) n_bitspersample);
            WaveDataChunk dat = new WaveDataChunk(wf_data);
            // The header goes out first with length 0, then fmt and data, and Update patches the
            // length last. It needs the final stream size, so this order must stay.
            h.Write(writer);
            fmt.Write(writer);
            dat.Write(writer);
            h.Update(writer);
            // Update leaves the position at offset 8. Rewinding lets WaveFileReader parse from the
            // RIFF tag.
            WaveBuffer.Position = 0;
        }

        // This will only support raw uncompressed waveforms
        private void SetUp(DicomObject DO, string transfer_syntax)
        {
            byte[] b = null;
            DO.GetB(0x5400, 0x1010, ref b);

            int n_channels = 0;
            DO.GetI(0x3A, 0x05, ref n_channels);
            string s = "";
            // The sampling frequency is read as a string and converted with Image.atoi.
            DO.GetS(0x3A, 0x1A, ref s);
            int n_bitspersample = 0;
            DO.GetI(0x5400, 0x1004, ref n_bitspersample);
            
            // Transfer syntax 1.2.840.10008.1.2.2 is Explicit VR Big Endian, but WAV samples are
            // little-endian. Swapping adjacent byte pairs reverses 16-bit samples, and a trailing
            // odd byte is left as is. Single-byte samples have nothing to swap.
            if (transfer_syntax == "1.2.840.10008.1.2.2" && n_bitspersample > 8)
            {
                byte byte_tmp;
                //need to flip the bytes
                for (int j = 0; j + 1 < b.Length; j += 2)
                {
                    byte_tmp = b[j];
                    b[j] = b[j + 1];
                    b[j + 1] = byte_tmp;
                }
            }

            SetUp(n_channels, Image.atoi(s), n_bitspersample, b);
        }

        public WaveFile(Image img) : this()
        {
            // With no image or data set, wfr and wo stay null, so Play, Position and Stop do
            // nothing.
            if (img == null || img.DO == null) 
                return;
            // Any exception is swallowed, so a waveform that cannot be parsed or opened leaves the
            // image without sound.
            try
            { 
                // Only the first item of the waveform sequence (5400,0100) is played.
                TagValue tv = img.DO.GetVR(0x5400, 0x0100);
                if (tv != null)
                {
                    String syntax = null;
                    // The transfer syntax UID from the file meta group decides whether sample
                    // bytes get swapped.
                    img.DO.GetFileMetaInformation().GetS(0x02, 0x10, ref syntax);
                    DicomObject DO = (DicomObject) tv.GetTagList().GetTag(0).Value;

                    SetUp(DO, syntax);
                    // The reader must wrap the buffer only after SetUp has rewound it.
                    wfr = new WaveFileReader(WaveBuffer);
                    wo = new WaveOut();
                    wo.PlaybackStopped += wo_PlaybackStopped;
                    wo.Init(wfr);
                }
            }
            catch { }
        }

        /// <summary>
        /// With no viewport, playback restarts only if the player still reports Playing. With a
        /// viewport, it restarts whenever the viewport is cineing, at the share of the audio
        /// matching the current frame. For example, index 5 of 20 images with Length 40000 gives
        /// Position 10000.
        /// </summary>
        void wo_PlaybackStopped(object sender, EventArgs e)
        {
            Viewport v = null;
            // If still playing, consider as still cineing.
            bool restart = wo.PlaybackState == PlaybackState.Playing;
            if (Tag != null)
            { 
                v = (Viewport) Tag;
                restart = v.cine;
            }
            if (restart)
            {
                try
                {
                    wo.Stop();
                    if (v != null)
                        wfr.Position = v.index * wfr.Length / v.imgs.Count;
                    else wfr.Position = 0;
                    wo.Play();
                }
                catch { }
            }
        }

        public void Position(float position) 
        {
            try
            {
                if (wfr == null || wo == null)
                    return;
                long l = (int)Math.Round(position * wfr.Length);
                // A seek happens only if the target is past offset 0, the reader is not at the
                // end, and the jump is over a tenth of the length. This keeps small drift during
                // cine from causing repeated pause and seek. With Length 40000 and position 0.5, a
                // reader at 17000 stays (0.075) but one at 15000 seeks (0.125).
                if (l > 0 && /* not first frame */
                    wfr.Position < wfr.Length && /* not last frame */
                    (float)Math.Abs(wfr.Position-l)/wfr.Length > .1) /* frame moved enough */
                {
                    wo.Pause();
                    wfr.Position = l;
                    wo.Resume();
                }
            }catch{}
        }
        public void Play(float position)
        {
            try
            {
                if (wfr == null || wo == null)
                    return;
                // Unlike Position, this always seeks to the given fraction before starting.
                wfr.Position = (int)Math.Round(position * wfr.Length);
                wo.Play();
            }
            catch { }
        }
        public void Stop()
        {
            try
            {
                if (wo != null)
                    wo.Stop();
            }
            catch { }
        }
        #region Data
        class WaveHeader
        {
            public string sGroupID; // RIFF
            public uint dwFileLength; // total file length minus 8, which is taken up by RIFF
            public string sRiffType; // always WAVE

            /// <summary>
            /// Initializes a new instance of WaveHeader.
            /// </summary>
            public WaveHeader()
            {
                dwFileLength = 0;
                sGroupID = "RIFF";
                sRiffType = "WAVE";
            }

            /// <summary>
            /// Writes the wave file header to a stream
            /// </summary>
            /// <param name="writer">The BinaryWriter used to write WaveHeader contents.</param>
            public void Write(BinaryWriter writer)
            {
                // Enter data into the header
                writer.Write(sGroupID.ToCharArray());
                // BinaryWriter's default UTF-8 encoding writes each ASCII char of the IDs as one
                // byte, so each ID takes four bytes.
                writer.Write((UInt32) dwFileLength);
                writer.Write(sRiffType.ToCharArray());
            }

            /// <summary>
            /// Updates the total filesize.  Should be called once all the data chunks have been written.
            /// </summary>
            /// <param name="writer">The BinaryWriter used to write WaveHeader contents.</param>
            public void Update(BinaryWriter writer)
            {
                writer.Seek(4, SeekOrigin.Begin);
                UInt32 filesize = (UInt32) writer.BaseStream.Length;
                // The RIFF length counts everything after its first 8 bytes. With 1000 data bytes,
                // the file is 12 + 24 + 8 + 1000 = 1044 and this writes 1036. BaseStream.Length is
                // used, so the stream must hold only this file.
                writer.Write((UInt32) (filesize - 8));
            }
        }
        class WaveFormatChunk
        {
            public string sChunkID; // Four bytes: "fmt "
            public uint dwChunkSize; // Length of the format data in bytes
            public ushort wFormatTag; // 1 (MS PCM)

            public ushort wChannels; // Number of channels in the audio data
            public uint dwSamplesPerSec; // Samples per second. frequency of the audio data
            public uint dwAvgBytesPerSec; // For estimating RAM allocation
            public ushort wBlockAlign; // Sample frame size, in bytes
            public ushort wBitsPerSample; // Bits per sample

            /// <summary>
            /// Initializes a new instance of WaveFormatChunk.
            /// </summary>
            public WaveFormatChunk(ushort n_ch, uint n_samplespersec, ushort n_bitspersample)
            {
                sChunkID = "fmt ";
                // 16 is the byte count of the PCM fields written after the size: 2+2+4+4+2+2.
                dwChunkSize = 16;
                wFormatTag = 1;

                wChannels = n_ch;
                dwSamplesPerSec = n_samplespersec;
                wBitsPerSample = n_bitspersample;
                // Block align is channels times whole bytes per sample. Two channels at 16 bits
                // give 4, and at 8000 Hz that is 32000 bytes per second. Integer division drops
                // spare bits, so 12 bits counts as 1 byte.
                wBlockAlign = (ushort)(wChannels * (wBitsPerSample / 8));
                dwAvgBytesPerSec = dwSamplesPerSec * wBlockAlign;
            }

            /// <summary>
            /// Writes the WaveFormatChunk to a stream
            /// </summary>
            /// <param name="writer">The BinaryWriter used to write WaveFormatChunk contents.</param>
            public void Write(BinaryWriter writer)
            {
                writer.Write(sChunkID.ToCharArray());
                writer.Write((UInt32) dwChunkSize);
                writer.Write((UInt16) wFormatTag);
                writer.Write((UInt16) wChannels);
                writer.Write((UInt32) dwSamplesPerSec);
                writer.Write((UInt32) dwAvgBytesPerSec);
                writer.Write((UInt16) wBlockAlign);
                writer.Write((UInt16) wBitsPerSample);
            }
        }
        class WaveDataChunk
        {
            public string sChunkID; // "data"
            public uint dwChunkSize;
            public byte[] data;

            /// <summary>
            /// Initializes a new instance of WaveDataChunk.
            /// </summary>
            public WaveDataChunk(byte[] in_data)
            {
                data = in_data;
                // in_data must not be null; its length becomes the data chunk size.
                dwChunkSize = (uint)data.Length;
                sChunkID = "data";
            }
            /// <summary>
            /// Writes the WaveDataChunk to a stream.
            /// </summary>
            /// <param name="writer">The BinaryWriter used to write WaveDataChunk contents.</param>
            public void Write(BinaryWriter writer)
            {
                writer.Write(sChunkID.ToCharArray());
                writer.Write((UInt32) dwChunkSize);
                writer.Write((byte[]) data);
            }
        }
        #endregion
    }
}
