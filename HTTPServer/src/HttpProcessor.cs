/*
 * Handles one accepted client connection. process reads everything the client has sent into
 * memory. parseRequest and readHeaders then consume the request line and headers, counting their
 * length in positionInStream, and the remaining bytes become the body, kept as PostData and
 * PostText for POST. writeURL asks the IStreamProvider for a stream for the URL and sends it after
 * a 200 header, or sends a 404 page on any failure. A static counter of running processors limits
 * keep-alive and rejects requests when too many are active.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Web;

namespace HTTPServer
{
    public class HttpProcessor
    {
        public Socket s;
        private NetworkStream ns;
        private StreamWriter sw;
        private StreamReader sr;
        private string method;
        private string url;
        private string protocol;
        public Hashtable headers;
        public StringBuilder RequestText = new StringBuilder();
        /// <summary>
        /// Raw request line as read; also echoed in verbose logs by writeResult.
        /// </summary>
        private string request;
        private IStreamProvider SP;
        private bool BlockAboveRoot;
        /// <summary>
        /// Read by FileStreamProvider as the directory that requested paths must stay inside.
        /// </summary>
        public readonly string DocRoot;
        public bool keepAlive = false;
        /// <summary>
        /// Counts parseRequest calls on this processor; it is reported in verbose logs.
        /// </summary>
        private int numRequests = 0;
        private bool verbose = HttpServer.verbose;
        public byte[] PostData;
        public string PostText;
        /// <summary>
        /// When true, writeResult writes no status line or headers; writeURL sets it back to false
        /// before reporting a failure.
        /// </summary>
        public bool SupressHeaders;
        /// <summary>
        /// Copy buffer for writeURL, so each chunk written to the socket is at most 4096 bytes.
        /// </summary>
        private byte[] bytes = new byte[4096];
        /// <summary>
        /// Characters consumed by the request line, headers and blank line, counting each line
        /// ending as CR LF; process seeks to it to find where the body starts.
        /// </summary>
        private int positionInStream = 0;
        /// <summary>
        /// Sent as Content-Type; it is replaced only when the provider returns a FileStream.
        /// </summary>
        private string contentType = "text/html";

        public HttpProcessor(IStreamProvider sp, string docRoot, bool blockAboveRoot, Socket s)
        {
            this.s = s;
            SP = sp;
            DocRoot = docRoot;
            BlockAboveRoot = blockAboveRoot;
            // Header names are matched without regard to case, so Content-Length and
            // content-length are the same key.
            headers = new Hashtable(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Process an incoming HTTP request.  
        /// </summary>
        public void process()
        {
            //Mark beginning of call
            positionInStream = 0;

            
            try
            {
                // Counts processors currently inside process; parseRequest and the keep-alive
                // check read this shared value.
                Interlocked.Increment(ref threads);
                
                // we can't use a StreamReader for input, because it buffers up extra data on us inside it's
                // "processed" view of the world, and we want the data raw after the headers
                ns = new NetworkStream(s);
                // we probably shouldn't be using a streamwriter for all output from handlers either
                sw = new StreamWriter(ns);

                MemoryStream workingStream = new MemoryStream();

                {
                    int bytes = 0;
                    byte[] buffer = new byte[10000];
                    
                    bool RefireReceive;
                    do
                    {
                        try
                        {
                            // With a 100 ms timeout, reading ends when the client pauses or
                            // closes; a timeout throws, which stops the loop with whatever has
                            // already arrived.
                            ns.ReadTimeout = 100;
                            bytes = ns.Read(buffer, 0, buffer.Length);
                        }
                        catch
                        {
                            break;
                        }
                        workingStream.Write(buffer, 0, bytes);

                        RefireReceive = bytes > 0;
                    } while (RefireReceive);

                    // Rewinds so the request line and headers are parsed from the first byte
                    // received.
                    workingStream.Seek(0, SeekOrigin.Begin);

                    bool Success;
                    //Wait for more data if needed
                    Success = false;
                    sr = new StreamReader(workingStream);
                    // parseRequest and readHeaders write their own error responses for malformed
                    // input.
                    parseRequest();
                    readHeaders();

                    // Without a Content-Length header the expected body size stays 0.
                    int ContentSize = 0;
                    if (headers.ContainsKey("Content-Length"))
                    {
                        // int.Parse throws on a non-numeric value; the outer handler catches it
                        // and logs it.
                        ContentSize = int.Parse(headers["Content-Length"].ToString());
                    }

                    // Skips past the request line and headers so only the body bytes are copied
                    // into SourceStream.
                    workingStream.Seek(positionInStream, SeekOrigin.Begin);
                    MemoryStream SourceStream = new MemoryStream();

                    do
                    {
                        Success = false;
                        

                        // Copies the rest of workingStream in 10000-byte chunks until Read returns
                        // 0 at its end.
                        while (workingStream.Length > 0)
                        {
                            bytes = 0;
                            try
                            {
                                bytes = workingStream.Read(buffer, 0, buffer.Length);
                            }
                            catch
                            {

                            }
                            if (bytes == 0)
                                break;

                            SourceStream.Write(buffer, 0, bytes);
                        }

                        try
                        {
                            // Another pass is made only if fewer than ContentSize bytes were
                            // copied and the last read returned data.
                            if (SourceStream.Position < ContentSize && bytes > 0)
                            {
                                Success = true;
                            }
                        }
                        catch
                        {
                        }

                    } while (Success);

                    sr = new StreamReader(SourceStream);
                    SourceStream.Seek(0, SeekOrigin.Begin);
                    // RequestText already holds the header lines from readHeaders; the decoded
                    // body text is appended after them.
                    RequestText.Append(sr.ReadToEnd());

                    if (method != null && method.ToUpper() == "POST")
                    {
                        // PostData keeps the exact body bytes, while PostText is the same bytes
                        // decoded as text from the start.
                        PostData = SourceStream.ToArray();
                        StreamReader sr2 = new StreamReader(SourceStream);
                        SourceStream.Seek(0, SeekOrigin.Begin);
                        PostText = sr2.ReadToEnd();
                    }

                    //Get the connection info
                    if (threads <= 100 && "keep-alive".Equals(Convert.ToString(headers["Connection"]).ToLower()))
                    {
                        //Use keep-alive logic
                        keepAlive = true;
                    }
                }

                //Then, do work and output everything again
                writeURL();
                
                // Without keep-alive, the stream and socket are closed straight after the
                // response.
                if (keepAlive == false)
                {
                    ns.Close();
                    ns.Dispose();
                    s.Shutdown(SocketShutdown.Both);
                    s.Close();
                }
            }
            catch (Exception e)
            {
                // A failure while reading or parsing is written to the console; the finally block
                // still runs.
                Console.WriteLine("Exception: " + e.Message);
            }
            finally
            {
                // Runs on every path, so the stream is closed and the socket disconnected after
                // each request; errors from an already closed socket are swallowed.
                ns.Close();
                ns.Dispose();
                try
                {
                    s.Disconnect(false);
                    s.Shutdown(SocketShutdown.Both);
                    s.Close();
                }
                catch
                {

                }
                // Pairs with the Increment at the start, so the shared count stays balanced even
                // after an exception.
                Interlocked.Decrement(ref threads);
            }
        }

        /// <summary>
        /// Constructs the header line (eg, GET /content.html/ HTTP/1.1).  Returns false if the line is malformed
        /// </summary>

        public bool parseRequest()
        {
            numRequests++;

            // With more than 500 active processors, the client gets a 502 reply instead of having
            // its request read.
            if (threads > 500)
            {
                writeError(502, "Server temporarily overloaded");
                return false;
            }

            try
            {
                request = null;
                request = sr.ReadLine();
                // Adds 2 for the CR LF that ReadLine strips; for example "GET /a%20b.html
                // HTTP/1.1" is 24 characters, so the body offset grows by 26.
                positionInStream += request.Length + 2;
            }
            catch (Exception ie)
            {
                /* we get this quite a bit with keep alive.  We don't know why.
                 * I suspect it's because the other side is closing the socket
                 * and the read commands throws a socket error
                 * */
            }
            // A null line means the stream held no request line at all, which verbose mode reports
            // as a broken keep-alive.
            if (request == null)
            {
                if (verbose)
                {
                    Console.WriteLine("Keep-alive broken after " + numRequests + " requests");
                }
                return false;
            }
            // Splitting on single spaces must give exactly method, URL and protocol; a doubled
            // space or a missing protocol yields a 400.
            string[] tokens = request.Split(' ');
            if (tokens.Length != 3)
            {
                writeError(400, "Bad request");
                return false;
            }

            method = tokens[0];
            url = tokens[1];

            if (!url.StartsWith("/"))
            {
                writeError(400, "Bad URL");
                return false;
            }
            // Percent-escapes are decoded after the leading-slash check, so /a%20b.html becomes /a
            // b.html.
            url = HttpUtility.UrlDecode(url);


            protocol = tokens[2];
            
            if (!protocol.StartsWith("HTTP/"))
            {
                writeError(400, "Bad protocol: " + protocol);
            }
            return true;
        }

        /// <summary>
        /// Reads header lines until the blank line that ends them, storing each as a name and a
        /// trimmed value; a repeated name keeps only its last value. Returns true only when the
        /// blank line was found, and false at end of input or on a line without a colon, which gets
        /// a 400 reply.
        /// </summary>
        public bool readHeaders()
        {
            String lineIn = null;
            String lastheadername = null;

            while ((lineIn = sr.ReadLine()) != null && lineIn != "")
            {
                positionInStream += lineIn.Length + 2;
                // A line starting with whitespace continues the previous header and is appended to
                // its value unchanged, but not to RequestText; lineIn is never empty here because
                // the loop stops on an empty line.
                if(lastheadername != null && char.IsWhiteSpace(lineIn[0]))
                {
                    headers[lastheadername] = headers[lastheadername] + lineIn;
                }

                else
                {
                    int separator = lineIn.IndexOf(":");

                    if (separator != -1)
                    {
                        // The name is everything before the first colon, so "Host: a:80" gives the
                        // name Host and the value a:80.
                        lastheadername = lineIn.Substring(0, separator);
                        string value = lineIn.Substring(separator + 1).Trim();
                        if (verbose) Console.WriteLine(lastheadername + ": " + value);
                        headers[lastheadername] = value;
                    }
                    else
                    {
                        writeError(400, "Bad header: " + lineIn);
                        return false;
                    }

                    RequestText.Append(lineIn);
                }

                continue;
            }
            // Counts the blank separator line and its CR LF, so positionInStream lands on the
            // first body byte.
            if (lineIn != null) positionInStream += lineIn.Length+2;
            return (lineIn != null);
        }

        /// <summary>
        /// Write a file (or whatever we're getting) back
        /// </summary>
        public void writeURL()
        {
            try
            {
                // Slashes become backslashes before the provider sees the path, so /docs/a.html is
                // requested as \docs\a.html.
                string URLRequest = url.Replace('/', '\\');
                long DataLeftToWrite;
                {
                    Stream dataStream = SP.GetStream(this, URLRequest);
                    DataLeftToWrite = dataStream.Length;
                    // The content type is looked up from the file name's extension only for file
                    // streams; other streams keep the current contentType.
                    if (dataStream is FileStream) contentType = MimeMapping.GetMimeMapping(((FileStream)dataStream).Name);

                    // Headers are sent with the stream's full length before any body bytes are
                    // copied.
                    writeSuccess(DataLeftToWrite);

                    int count;
                    BufferedStream bufferedStream = new BufferedStream(dataStream);

                    // Stops when all bytes are sent, the socket disconnects or the source runs
                    // dry; each read asks for no more than what is left, capped at the 4096-byte
                    // buffer.
                    while (DataLeftToWrite > 0 && s.Connected && (count = bufferedStream.Read(bytes, 0, (int)Math.Min(DataLeftToWrite, bytes.Length))) != 0)
                    {
                        // write out the response content
                        int trys;
                        // A failed write is retried up to 1000 times, 5 ms apart, until the chunk
                        // is sent or the socket disconnects.
                        for (trys = 0; trys < 1000 && count != 0 && s.Connected; trys++)
                        {
                            try
                            {
                                ns.Write(bytes, 0, count);
                                DataLeftToWrite -= count;
                                count = 0;
                            }
                            catch
                            {
                                Thread.Sleep(5);
                            }
                        }
                    }
                    bufferedStream.Close();
                }
            }
            catch (FileNotFoundException e)
            {
                // Headers are forced back on so the 404 page arrives with a status line even when
                // they had been suppressed.
                SupressHeaders = false;
                writeFailure(e.Message);
            }
            catch (Exception e)
            {
                SupressHeaders = false;
                writeFailure(e.Message);
            }
            finally
            {
                // Flushes the raw network stream that the body bytes were written to.
                ns.Flush();
            }
        }

        public void writeSuccess(long length)
        {
            writeResult(200, "OK", length);
        }

        public void writeFailure(string msg)
        {
            // Every failure, whatever its cause, is sent as a 404 with the exception message as
            // the reason.
            writeError(404, msg);
        }

        public void writeForbidden()
        {
            writeError(403, "Forbidden");
        }

        public void writeError(int status, string message)
        {
            // Content-Length is the character count of this small HTML body; for 404 "File not
            // found" it is 36.
            string response = "<h1>HTTP/1.0 " + status + " " + message + "</h1>";
            writeResult(status, message, response.Length);
            sw.Write(response);
            sw.Flush();
        }

        public void writeResult(int status, string message, long length)
        {
            if (verbose)
            {
                Console.WriteLine(request + " " + status + " " + numRequests);
            }

            if (!SupressHeaders)
            {
                // The status line always says HTTP/1.0, whatever protocol the client sent.
                sw.Write("HTTP/1.0 " + status + " " + message + "\r\n");
                sw.Write("Content-Type: " + contentType + "\r\n" +
                         "Content-Length: " + length + "\r\n");
                if (keepAlive)
                {
                    sw.Write("Connection: Keep-Alive\r\n");
                }
                else
                {
                    sw.Write("Connection: close\r\n");
                }
                sw.Write("Cache-Control: no-cache\r\n");
                sw.Write("\r\n");
                // Flush failures are swallowed, so writing headers never throws from here.
                try
                {
                    sw.Flush();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Shared by every processor in the process and changed only through Interlocked in
        /// process.
        /// </summary>
        static int threads = 0;

    }
}
