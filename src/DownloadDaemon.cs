/*
 * Downloads one URL, either whole or as one byte range, into a local file on its own background
 * thread, and reports through callbacks. Start stores the request fields and launches Run, which
 * calls Transfer and then raises one of OnStop, OnError or OnComplete, with a stop taking
 * precedence over any result. In ranged mode, Transfer appends to whatever the file already holds,
 * so restarting a range on the same file resumes it. Stop sets a volatile flag read by the copy
 * loop and aborts the request in flight. Every callback must be assigned before Download, because
 * Run and Transfer invoke them directly.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace NetLib
{
    public class DownloadDaemon
    {
        public delegate void CompleteEvent(DownloadDaemon Sender, Uri Url, ulong FileRangeBegin, ulong FileRangeEnd);
        public CompleteEvent OnComplete;
        public delegate void ErrorEvent(DownloadDaemon Sender, Uri Url, ulong FileRangeBegin, ulong FileRangeEnd, HostError e);
        public ErrorEvent OnError;
        public delegate void ProgressEvent(Uri Url, int BytesDownloaded);
        public ProgressEvent OnProgress;
        public delegate void StopEvent(DownloadDaemon Sender);
        public StopEvent OnStop;

        /// <summary>
        /// This is the inclusive last byte of the range; in ranged mode, 0 means up to the end of
        /// the file.
        /// </summary>
        public ulong FileRangeEnd;
        ulong FileRangeBegin;
        Uri Url;
        string FileName;
        bool Ranged;
        volatile bool Stopped;
        HttpWebRequest Request;

        public void Download(Uri Url, string FileName)
        {
            // Unranged mode truncates the file and asks for the whole body.
            Start(Url, FileName, 0, 0, false);
        }

        public void Download(Uri Url, string FileName, ulong FileRangeBegin, ulong FileRangeEnd)
        {
            Start(Url, FileName, FileRangeBegin, FileRangeEnd, true);
        }

        public void Stop()
        {
            Stopped = true;
            // Request is assigned on the transfer thread, so it is read once into a local before
            // the null check and the Abort.
            HttpWebRequest Current = Request;
            if (Current != null) Current.Abort();
        }

        private void Start(Uri Url, string FileName, ulong FileRangeBegin, ulong FileRangeEnd, bool Ranged)
        {
            this.Url = Url;
            this.FileName = FileName;
            this.FileRangeBegin = FileRangeBegin;
            this.FileRangeEnd = FileRangeEnd;
            this.Ranged = Ranged;

            // Every call starts a new thread over the same fields, so one daemon carries one
            // transfer at a time.
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Start();
        }

        private void Run()
        {
            HostError? Error = Transfer();

            // Stopped is checked first, so a stop still yields OnStop even when the transfer ended
            // with an error or finished.
            if (Stopped) OnStop(this);
            else if (Error != null) OnError(this, Url, FileRangeBegin, FileRangeEnd, Error.Value);
            else OnComplete(this, Url, FileRangeBegin, FileRangeEnd);
        }

        private HostError? Transfer()
        {
            Stream FileOut = null;
            HttpWebResponse Response = null;

            try
            {
                try
                {
                    // Ranged mode appends and keeps the existing bytes, while unranged mode
                    // truncates; FileShare.Read lets others read the part meanwhile.
                    FileOut = File.Open(FileName, Ranged ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
                }
                catch (Exception e)
                {
                    Console.WriteLine("DownloadDaemon cannot open {0} : {1}", FileName, e.Message);
                    return HostError.IOError;
                }

                // Bytes already on disk move the start forward: a range of 0–1048575 whose part
                // already holds 524288 bytes resumes at 524288.
                FileRangeBegin += (ulong)FileOut.Length;
                bool Bounded = Ranged && FileRangeEnd != 0;
                // A part that already covers the whole range needs no request and counts as
                // complete.
                if (Bounded && FileRangeBegin > FileRangeEnd) return null;

                Request = (HttpWebRequest)WebRequest.Create(Url);
                Request.Timeout = 10000;
                if (Ranged)
                {
                    // AddRange with one argument asks for everything from that offset onward; with
                    // two it asks for an inclusive span.
                    if (FileRangeEnd == 0) Request.AddRange((long)FileRangeBegin);
                    else Request.AddRange((long)FileRangeBegin, (long)FileRangeEnd);
                }
                // A stop that landed before Request was assigned had nothing to abort, so this
                // check ends the transfer before it connects.
                if (Stopped) return null;

                Response = (HttpWebResponse)Request.GetResponse();

                // A 200 answer to a request starting past byte 0 carries the whole file, and
                // appending that to the part would corrupt it.
                if (Response.StatusCode == HttpStatusCode.OK && FileRangeBegin > 0) return HostError.UnresumableHost;
                if (Response.StatusCode != HttpStatusCode.PartialContent && Response.StatusCode != HttpStatusCode.OK) return HostError.DeadHost;
                // A text/html body is taken to be a page rather than the file.
                if (Response.ContentType != null && Response.ContentType.StartsWith("text/html")) return HostError.BadFile;

                Stream FileIn = Response.GetResponseStream();
                byte[] Buffer = new byte[8192];
                // For a bounded range this is the inclusive length, so begin 524288 and end
                // 1048575 give 524288 bytes; unbounded transfers run until the stream ends.
                ulong Remaining = Bounded ? FileRangeEnd - FileRangeBegin + 1 : ulong.MaxValue;

                while (Remaining > 0 && !Stopped)
                {
                    // Each read asks for no more than Remaining, so bytes past the range are never
                    // written.
                    int BytesRead = FileIn.Read(Buffer, 0, (int)Math.Min((ulong)Buffer.Length, Remaining));
                    if (BytesRead == 0)
                    {
                        // An early end of stream is an error only when a fixed length was
                        // expected.
                        return Bounded ? HostError.BadFile : (HostError?)null;
                    }
                    try
                    {
                        FileOut.Write(Buffer, 0, BytesRead);
                        // Flushing every block keeps on disk all bytes already reported through
                        // OnProgress, so a stopped part can be resumed.
                        FileOut.Flush();
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine("DownloadDaemon cannot write {0} : {1}", FileName, e.Message);
                        return HostError.IOError;
                    }
                    Remaining -= (ulong)BytesRead;
                    // OnProgress receives this block's size, not a running total.
                    OnProgress(Url, BytesRead);
                }
                return null;
            }
            catch (WebException e)
            {
                // A WebException without an HTTP response, such as a refused connection, a timeout
                // or the abort from Stop, maps to DeadHost; after an abort, Run reports OnStop
                // instead.
                HttpWebResponse ErrorResponse = e.Response as HttpWebResponse;
                if (ErrorResponse == null) return HostError.DeadHost;
                HttpStatusCode Status = ErrorResponse.StatusCode;
                ErrorResponse.Close();
                // Only a 404 is singled out as NoFile.
                return Status == HttpStatusCode.NotFound ? HostError.NoFile : HostError.DeadHost;
            }
            catch (Exception)
            {
                return HostError.DeadHost;
            }
            finally
            {
                // Both streams are closed on every return path, including the early returns above.
                if (Response != null) Response.Close();
                if (FileOut != null) FileOut.Close();
            }
        }
    }
}
