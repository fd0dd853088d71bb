/*
 * Builds an AVI file in memory and writes it to disk. create starts the buffer with a fixed header
 * taken from a resource, and it must run before addFrame or save. addFrame appends each frame as a
 * "00dc" chunk and records where it sits, its size and its repeat count. save pads the data,
 * writes an "idx1" index with one entry per copy, patches two size fields and writes the bytes
 * out. After save, addFrame returns without writing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace AviWriterDotNet
{
    public class AviWriter
    {
        private MemoryStream m_Avi = null;
        private List<FrameData> m_Frames = null;
        private bool m_Saved = false;
        private int m_NumOfFrames = 0;
        /// <summary>
        /// Holds what save needs to index one stored frame: its padded size, its offset and how
        /// many index entries repeat it.
        /// </summary>
        private class FrameData
        {
            public long size = 0;
            public long offset = 0;
            public int numOfCopies = 0;
        }

        public void create()
        {
            m_Saved = false;

            m_Avi = new MemoryStream();
            m_Frames = new List<FrameData>();
            m_Avi.Write(Properties.Resources.aviheader, 0, Properties.Resources.aviheader.Length);
            m_NumOfFrames = 0;
        }

        public void addFrame(Stream frame, int numOfCopies)
        {
            if (m_Saved)
                return;

            FrameData frameData = new FrameData();
            // A frame written straight after the header gets offset 4.
            frameData.offset = m_Avi.Position - Properties.Resources.aviheader.Length + 4; // +list chunk name 4
            // Rounds the length up to even, so 7 becomes 8 and 8 stays 8.
            frameData.size = (frame.Length + 1) & ~1;
            frameData.numOfCopies = numOfCopies;
            m_Frames.Add(frameData);

            // Counts copies, not stored frames, because save writes one 16-byte index entry per
            // copy while the data is stored only once.
            m_NumOfFrames += numOfCopies;

            byte[] chunkName = System.Text.Encoding.ASCII.GetBytes("00dc");
            m_Avi.Write(chunkName, 0, chunkName.Length);

            byte[] chunkSize = BitConverter.GetBytes((uint)frameData.size);
            m_Avi.Write(chunkSize, 0, chunkSize.Length);

            // Reads from the stream's start, wherever its position was left.
            frame.Position = 0;
            for (int i = 0; i < frame.Length; ++i)
            {
                int value = frame.ReadByte();
                if (value != -1)
                    m_Avi.WriteByte((byte)value);
            }
            // Adds the pad byte when the length was odd, which keeps the chunk's bytes equal to
            // its declared size.
            if (frameData.size != frame.Length)
                m_Avi.WriteByte(0);
        }

        private void alignFile()
        {
            long length = m_Avi.Length;
            // Pads so the length after the JUNK chunk is a multiple of 512. For a length of 1000,
            // the target is 1024 and junkSize is 1024 - 1000 - 8 = 16. If length + 8 is already a
            // multiple of 512, junkSize is 0.
            long targetLength = (m_Avi.Length + 8 + 511) & ~511;
            long junkSize = targetLength - length - 8;

            byte[] chunkName = System.Text.Encoding.ASCII.GetBytes("JUNK");
            m_Avi.Write(chunkName, 0, chunkName.Length);
            byte[] chunkSize = BitConverter.GetBytes((uint)junkSize);
            m_Avi.Write(chunkSize, 0, chunkSize.Length);
            byte[] junk = new byte[junkSize];
            m_Avi.Write(junk, 0, junk.Length);
        }

        public void save(string fileName)
        {
            m_Saved = true;
            alignFile();

            byte[] working = System.Text.Encoding.ASCII.GetBytes("idx1");
            m_Avi.Write(working, 0, working.Length);
            // Each entry is 16 bytes: the name, flags, offset and size, 4 bytes each.
            working = BitConverter.GetBytes(m_NumOfFrames * 16);
            m_Avi.Write(working, 0, working.Length);

            var chunkName = System.Text.Encoding.ASCII.GetBytes("00dc");
            var flags = BitConverter.GetBytes(16);

            foreach (var frameData in m_Frames)
            {
                byte[] size = BitConverter.GetBytes((uint)frameData.size);
                byte[] offset = BitConverter.GetBytes((uint)frameData.offset);
                for (int copyIndex = 0; copyIndex < frameData.numOfCopies; ++copyIndex)
                {
                    m_Avi.Write(chunkName, 0, chunkName.Length);
                    m_Avi.Write(flags, 0, flags.Length);
                    m_Avi.Write(offset, 0, offset.Length);
                    m_Avi.Write(size, 0, size.Length);
                }
            }

            int framesSize = (int)m_Avi.Length - Properties.Resources.aviheader.Length - (m_NumOfFrames * 16) - 4;//-4 = chunk name 'idx1', chunk size

            working = BitConverter.GetBytes(framesSize);
            m_Avi.Seek(520, SeekOrigin.Begin);
            m_Avi.Write(working, 0, working.Length);

            // The value written at offset 4 counts every byte after the first 8.
            int totalSize = (int)m_Avi.Length - 8;
            working = BitConverter.GetBytes(totalSize);
            m_Avi.Seek(4, SeekOrigin.Begin);
            m_Avi.Write(working, 0, working.Length);

            // FileMode.Create replaces any existing file with this name.
            using (FileStream f = new FileStream(fileName, FileMode.Create))
            {
                f.Write(m_Avi.ToArray(), 0, (int)m_Avi.Length);
            }
        }
    }
}
