/*
 * Drives FileDownloader end to end against TestHost, an in-process HTTP host, and checks the
 * events raised, the installed bytes and the ranges requested. Each test starts from empty
 * Installs and Temp folders and wires a Watch, which records events and unblocks on the first
 * complete, error or stop. Finished files are compared byte for byte with TestHost.Data. Part
 * files sit in Temp as the name followed by a chunk index and .tmp. Starts reads the range starts
 * that TestHost logged for a path, showing where a download began or resumed. Tests share the
 * folders and the request log, so each test uses its own file names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace NetLib.Tests
{
    public class FileDownloaderTests
    {
        // A FileDownloader wired as a caller wires it, its events written down in order.
        class Watch
        {
            public readonly FileDownloader Downloader;
            public readonly List<string> Events = new List<string>();
            public ulong Progress;
            readonly ManualResetEventSlim Ended = new ManualResetEventSlim();

            /// <summary>
            /// Reused lets a test attach fresh callbacks and a fresh end event to an existing
            /// downloader.
            /// </summary>
            public Watch(FileDownloader Reused = null)
            {
                Downloader = Reused ?? new FileDownloader(4, TestHost.ChunkSize);
                Downloader.OnComplete = Name => End("complete " + Name);
                Downloader.OnError = (Name, e) => End("error " + Name + " " + e);
                Downloader.OnStop = () => End("stop");
                // Dead-host reports are recorded but do not end the wait.
                Downloader.OnDeadHost = (Url, Name) => { lock (Events) Events.Add("dead " + Url + " " + Name); };
                // Progress keeps only the last reported byte count, and the tests poll it for a
                // non-zero value.
                Downloader.OnProgress = (Bytes, Rate) => Progress = Bytes;
            }

            void End(string Event)
            {
                lock (Events) Events.Add(Event);
                Ended.Set();
            }

            public string Wait()
            {
                // Waits up to 30 seconds for an end event and fails the test otherwise.
                Assert.True(Ended.Wait(30000), "no end event");
                // Returns the earliest end event, skipping dead-host lines; later end events stay
                // in Events for checks such as the stop count.
                lock (Events) return Events.First(e => !e.StartsWith("dead "));
            }
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so each test begins with empty Installs and
        /// Temp folders.
        /// </summary>
        public FileDownloaderTests()
        {
            foreach (string Folder in new[] { "Installs", "Temp" })
            {
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
                Directory.CreateDirectory(Folder);
            }
        }

        static string Md5(byte[] Bytes, int Offset, int Count)
        {
            // Produces upper-case hex, the same form Program feeds the downloader.
            return Convert.ToHexString(MD5.HashData(new ReadOnlySpan<byte>(Bytes, Offset, Count)));
        }

        static List<string> ChunkHashes()
        {
            List<string> Hashes = new List<string>();
            // Data is two and a half chunks long, so this yields three hashes, the last over
            // 524288 bytes.
            for (int Offset = 0; Offset < TestHost.Data.Length; Offset += TestHost.ChunkSize)
            {
                Hashes.Add(Md5(TestHost.Data, Offset, Math.Min(TestHost.ChunkSize, TestHost.Data.Length - Offset)));
            }
            return Hashes;
        }

        static void Start(Watch w, string Name, params string[] Paths)
        {
            w.Downloader.Download(new Queue<Uri>(Paths.Select(TestHost.Url)), Name, (ulong)TestHost.Data.Length, ChunkHashes(), Md5(TestHost.Data, 0, TestHost.Data.Length));
        }

        static string Download(Watch w, string Name, params string[] Paths)
        {
            Start(w, Name, Paths);
            return w.Wait();
        }

        static List<long> Starts(string Path)
        {
            // Log entries have the form "<path> <start>"; this keeps one path's entries and
            // returns their starts sorted, for example [1572864, 2097152].
            return TestHost.Requests.Where(r => r.StartsWith("/" + Path + " ")).Select(r => long.Parse(r.Split(' ')[1])).OrderBy(s => s).ToList();
        }

        [Fact]
        public void ChunksFromTwoHostsAreAssembled()
        {
            // Two hosts serve the same file; both must have been asked for at least one range, and
            // no part may remain in Temp.
            Assert.Equal("complete multi.bin", Download(new Watch(), "multi.bin", "range/a/multi.bin", "range/b/multi.bin"));
            Assert.Equal(TestHost.Data, File.ReadAllBytes("Installs/multi.bin"));
            Assert.Empty(Directory.GetFiles("Temp", "multi.bin*"));
            Assert.NotEmpty(Starts("range/a/multi.bin"));
            Assert.NotEmpty(Starts("range/b/multi.bin"));

            Watch w = new Watch();
            Start(w, "lost.bin", "slow/lost.bin");
            while (!File.Exists("Temp/lost.bin1.tmp")) Thread.Sleep(10);
            File.Delete("Temp/lost.bin0.tmp");
            Assert.Equal("complete lost.bin", w.Wait());
            Assert.Equal(TestHost.Data, File.ReadAllBytes("Installs/lost.bin"));
        }

        [Fact]
        public void HostServingBadChunksIsDropped()
        {
            Watch w = new Watch();
            // The flip host inverts every byte, so its chunks fail their hashes; it is reported
            // dead and the range host finishes the file.
            Assert.Equal("complete bad.bin", Download(w, "bad.bin", "flip/bad.bin", "range/bad.bin"));
            Assert.Contains("dead " + TestHost.Url("flip/bad.bin") + " bad.bin", w.Events);
            Assert.Equal(TestHost.Data, File.ReadAllBytes("Installs/bad.bin"));
        }

        [Fact]
        public void UnreachableHostsAndEscapingNamesAreErrors()
        {
            // FreePort returns a port it has just released, so nothing listens there and both
            // hosts fail to connect; the file hash is passed as null.
            string Closed = "http://127.0.0.1:" + TestHost.FreePort() + "/a";
            Watch w = new Watch();
            w.Downloader.Download(new Queue<Uri>(new[] { new Uri(Closed), new Uri(Closed + "b") }), "dead.bin", (ulong)TestHost.Data.Length, ChunkHashes(), null);
            Assert.Equal("error dead.bin NoHosts", w.Wait());

            // A name climbing out of the folder with ".." ends in GeneralError, and a host that
            // only answers 404 ends in NoHosts.
            Assert.Equal("error ../x GeneralError", Download(new Watch(), "../x", "range/x"));
            Assert.Equal("error gone.bin NoHosts", Download(new Watch(), "gone.bin", "missing/gone.bin"));
        }

        [Fact]
        public void HostIgnoringRangeServesWholeFile()
        {
            // The norange host answers every request with the whole file and status 200.
            Assert.Equal("complete norange.bin", Download(new Watch(), "norange.bin", "norange/norange.bin"));
            Assert.Equal(TestHost.Data, File.ReadAllBytes("Installs/norange.bin"));
        }

        [Fact]
        public void PartsInTempAreResumed()
        {
            // Part 0 is complete and part 1 is half full, so chunk 0 needs no request, chunk 1
            // resumes at 1572864 and chunk 2 starts at 2097152.
            File.WriteAllBytes("Temp/resume.bin0.tmp", TestHost.Data.Take(TestHost.ChunkSize).ToArray());
            File.WriteAllBytes("Temp/resume.bin1.tmp", TestHost.Data.Skip(TestHost.ChunkSize).Take(TestHost.ChunkSize / 2).ToArray());
            Assert.Equal("complete resume.bin", Download(new Watch(), "resume.bin", "range/resume.bin"));
            Assert.Equal(new List<long> { TestHost.ChunkSize * 3 / 2, TestHost.ChunkSize * 2 }, Starts("range/resume.bin"));
            Assert.Equal(TestHost.Data, File.ReadAllBytes("Installs/resume.bin"));
        }

        [Fact]
        public void StoppedDownloadKeepsItsPartAndResumes()
        {
            Watch w = new Watch();
            Start(w, "stop.bin", "slow/stop.bin");
            while (w.Progress == 0) Thread.Sleep(10);
            w.Downloader.Stop();
            Stopwatch SinceStop = Stopwatch.StartNew();
            Assert.Equal("stop", w.Wait());
            long Kept = new FileInfo("Temp/stop.bin0.tmp").Length;
            Assert.InRange(Kept, 1, TestHost.ChunkSize - 1);

            Assert.Equal("complete stop.bin", Download(new Watch(), "stop.bin", "range/stop.bin"));
            // The second run's first range starts exactly at the kept length.
            Assert.Equal(Kept, Starts("range/stop.bin")[0]);
            Assert.Equal(TestHost.Data, File.ReadAllBytes("Installs/stop.bin"));

            // Waits until 18 seconds have passed since the stop, then expects exactly two stop
            // events on the first Watch.
            Thread.Sleep(Math.Max(0, 18000 - (int)SinceStop.ElapsedMilliseconds));
            lock (w.Events) Assert.Equal(2, w.Events.Count(e => e == "stop"));
        }

        [Fact]
        public void SingleFileDownload()
        {
            Watch w = new Watch();
            // The two-argument form writes to the given name in the working directory, not in
            // Installs.
            w.Downloader.Download(TestHost.Url("range/single.bin"), "single.bin");
            Assert.Equal("complete single.bin", w.Wait());
            Assert.Equal(TestHost.Data, File.ReadAllBytes("single.bin"));

            w = new Watch();
            w.Downloader.Download(TestHost.Url("missing/single.bin"), "missing.bin");
            Assert.Equal("error missing.bin NoHosts", w.Wait());

            w = new Watch();
            w.Downloader.Download(TestHost.Url("slow/single.bin"), "single.bin");
            while (w.Progress == 0) Thread.Sleep(10);
            w.Downloader.Stop();
            Assert.Equal("stop", w.Wait());
            Assert.InRange(new FileInfo("single.bin").Length, 1, TestHost.Data.Length - 1);
        }

        [Fact]
        public void SingleFileDownloadResumesAndChecksHash()
        {
            string Hash = Md5(TestHost.Data, 0, TestHost.Data.Length);
            File.WriteAllBytes("Installs/hashed.bin", TestHost.Data.Take(TestHost.ChunkSize).ToArray());
            Watch w = new Watch();
            w.Downloader.Download(TestHost.Url("slow/hashed.bin"), "hashed.bin", (ulong)TestHost.Data.Length, Hash);
            Assert.Equal("complete hashed.bin", w.Wait());
            // The first chunk already sits in Installs, so the single request starts at ChunkSize.
            Assert.Equal(new List<long> { TestHost.ChunkSize }, Starts("slow/hashed.bin"));
            Assert.True(w.Progress > TestHost.ChunkSize);
            Assert.Equal(TestHost.Data, File.ReadAllBytes("Installs/hashed.bin"));

            // The same downloader is reused for a second download after the first completed.
            w = new Watch(w.Downloader);
            w.Downloader.Download(TestHost.Url("range/plain.bin"), "plain.bin");
            Assert.Equal("complete plain.bin", w.Wait());

            File.WriteAllBytes("Installs/whole.bin", TestHost.Data.Take(TestHost.ChunkSize).ToArray());
            w = new Watch();
            // The norange host cannot resume from the existing chunk, which leaves no host.
            w.Downloader.Download(TestHost.Url("norange/whole.bin"), "whole.bin", (ulong)TestHost.Data.Length, Hash);
            Assert.Equal("error whole.bin NoHosts", w.Wait());

            w = new Watch();
            // The flipped bytes fail the file hash, so the host is reported dead and the download
            // ends with NoHosts.
            w.Downloader.Download(TestHost.Url("flip/flipped.bin"), "flipped.bin", (ulong)TestHost.Data.Length, Hash);
            Assert.Equal("error flipped.bin NoHosts", w.Wait());
            Assert.Contains("dead " + TestHost.Url("flip/flipped.bin") + " flipped.bin", w.Events);
        }

        [Fact]
        public void PurgeRemovesFileAndParts()
        {
            File.WriteAllBytes("Installs/purge.bin", new byte[1]);
            for (int i = 0; i < 3; i++) File.WriteAllBytes("Temp/purge.bin" + i + ".tmp", new byte[1]);
            Watch w = new Watch();
            Start(w, "kept.bin", "slow/kept.bin");
            // Purge runs while another download is active; it deletes the file and all of its
            // parts and returns true, and the other download still completes.
            Assert.True(w.Downloader.Purge("purge.bin", (ulong)TestHost.Data.Length));
            Assert.False(File.Exists("Installs/purge.bin"));
            Assert.Empty(Directory.GetFiles("Temp", "purge.bin*"));
            Assert.Equal("complete kept.bin", w.Wait());

            // A name containing ".." makes Purge return false.
            Assert.False(new FileDownloader(4, TestHost.ChunkSize).Purge("../x", 1));
        }

        [Fact]
        public void SizeCheckerGetsSize()
        {
            SizeChecker Checker = new SizeChecker();
            Assert.Equal(TestHost.Data.Length, Checker.GetSize(TestHost.Url("range/size.bin")));
            // The html host returns a page whose iframe points at /range/, and the size must be
            // taken from there on every call; /html/first uses a relative src placed first.
            for (int i = 0; i < 6; i++) Assert.Equal(TestHost.Data.Length, Checker.GetSize(TestHost.Url("html/page")));
            Assert.Equal(TestHost.Data.Length, Checker.GetSize(TestHost.Url("html/first")));
            // A closed port gives a size of 0.
            Assert.Equal(0, Checker.GetSize(new Uri("http://127.0.0.1:" + TestHost.FreePort() + "/a")));
        }
    }
}
