/*
 * Collects text lines from any thread and appends each one, with a timestamp in front, to a log
 * file from a background thread. WriteTxt only adds to the shared Queue under thisLock. The thread
 * started by either constructor checks the queue every millisecond, takes the oldest entry, and
 * opens the file in append mode for that one line before closing it again. OpenFile retries an
 * open that fails, so a line can wait a few seconds before it is dropped with a console message.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace VideoDispatcher
{
internal class DebugWriter
{
    System.Threading.Thread Scan;

    private string LogDir;
    private Object thisLock = new Object();
    public ArrayList Queue = new ArrayList();
    /// <summary>
    /// Joined directly onto LogDir, so LogDir should not end in a separator; the second constructor
    /// rebuilds this value the same way from a bare file name.
    /// </summary>
    private string FileName = "\\DebugLog.txt";

    public DebugWriter(string Path)
    {
        LogDir = Path;

        try
        {
            // A background thread, so the endless loop in ScanForItems does not keep the process
            // alive at exit.
            Scan = new Thread(ScanForItems);
            Scan.IsBackground = true;
            Scan.Start();
        }
        catch (Exception t)
        {
        }
    }

    public DebugWriter(string Path, string a_FileName)
    {
        LogDir = Path;
        FileName = "\\" + a_FileName ;

        try
        {
            Scan = new Thread(ScanForItems);
            Scan.IsBackground = true;
            Scan.Start();
        }
        catch (Exception t)
        {
        }
    }

    public void WriteTxt(string str)
    {
        lock (thisLock)
        {
            Queue.Add(str);
        }
    }

    /// <summary>
    /// Runs forever on the background thread; entries are taken oldest first, and empty strings are
    /// dropped without touching the file.
    /// </summary>
    private void ScanForItems()
    {
        string s = "";
        FileStream Fs = null;
        StreamWriter SW = null;

        while (true)
        {
            if (Queue.Count > 0)
            {
                lock (thisLock)
                {
                    s = (string)Queue[0];
                    Queue.RemoveRange(0, 1);
                }
                if (s != "")
                {
                    lock (thisLock)
                    {
                        // The file is reopened for every line rather than kept open, and this lock
                        // makes WriteTxt callers wait for as long as the open takes, retries
                        // included.
                        Fs = OpenFile(LogDir + FileName);

                        if (Fs != null)
                        {
                            SW = new StreamWriter(Fs);
                            if (SW != null)
                            {
                                SW.WriteLine("[" + DateTime.Now.ToString() + "]  " + s);
                                SW.Flush();
                                SW.Close();
                            }
                            Fs.Close();
                        }
                        else
                        {
                            Console.Write("Unable to open debug file");
                        }
                    }
                    s = "";


                }
            }
            else
            {
                Thread.Sleep(1);
            }
        }
    }


    private FileStream OpenFile(string fileFullPathName)
    {
        FileStream fs = null;
        int cnt = 0;
        // cnt is tested before it is incremented, so values 0 through 14 pass: at most 15
        // attempts, with a 250 ms sleep after each failure (3.75 s at worst).
        while (fs == null && cnt++ <= 14)
        {
            try
            {
                fs = new FileStream(fileFullPathName, FileMode.Append);
            }
            catch
            {
                fs = null;
                Thread.Sleep(250);
            }
        }
        // Null when every attempt failed; the caller then writes to the console and discards the
        // line.
        return fs;
    }
}
}
