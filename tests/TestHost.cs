/*
 * Serves TestHost.Data over HttpListener on a loopback port, handling each request on its own
 * background thread and logging every request's path and start offset for the tests. The static
 * constructor fills Data from a seeded Random, so every run serves the same bytes, and it starts
 * the accept loop the first time any member is touched. Serve parses a single "bytes=start-end"
 * Range header and picks the status and body from the first path segment. It writes the body in
 * one piece or, in slow mode, in 64 KiB blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetLib.Tests
{
    // An HTTP host on 127.0.0.1 serving Data. The first segment of the path sets its manner:
    // range (honours Range with 206), norange (always the whole file with 200), flip (honours Range, every byte flipped),
    // missing (404), slow (as range, 64 KiB every 50 ms), html (a text/html page with an iframe pointing at /range/,
    // its src first and relative at /html/first).
    public static class TestHost
    {
        public const int ChunkSize = 1048576;
        /// <summary>
        /// Two and a half chunks, which is 2621440 bytes, so the last chunk is half size.
        /// </summary>
        public static readonly byte[] Data = new byte[ChunkSize * 5 / 2];
        public static readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        /// <summary>
        /// The host's own port also comes from FreePort.
        /// </summary>
        public static readonly int Port = FreePort();
        static readonly HttpListener Listener = new HttpListener();

        static TestHost()
        {
            // A fixed seed makes Data, and therefore its hashes, the same in every run.
            new Random(7).NextBytes(Data);
            Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            Listener.Start();
            Run(() =>
            {
                while (true)
                {
                    HttpListenerContext Context = Listener.GetContext();
                    // Each request is handled on its own thread, so a slow response does not hold
                    // up the others.
                    Run(() => Serve(Context));
                }
            });
        }

        static void Run(ThreadStart Work)
        {
            new Thread(Work) { IsBackground = true }.Start();
        }

        public static Uri Url(string Path)
        {
            return new Uri("http://127.0.0.1:" + Port + "/" + Path);
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a port; the port is released before returning,
        /// so it is only likely to still be free.
        /// </summary>
        public static int FreePort()
        {
            TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            int Free = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            return Free;
        }

        static void Serve(HttpListenerContext Context)
        {
            HttpListenerResponse Response = Context.Response;
            try
            {
                string Path = Context.Request.Url.AbsolutePath;
                // A path like "/range/a/x" splits into "", "range", "a" and "x", so index 1 holds
                // the mode.
                string Mode = Path.Split('/')[1];
                string Range = Context.Request.Headers["Range"];
                long Start = 0, End = Data.Length - 1;
                if (Range != null && Mode != "norange")
                {
                    // Only "bytes=a-b" and "bytes=a-" are understood, and the end is clipped to
                    // the last byte: bytes=2097152-3145727 becomes 2097152-2621439.
                    string[] Bounds = Range.Substring("bytes=".Length).Split('-');
                    Start = long.Parse(Bounds[0]);
                    if (Bounds[1] != "") End = Math.Min(End, long.Parse(Bounds[1]));
                    Response.StatusCode = 206;
                    Response.AddHeader("Content-Range", "bytes " + Start + "-" + End + "/" + Data.Length);
                }
                // The logged start is 0 when there is no Range header and in norange mode.
                Requests.Enqueue(Path + " " + Start);

                if (Mode == "missing")
                {
                    Response.StatusCode = 404;
                    // Returning here still runs the finally block, which closes the response with
                    // the 404.
                    return;
                }
                byte[] Body = new byte[End - Start + 1];
                Array.Copy(Data, Start, Body, 0, Body.Length);
                if (Mode == "html")
                {
                    Response.StatusCode = 200;
                    Response.ContentType = "text/html; charset=utf-8";
                    // Html mode replaces the body: /html/first gets a relative src first, and
                    // other pages get an absolute URL placed after a width attribute.
                    Body = System.Text.Encoding.ASCII.GetBytes(Path == "/html/first" ? "<html><iframe src=\"../range/file\"></iframe></html>" : "<html><iframe width=\"1\" src=\"" + Url("range/file") + "\"></iframe></html>");
                }
                if (Mode == "flip")
                {
                    for (int i = 0; i < Body.Length; i++) Body[i] ^= 0xFF;
                }
                Response.ContentLength64 = Body.Length;
                // Sending one 65536-byte block every 50 ms makes a 1 MiB chunk take about 800 ms,
                // which leaves tests time to stop or disturb it.
                int Block = Mode == "slow" ? 65536 : Body.Length;
                for (int Sent = 0; Sent < Body.Length; Sent += Block)
                {
                    Response.OutputStream.Write(Body, Sent, Math.Min(Block, Body.Length - Sent));
                    if (Mode == "slow") Thread.Sleep(50);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Close is wrapped so that an exception there stays on this request's thread.
                try { Response.Close(); } catch (Exception) { }
            }
        }
    }
}
