/*
 * Runs a threaded HTTP server. Main reads command-line options, builds an HttpServer with a
 * FileStreamProvider and blocks on its listening thread. listen binds an IPv4 socket on the chosen
 * port, accepts clients forever, and hands each socket to a new HttpProcessor running on its own
 * background thread, which is recorded in ThreadList. The Listening flag, set by Listen and
 * cleared by Stop, decides whether new clients are served or closed at once. ThreadList is guarded
 * by locking the server object.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace HTTPServer
{
    public class HttpServer
    {
        /// <summary>
        /// Copied by each HttpProcessor when it is created, turning on console logging of headers
        /// and responses.
        /// </summary>
        public static bool verbose = false;
        private bool Listening;
        private int port;
        private string docRoot;
        private IStreamProvider SP;
        private bool BlockAboveRoot;

        List<Thread> ThreadList = new List<Thread>();
        Thread ListenThread = null;

        public static void WriteHTML(StreamWriter sw, string text)
        {
            // Text in braces becomes a link whose target and label are the braced text; for
            // example {/index.html} becomes <a href="/index.html">/index.html</a>.
            string regext = @"{([a-z0-9\/&#95;:@=.+?,##%&~-]*)}";
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(regext, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            sw.WriteLine(r.Replace(text, "<a href=\"$1\">$1</a>"));
        }

        public HttpServer(string docRoot, bool blockAboveRoot, int port, IStreamProvider sp)
        {
            this.docRoot = docRoot;
            this.port = port;
            SP = sp;
            BlockAboveRoot = blockAboveRoot;
        }

        private static void usage()
        {
            Console.WriteLine("Usage: httpd [-port port] [-docroot path] [-verbose] [/?]");
        }

        public static void Main(string[] args)
        {
            int port = 80;
            string docRoot = Directory.GetCurrentDirectory();
            // Options may come in any order, such as -port 8080 -verbose; an unknown option, or
            // -port without a valid number, prints usage and returns.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-verbose")
                    verbose = true;
                else if (args[i] == "-port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port))
                    i++;
                else if (args[i] == "-docroot" && i + 1 < args.Length)
                    docRoot = args[++i];
                else
                {
                    usage();
                    return;
                }
            }

            HttpServer server = new HttpServer(docRoot, true, port, new FileStreamProvider());
            // A bind failure on the listening thread ends the whole process with exit code 1.
            server.PortFailure += delegate
            {
                Console.WriteLine("Can't listen on port " + port);
                Environment.Exit(1);
            };
            server.Listen();
            // The listener is a background thread, so Main must wait on it to keep the process
            // alive.
            server.ListenThread.Join();
        }

        public event EventHandler PortFailure;

        internal void Stop()
        {
            // Clearing the flag makes the listen loop close later clients at once, while the
            // listening socket itself stays open.
            Listening = false;

            lock (this)
            {
                foreach (var thread in ThreadList)
                {
                    if (thread.IsAlive)
                    {
                        thread.Abort();
                    }
                }
                ThreadList.Clear();
            }
        }

        public void Listen()
        {
            Listening = true;

            //If a Listen thread is already going we shouldn't start another one right?
            if (ListenThread != null && ListenThread.IsAlive)
            { 
                // A call after Stop only sets Listening again, letting the running thread resume
                // serving.
                return;
            }
            
            ListenThread = new Thread(new ThreadStart(listen));
            ListenThread.IsBackground = true;
            ListenThread.Start();
        }

        private void listen()
        {
            Socket SS = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            SS.LingerState = new LingerOption(false, 0);
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);

            try
            {
                SS.Bind(ep);
            }
            catch
            {
                SS.Close();
                if (PortFailure != null)
                {
                    PortFailure(this, new EventArgs());
                }
                return;
            }
            SS.Blocking = true;
            SS.Listen(-1);
            Console.WriteLine("Http server listening on port " + port);
            // The accept loop never exits; accept errors are logged and the loop continues.
            while (true)
            {
                HttpProcessor processor;
                Socket client;
                try
                {
                    client = SS.Accept();

                    if (Listening)
                    {
                        processor = new HttpProcessor(SP, docRoot, BlockAboveRoot, client);
                        Thread NewThread = new Thread(new ThreadStart(processor.process));
                        lock (this) ThreadList.Add(NewThread);
                        NewThread.IsBackground = true;
                        NewThread.Priority = ThreadPriority.Normal;
                        NewThread.Start();

                        // Prunes finished threads after each start so ThreadList does not grow
                        // with every connection.
                        CleanThreadList();
                    }
                    else
                    {
                        client.Close();
                    }
                }
                catch (NullReferenceException)
                {
                    Console.WriteLine("Accept failed.  Another process might be bound to port " + port);
                }
                catch (SocketException e)
                {
                    Console.WriteLine("Accept failed: " + e.Message);
                }
            }
        }

        private void CleanThreadList()
        {
            lock (this)
            {
                for (int i = 0; i < ThreadList.Count; i++)
                {
                    if (ThreadList.Count > i && !ThreadList[i].IsAlive)
                    {
                        ThreadList[i].Abort();
                        ThreadList.RemoveAt(i);
                        // Steps back after a removal so the element that moved into index i is
                        // checked too.
                        i--;
                    }
                }
            }
        }
    }
}
