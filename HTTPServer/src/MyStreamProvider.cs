/*
 * Builds responses in memory instead of reading files. An identifier ending in .jpg gets a 100 by
 * 100 JPEG with the identifier drawn on it. Any other identifier gets an HTML page showing it with
 * an image tag for 111.jpg, so the browser's follow-up request lands in the image branch.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace HTTPServer
{
    public class MyStreamProvider : IStreamProvider
    {
        public Stream GetStream(HttpProcessor processor, string identifier)
        {
            MemoryStream ms = new MemoryStream();

            // The match is case-sensitive, so only a lower-case .jpg extension produces an image.
            if (identifier.EndsWith(".jpg"))
            {
                Bitmap b = new Bitmap(100, 100);
                Graphics g = Graphics.FromImage(b);
                Font f = new Font("Arial",8);

                g.FillRectangle(Brushes.White, 0,0,b.Size.Width, b.Size.Height);
                g.DrawRectangle(Pens.Silver, 0, 0, b.Size.Width - 1, b.Size.Height - 1);
                g.DrawString(identifier, f,Brushes.Black, 0, 0);

                b.Save(ms, ImageFormat.Jpeg);
                f.Dispose();
                g.Dispose();
                b.Dispose();
            }
            else
            {
                StreamWriter sw = new StreamWriter(ms);
                sw.Write("<html><body bgcolor=\"yellow\">" + identifier + "<BR><a href=\"test!!!!\"><img src=\"111.jpg\"></a></body></html>");
                sw.Flush();
            }

            // Rewinds to the start because writeURL reads from the stream's current position.
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }
    }
}
