/*
 * Saves AVI files with AviWriter and checks their bytes: the RIFF and movi layout, one idx1 entry
 * per copy asked of addFrame, chunks padded to even length, and that frames added after a save are
 * left out while a save to a path that can't be written throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AviWriterDotNet;
using Xunit;

public class AviWriterTests
{
    static string Tag(byte[] b, int at) { return Encoding.ASCII.GetString(b, at, 4); }
    static int U32(byte[] b, int at) { return BitConverter.ToInt32(b, at); }

    [Fact]
    public void SavedFileHasRiffMoviAndOneIndexEntryPerCopy()
    {
        byte[] odd = { 0xFF, 0xD8, 1, 0xFF, 0xD9 }, even = { 0xFF, 0xD8, 2, 3, 0xFF, 0xD9 };
        var w = new AviWriter();
        w.create();
        w.addFrame(new MemoryStream(odd), 2);
        var written = new MemoryStream();
        written.Write(even, 0, even.Length);         // left at its end, as right after writing the picture
        w.addFrame(written, 3);
        string f = Path.GetTempFileName();
        w.save(f);
        byte[] b = File.ReadAllBytes(f);
        File.Delete(f);

        Assert.Equal("RIFF", Tag(b, 0));
        Assert.Equal(b.Length - 8, U32(b, 4));
        Assert.Equal("AVI ", Tag(b, 8));
        Assert.Equal("LIST", Tag(b, 516));
        Assert.Equal("movi", Tag(b, 524));
        int idx = 524 + U32(b, 520);                 // the movi list ends where idx1 starts
        Assert.Equal("idx1", Tag(b, idx));
        // addFrame's second argument is a copy count, so 2 copies of odd plus 3 of even give five
        // index entries of 16 bytes each.
        Assert.Equal(5 * 16, U32(b, idx + 4));
        Assert.Equal(b.Length, idx + 8 + 5 * 16);

        byte[][] frames = { odd, odd, even, even, even };
        for (int i = 0; i < 5; i++)
        {
            // An entry's chunk offset at +8 counts from the movi tag at 524, and its size is at
            // +12.
            int e = idx + 8 + i * 16, chunk = 524 + U32(b, e + 8), size = U32(b, e + 12);
            Assert.Equal("00dc", Tag(b, e));
            Assert.Equal("00dc", Tag(b, chunk));
            Assert.Equal(size, U32(b, chunk + 4));
            // Since + binds tighter than &, this rounds the length up to even: 5 gives 6, and 6
            // stays 6.
            Assert.Equal(frames[i].Length + 1 & ~1, size);
            Assert.Equal(frames[i], b.Skip(chunk + 8).Take(frames[i].Length).ToArray());
        }
        // The odd frame is padded with a zero byte, so the next chunk starts at an even offset.
        Assert.Equal(0, b[528 + 8 + 5]);
        // The third entry, the first even frame, starts after the first chunk's 8-byte header and
        // 6 padded data bytes.
        Assert.Equal(528 + 8 + 6, 524 + U32(b, idx + 8 + 2 * 16 + 8));
    }

    [Fact]
    public void FramesAddedAfterSaveAreIgnored()
    {
        var w = new AviWriter();
        w.create();
        w.addFrame(new MemoryStream(new byte[] { 1, 2 }), 1);
        string f = Path.GetTempFileName();
        w.save(f);
        w.addFrame(new MemoryStream(Encoding.ASCII.GetBytes("LATE")), 4);
        // Saving again after a late addFrame shows the late frame never reaches the file.
        w.save(f);
        byte[] b = File.ReadAllBytes(f);
        File.Delete(f);

        Assert.DoesNotContain("LATE", Encoding.ASCII.GetString(b));
        int idx = 524 + U32(b, 520);
        Assert.Equal(16, U32(b, idx + 4));
        // A file that can't be written is the caller's to know of.
        Assert.ThrowsAny<IOException>(() => w.save(Path.Combine(f, "x.avi")));
    }
}
