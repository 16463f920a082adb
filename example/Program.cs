/*
 * Runs one chunked download from the command line: it creates the Installs and Temp folders, asks
 * SizeChecker for the size behind the first URL, and wires console callbacks onto a
 * FileDownloader. It then blocks until the complete, error or stop callback sets the shared event.
 * The exit code starts at 1, and only the complete callback changes it to 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NetLib;

// Usage: dotnet run --project example -- <name> <file-md5> <chunk-md5,chunk-md5,...> <url> [<url>...]
class Program
{
    static int Main(string[] Args)
    {
        // With fewer than four arguments there is no URL to download from.
        if (Args.Length < 4)
        {
            Console.WriteLine("Usage: dotnet run --project example -- <name> <file-md5> <chunk-md5,chunk-md5,...> <url> [<url>...]");
            return 1;
        }

        Directory.CreateDirectory("Installs");
        Directory.CreateDirectory("Temp");

        // Every argument from the fourth on becomes a host URL, and a malformed one makes the Uri
        // constructor throw.
        Queue<Uri> Urls = new Queue<Uri>(Args.Skip(3).Select(a => new Uri(a)));
        // Only the first URL is probed, and a size of 0 is treated as failure.
        long Size = new SizeChecker().GetSize(Urls.Peek());
        if (Size == 0)
        {
            Console.WriteLine("Cannot get the size of {0}", Urls.Peek());
            return 1;
        }

        int ExitCode = 1;
        ManualResetEventSlim Ended = new ManualResetEventSlim();
        FileDownloader Downloader = new FileDownloader(4, 1048576);
        Downloader.OnProgress = (BytesDownloaded, DownloadRate) => Console.WriteLine("{0} of {1} bytes, {2} KiB/s", BytesDownloaded, Size, DownloadRate);
        Downloader.OnDeadHost = (Url, FileName) => Console.WriteLine("Dead host {0} for {1}", Url, FileName);
        Downloader.OnComplete = FileName =>
        {
            Console.WriteLine("Downloaded Installs/{0}", FileName);
            ExitCode = 0;
            Ended.Set();
        };
        Downloader.OnError = (FileName, e) =>
        {
            Console.WriteLine("Downloading {0} failed: {1}", FileName, e);
            Ended.Set();
        };
        Downloader.OnStop = () => Ended.Set();

        // Chunk hashes and the file hash are upper-cased, matching the upper-case hex that
        // Convert.ToHexString gives in the tests.
        List<string> Hashes = Args[2].ToUpperInvariant().Split(',').ToList();
        Downloader.Download(Urls, Args[0], (ulong)Size, Hashes, Args[1].ToUpperInvariant());
        // ExitCode is read only after a callback has set Ended, so the 0 written by OnComplete is
        // what gets returned.
        Ended.Wait();
        return ExitCode;
    }
}
