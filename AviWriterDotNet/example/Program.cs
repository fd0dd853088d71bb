using System;
using System.IO;
using AviWriterDotNet;

namespace AviExample
{
    class Program
    {
        // Writes an MJPEG AVI from the JPEG files named on the command line; each picture is
        // shown for one second (the header plays 10 frames a second).
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: AviExample output.avi picture1.jpg [picture2.jpg ...]");
                return;
            }

            AviWriter aviWriter = new AviWriter();
            aviWriter.create();
            for (int i = 1; i < args.Length; i++)
            {
                using (FileStream fs = new FileStream(args[i], FileMode.Open, FileAccess.Read))
                {
                    aviWriter.addFrame(fs, 10);
                }
            }
            aviWriter.save(args[0]);
            Console.WriteLine("Wrote " + args[0]);
        }
    }
}
