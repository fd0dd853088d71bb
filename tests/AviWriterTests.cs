using System;
using System.IO;
using System.Text;
using AviWriterDotNet;
using Xunit;

public class AviWriterTests
{
    [Fact]
    public void Smoke()
    {
        var w = new AviWriter();
        w.create();
        w.addFrame(new MemoryStream(new byte[] { 1, 2, 3 }), 2);
        string f = Path.GetTempFileName();
        w.save(f);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(File.ReadAllBytes(f), 0, 4));
    }
}
