/*
 * Downloads a file either whole from one URL or split into fixed-size chunks fetched in parallel
 * from a queue of hosts, each chunk checked against its own MD5 hash. Download() fills FileRanges
 * with chunk indexes and starts up to MaxConnections DownloadDaemon objects through
 * SpawnDownloader. Each daemon's callbacks return its host to the queue or drop it, put failed
 * chunks back, and start the next chunk. When the count of verified chunks reaches TotalRanges,
 * Assemble joins the temp files into the final file under Installs. NumConnections, the queues and
 * BytesDownloaded are shared with daemon callbacks and timer ticks, so they are changed under
 * locks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Timers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;


namespace NetLib
{
    public class FileDownloader
    {
        public delegate void CompleteEvent(string FileName);
        public CompleteEvent OnComplete;
        public delegate void DeadHostEvent(Uri Url, string FileName);
        public DeadHostEvent OnDeadHost;
        public delegate void ErrorEvent(string FileName, FileDownloadError e);
        public ErrorEvent OnError;
        public delegate void ProgressEvent(ulong BytesDownloaded,int DownloadRate);
        public ProgressEvent OnProgress;
        public delegate void StopEvent();
        public StopEvent OnStop;

        /// <summary>
        /// Running byte count for progress; it also includes bytes already on disk from earlier
        /// runs, and is lowered again when a chunk fails its hash check.
        /// </summary>
        public ulong BytesDownloaded;
        public int DownloadRate;
        /// <summary>
        /// Set by Stop(); callbacks check it to report OnStop instead of starting more work.
        /// </summary>
        private bool Stopped;
        

        /// <summary>
        /// Expected uppercase hex MD5 per chunk, indexed by chunk number.
        /// </summary>
        List<string> Hashes;
        Timer ProgressChecker = new Timer();
        /// <summary>
        /// One-shot 8 second timer started by Stop() that raises OnStop even if daemons never
        /// report stopping.
        /// </summary>
        Timer PauseTimer = new Timer(8000);
        Queue<ulong> DownloadAmounts = new Queue<ulong>();
        string FileName;
        string Hash;        
        ulong FileSize;
        ulong ChunkSize;
        ulong StartBytes;
        ulong LastDownloaded;
        int NumConnections;        
        int MaxConnections;
        /// <summary>
        /// Count of chunks that passed their hash check; Assemble starts when it equals
        /// TotalRanges.
        /// </summary>
        int NumRanges;                        
        int TotalRanges;
        int AssembleAttempts;
        int RateTicks;           
        Queue<Uri> UrlList;
        /// <summary>
        /// Hosts that could not serve a byte range; used only when no other host is left, to fetch
        /// the whole file in one request.
        /// </summary>
        Queue<Uri> UnresumableHosts;
        /// <summary>
        /// Indexes of chunks still waiting for a daemon; a chunk goes back into it whenever its
        /// download fails.
        /// </summary>
        Queue<uint> FileRanges;
        object SpawnLock;
        object BytesDownloadedLock;
        object DaemonListLock;
        List<DownloadDaemon> DaemonList;

        public FileDownloader(int MaxConnections, ulong ChunkSize)
        {
            this.MaxConnections = MaxConnections;
            this.ChunkSize = ChunkSize;

            FileRanges = new Queue<uint>();
            DaemonList = new List<DownloadDaemon>();
            UnresumableHosts = new Queue<Uri>();
            SpawnLock = new object();
            DaemonListLock = new object();
            BytesDownloadedLock = new object();
            
            ProgressChecker.Elapsed += ProgressChecker_Elapsed;
            // With a 100 ms tick, twenty ticks make the two-second window used for DownloadRate.
            ProgressChecker.Interval = 100;

            PauseTimer.Elapsed += PauseTimer_Elapsed;
            // Fires once per Stop() call instead of repeating.
            PauseTimer.AutoReset = false;
            
            

            AssembleAttempts = 0;
            RateTicks = 0;
            BytesDownloaded = 0;
            Stopped = false;
        }

        void ProgressChecker_Elapsed(object source, ElapsedEventArgs e)
        {
            try
            {
                ulong Downloaded;

                lock (BytesDownloadedLock)
                {
                    Downloaded = BytesDownloaded;
                }

                // Every twentieth tick turns the bytes gained since the last sample into KiB,
                // rounded up; for example, 51,000 new bytes give ceiling(49.8) = 50.
                if (++RateTicks == 20)
                {
                    DownloadRate = (int)Math.Ceiling((decimal)(Downloaded - LastDownloaded) / 1024);
                    LastDownloaded = Downloaded;
                    RateTicks = 0;
                }
                            
                // Any exception from a subscriber, or a missing one, lands in the empty catch so
                // the timer keeps ticking.
                OnProgress(Downloaded, DownloadRate);

                DownloadAmounts.Enqueue(Downloaded);
            }
            catch (Exception)
            {
            }
        }

        public void Download(Queue<Uri> UrlList, string FileName, ulong FileSize, List<string> Hashes, string Hash)
        {
            try
            {
                Console.WriteLine("Starting to download {0}", FileName);
                
                this.FileName = FileName;
                this.FileSize = FileSize;
                this.UrlList = UrlList;
                this.Hashes = Hashes;
                this.Hash = Hash;
                BytesDownloaded = 0;

                // The name must resolve inside both Installs and Temp, so names such as "../x" are
                // refused before any file is touched.
                if (!IsInsideFolder("Installs", FileName) || !IsInsideFolder("Temp", FileName))
                {
                    Console.WriteLine("Filedownloader invalid file name: {0}", FileName);
                    OnError(FileName, FileDownloadError.GeneralError);
                    return;
                }

                // Chunk count rounded up; for example, FileSize 2,500,000 with ChunkSize 1,048,576
                // gives 3 chunks, the last one shorter.
                TotalRanges = (int)Math.Ceiling((decimal)FileSize / ChunkSize);

                if (UrlList.Count == 0)
                {
                    OnError(FileName, FileDownloadError.NoHosts);
                    return;
                }

                for (uint i = 0; i < TotalRanges; i++)
                {
                    // Every chunk index is queued, even ones with partial temp files, because the
                    // daemon is expected to continue from the existing data.
                    FileRanges.Enqueue(i);

                    // Temp names are the file name with the chunk index appended, for example
                    // "Temp/a.bin0.tmp".
                    string TempFilePath = "Temp/" + FileName + i.ToString() + ".tmp";

                    if (File.Exists(TempFilePath))
                    {
                        FileStream TmpFile = File.OpenRead(TempFilePath);
                        TmpFile.Seek(0, SeekOrigin.End);

                        // A temp file longer than a chunk cannot belong to this chunk layout and
                        // is deleted; a shorter one adds its length to the progress count.
                        if (TmpFile.Position > (long)ChunkSize)
                        {
                            TmpFile.Close();
                            File.Delete(TempFilePath);
                        }
                        else
                        {
                            BytesDownloaded += (ulong)TmpFile.Position;
                            TmpFile.Close();
                        }
                    }
                    

                }

                StartBytes = BytesDownloaded;

                // Starts at most MaxConnections daemons and stops early when hosts or chunks run
                // out.
                for (int i = 0; i < MaxConnections; i++)
                {
                    if (UrlList.Count == 0 || FileRanges.Count == 0)
                    {
                        break;
                    }

                    SpawnDownloader();

                    

                }
            }
            catch (IOException e)
            {
                Console.WriteLine("Filedownloader io error: {0} : {1}", FileName, e.Message);
                OnError(FileName, FileDownloadError.IOError);
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine("Filedownloader other error: {0} : {1}", FileName, e.Message);
                OnError(FileName, FileDownloadError.GeneralError);
                return;
            }
        }

        public void Download(Uri Url, string FileName)
        {

            // Single-URL mode without size or hash; the target path is used exactly as given, not
            // placed under Installs.
            Console.WriteLine("Starting to download {0} to {1}", Url, FileName);
            this.FileName = FileName;
            this.Hash = null;
            BytesDownloaded = 0;

            DownloadDaemon d = new DownloadDaemon();
            d.OnComplete = DownloaderSingle_Complete;
            d.OnError = DownloaderSingle_Error;
            d.OnProgress = Downloader_Progress;
            d.OnStop = Downloader_Stop;

            lock (DaemonListLock)
            {
                DaemonList.Add(d);
            }

            // Any old file is deleted first because this mode has no resume.
            if(File.Exists(FileName))
            {
                File.Delete(FileName);
            }

            ProgressChecker.Enabled = true;
            d.Download(Url, FileName);
        }

        public void Download(Uri Url, string FileName,ulong FileSize, string Hash)
        {
            this.FileName = FileName;
            this.FileSize = FileSize;
            this.Hash = Hash;

            BytesDownloaded = 0;
            Console.WriteLine("Starting to download {0} to {1}", Url, FileName);
            // Unlike the chunked mode, this path writes straight into Installs, and an existing
            // file's length counts as already downloaded.
            String Path = "Installs/" + FileName;
            FileStream TmpFile;

            if (File.Exists(Path))
            {
                TmpFile = File.OpenRead(Path);
                TmpFile.Seek(0, SeekOrigin.End);
                BytesDownloaded += (ulong)TmpFile.Position;
                TmpFile.Close();
            }

            DownloadDaemon d = new DownloadDaemon();
            d.OnComplete = DownloaderSingle_Complete;
            d.OnError = DownloaderSingle_Error;
            d.OnProgress = Downloader_Progress;
            d.OnStop = Downloader_Stop;

            lock (DaemonListLock)
            {
                DaemonList.Add(d);
            }

            ProgressChecker.Enabled = true;
            // The range end is FileSize - 1, which would wrap around to the largest ulong for an
            // unsigned zero, so a size of 0 passes 0..0 instead.
            if (FileSize == 0)
            {
                d.Download(Url, Path, 0, 0);
            }
            else {
                d.Download(Url, Path, 0, FileSize - 1);
            }
        }

        public void Stop()
        {
            // Stops progress reports and rate output first, then arms the fallback timer, then
            // tells every daemon to stop.
            Stopped = true;

            ProgressChecker.Enabled = false;
            DownloadRate = 0;
            
            
            PauseTimer.Enabled = true;
            lock (DaemonListLock)
            {
                foreach (DownloadDaemon d in DaemonList)
                {
                    d.Stop();
                }
            }
        }

        private void PauseTimer_Elapsed(object sender, EventArgs e)
        {
            OnStop();
        }

        private void SpawnDownloader()
        {
            try
            {
                // Re-enabled here because Assemble's retry path and error callbacks start
                // downloads after the timer was switched off.
                ProgressChecker.Enabled = true;

                uint FileRange;
                // SpawnLock lets only one caller take a chunk and choose a host at a time; the
                // inner locks guard the queues against callbacks that touch them directly.
                lock (SpawnLock)
                { 
                    if(FileRanges.Count == 0) return;

                    lock(FileRanges) 
                    {
                        FileRange = FileRanges.Dequeue();
                    }
                    string TempFilePath = "Temp/" + FileName + FileRange.ToString() + ".tmp";
                    int UrlListCount;
                    int NumConnectionsCopy;
                    lock (UrlList)
                    {
                        UrlListCount = UrlList.Count;
                        NumConnectionsCopy = NumConnections;
                    }
                    // No free host left: if no connection is still running, fall back to one
                    // unresumable host for the whole file; otherwise put the chunk back for the
                    // next free host.
                    if (UrlListCount == 0)
                    {
                        if (NumConnectionsCopy == 0)
                        {
                            // With no free host, no active connection and no fallback host, the
                            // download cannot go on.
                            if (UnresumableHosts.Count == 0)
                            {
                                Console.WriteLine("Filedownloader No Hosts error: {0}", FileName);
                                OnError(FileName, FileDownloadError.NoHosts);
                                return;
                            }
                            Uri DownloadHost;
                            DownloadDaemon d;
                            lock (UnresumableHosts)
                            {
                                DownloadHost = UnresumableHosts.Dequeue();
                                NumConnections++;
                            }
                            d = new DownloadDaemon();
                            lock (DaemonListLock)
                            {
                                DaemonList.Add(d);
                            }
                            if (Stopped) return;
                            // A null UrlList marks whole-file fallback mode, which Downloader_Stop
                            // checks to report OnStop at once.
                            UrlList = null;
                            d.OnComplete = DownloaderSingle_Complete;
                            d.OnError = DownloaderSingle_Error;
                            d.OnProgress = Downloader_Progress;
                            d.OnStop = Downloader_Stop;
                            // The fallback daemon gets no byte range and writes the final file
                            // directly, so its completion goes through DownloaderSingle_Complete
                            // and skips chunk hashes and Assemble.
                            d.Download(DownloadHost, "Installs/" + FileName);
                        }
                        else
                        {
                            lock (FileRanges)
                            {
                                FileRanges.Enqueue(FileRange);
                            }
                        }
                    }
                    else {
                        Uri DownloadHost;
                        lock (UrlList)
                        {
                            DownloadHost = UrlList.Dequeue();
                            NumConnections++;
                        }
                        // The connection count was already raised under the lock, so it is lowered
                        // again when a stop arrived in between.
                        if (Stopped)
                        {
                            NumConnections--;
                            return;
                        }
                        Console.WriteLine("[{0} : {2}] Dl range {1}. NumConnections : {3}", FileName, FileRange, DownloadHost, NumConnections);
                        DownloadDaemon d = new DownloadDaemon();
                        lock (DaemonListLock)
                        {
                            DaemonList.Add(d);
                        }

                        d.OnComplete = Downloader_Complete;
                        d.OnError = Downloader_Error;
                        d.OnProgress = Downloader_Progress;
                        d.OnStop = Downloader_Stop;

                        // Inclusive byte range of the chunk, cut off at the end of the file; for
                        // example, chunk 2 of a 2,500,000-byte file with 1,048,576-byte chunks is
                        // 2,097,152..2,499,999.
                        ulong Seek = FileRange * ChunkSize;
                        ulong Range = Math.Min((FileRange + 1) * ChunkSize - 1, FileSize - 1);

                        d.Download(DownloadHost, TempFilePath, Seek, Range);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Spawning downloader error: {0} : {1}", FileName, e.Message);
                OnError(FileName, FileDownloadError.GeneralError);
            }
        }

        private void Assemble()
        {
            Stream FileOut;
            byte[] Buffer = new Byte[1024];
            int BytesRead;
            
            try
            {
                // FileMode.Create empties any earlier final file, and FileShare.None blocks other
                // access while chunks are appended.
                FileOut = File.Open("Installs/" + FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (IOException e)
            {
                Console.WriteLine("Filedownloader assemble io error: {0} : {1}", FileName, e.Message);
                OnError(FileName, FileDownloadError.IOError);
                return;
            }

            // Chunks are appended in index order, so the output bytes follow the range layout that
            // SpawnDownloader used.
            uint i = 0;

            while (i < TotalRanges)
            {
                Stream FileIn;
                try
                {
                    FileIn = File.OpenRead("Temp/" + FileName + i.ToString() + ".tmp");
                    
                }
                catch (IOException e)
                {
                    // Post-increment lets three missing-chunk retries through; the fourth failure
                    // (counter value 3) reports an IO error. The counter is never reset.
                    if (AssembleAttempts++ == 3)
                    {
                        FileOut.Close();
                        Console.WriteLine("Filedownloader assembly continuous error: {0} : {1}", FileName, e.Message);
                        OnError(FileName, FileDownloadError.IOError);
                        return;
                    }
                    // A missing temp file puts its chunk back and lowers NumRanges, so that
                    // Downloader_Complete calls Assemble again once the chunk is downloaded again.
                    lock(FileRanges)
                    {
                        FileRanges.Enqueue(i);
                    }
                    NumRanges--;
                    
                    FileOut.Close();
                    SpawnDownloader();
                    return;
                }
                try
                {
                    while (true)
                    {
                        BytesRead = FileIn.Read(Buffer, 0, 1024);
                        if (BytesRead == 0)
                        {
                            break;
                        }
                        FileOut.Write(Buffer, 0, BytesRead);
                    }
                    FileIn.Close();
                }
                catch (IOException e)
                {
                    FileOut.Close();
                    if(FileIn != null) FileIn.Close();

                    Console.WriteLine("Filedownloader assembly final error: {0} : {1}", FileName, e.Message);
                    OnError(FileName, FileDownloadError.IOError);
                    return;
                }
                
                
                i++;
            }

            FileOut.Close();
            // Temp chunks are deleted only after the whole output has been written.
            RemoveTempFiles(FileName, FileSize);
            OnComplete(FileName);
        }


        private static bool IsInsideFolder(string Folder, string RelativePath)
        {
            // A trailing separator is added so that a sibling such as "Installs2" does not match
            // the prefix "Installs".
            string BasePath = Path.GetFullPath(Folder);
            if (!BasePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                BasePath += Path.DirectorySeparatorChar;
            }
            string FullPath = Path.GetFullPath(Path.Combine(Folder, RelativePath));
            // The comparison ignores case and works on fully resolved paths, so "." and ".."
            // segments are resolved before the check.
            return FullPath.StartsWith(BasePath, StringComparison.OrdinalIgnoreCase);
        }

        private bool RemoveTempFiles(string FileName, ulong FileSize)
        {
            try
            {
                // A null name skips the folder check; the loop then builds paths from the empty
                // name.
                if (FileName != null && !IsInsideFolder("Temp", FileName)) return false;

                // Uses the same rounded-up chunk count as Download, so every temp file index that
                // could exist is tried.
                uint TmpFileCount = (uint)Math.Ceiling((decimal)FileSize / ChunkSize);

                for (uint i = 0; i < TmpFileCount; i++)
                {
                    string TmpFilePath = "Temp/" + FileName + i.ToString() + ".tmp";
                    if (File.Exists(TmpFilePath)) File.Delete(TmpFilePath);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool Purge(string FileName, ulong FileSize)
        {
            try
            {
                // Deletes the final file and then all temp chunks; the result is false on a
                // rejected name or any exception.
                if (FileName != null && !IsInsideFolder("Installs", FileName)) return false;
                if (File.Exists("Installs/" + FileName)) File.Delete("Installs/" + FileName);
                return RemoveTempFiles(FileName, FileSize);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Downloader_Stop(DownloadDaemon Sender)
        {
            // FileRangeEnd / ChunkSize recovers the chunk index only for logging; the count shown
            // is the value after this connection ends.
            Console.WriteLine("[{0}|{1}] stopped . NumConnections : {2}", FileName, Sender.FileRangeEnd / ChunkSize, NumConnections-1);
            // In whole-file fallback mode there is a single connection, so its stop ends the
            // download; otherwise OnStop fires when the last connection stops.
            if (UrlList == null) {
                OnStop(); 
            } else {
                lock(UrlList)
                {
                    if (--NumConnections == 0) {
                        OnStop();
                    }
                }
            }
        }

        private void Downloader_Error(DownloadDaemon Sender, Uri Url, ulong FileRangeBegin, ulong FileRangeEnd, HostError e)
        {
            Console.WriteLine("[{1} : {0}] failed with error {2} . NumConnections : {3}", FileName, Url, e.ToString(), NumConnections);
            lock(UrlList)
            {
                // Lowering the count under the UrlList lock matches how SpawnDownloader raises it;
                // OnStop fires here only if a stop was requested.
                if (--NumConnections == 0 && Stopped) {
                    OnStop();
                }
            }
            lock(DaemonListLock)
            {
                DaemonList.Remove(Sender);
            }
            
            // The chunk index comes from the last byte of the range, which always lies inside its
            // own chunk, for example end 1,048,575 / 1,048,576 = 0.
            uint FileRange = (uint)(FileRangeEnd / ChunkSize);
            lock (FileRanges)
            {
                FileRanges.Enqueue(FileRange);
            }
            // The host is not put back into UrlList in any of these cases; a dead or missing-file
            // host is reported, an unresumable one is kept for fallback, and IO errors end the
            // work without a new spawn.
            switch (e) {
                case HostError.NoFile:
                case HostError.DeadHost:
                    OnDeadHost(Url, FileName);
                    SpawnDownloader();
                    break;
                case HostError.UnresumableHost:
                    lock(UnresumableHosts)
                    {
                        UnresumableHosts.Enqueue(Url);
                    }
                    SpawnDownloader();
                    break;
                case HostError.IOError:
                    OnError(FileName, FileDownloadError.IOError);
                    break;
                case HostError.BadFile:
                    SpawnDownloader();
                    break;
            }
        }

        private void DownloaderSingle_Error(DownloadDaemon Sender, Uri Url, ulong FileRangeBegin, ulong FileRangeEnd, HostError e)
        {
            // Single-download failures map to FileDownloadError values with no retry, since there
            // is no other host.
            ProgressChecker.Enabled = false;
            if (Stopped)
            {
                OnStop();
                return;
            }

            Console.WriteLine("_Downloading {0} failed with error {1}", FileName, e.ToString());

            if (e == HostError.BadFile)
            {
                OnError(FileName, FileDownloadError.NoHosts);
                return;
            }
            else if (e == HostError.DeadHost || e == HostError.UnresumableHost)
            {
                OnError(FileName, FileDownloadError.NoHosts);
            }
            else if (e == HostError.IOError)
            {
                OnError(FileName, FileDownloadError.IOError);
            }
            else if (e == HostError.NoFile)
            {
                OnError(FileName, FileDownloadError.NoHosts);
            }
        }


        private void DownloaderSingle_Complete(DownloadDaemon Sender, Uri Url, ulong FileRangeBegin, ulong FileRangeEnd)
        {

            Console.WriteLine("Finished _Downloading {0}", FileName);
            ProgressChecker.Enabled = false;
            if (Stopped)
            {
                OnStop();
                return;
            }
            // The hex string uses uppercase "X2" and the comparison is exact, so the expected hash
            // must be uppercase hex.
            if (Hash != null)
            {
                MD5 ComputeMD5 = new MD5CryptoServiceProvider();
                FileStream f = File.OpenRead("Installs/" + FileName);
                byte[] h = ComputeMD5.ComputeHash(f);
                f.Close();

                StringBuilder ComputedHash = new StringBuilder();

                for (int j = 0; j < h.Length; j++)
                {
                    ComputedHash.Append(h[j].ToString("X2"));
                }

                if (ComputedHash.ToString() != Hash)
                {
                    OnDeadHost(Url, FileName);
                    OnError(FileName, FileDownloadError.NoHosts);
                    return;
                }
            }
            OnComplete(FileName);
        }

        private void Downloader_Complete(DownloadDaemon Sender, Uri Url, ulong FileRangeBegin, ulong FileRangeEnd)
        {
            // Chunk index from the range end, the same way as in Downloader_Error.
            uint FileRange = (uint)(FileRangeEnd / ChunkSize);
            Console.WriteLine("[{0}:{2}] Finished range {1} . NumConnections {3}", FileName, FileRange, Url, NumConnections - 1);

            lock(DaemonListLock)
            {
                DaemonList.Remove(Sender);
            }

            MD5 ComputeMD5 = new MD5CryptoServiceProvider();
            
            FileStream FileToCheck = File.OpenRead("Temp/" + FileName + FileRange + ".tmp");
            byte[] h = ComputeMD5.ComputeHash(FileToCheck);
            FileToCheck.Close();
            StringBuilder TmpHash = new StringBuilder();

            for (int i = 0; i < h.Length; i++)
            {
                TmpHash.Append(h[i].ToString("X2"));
            }

            if (TmpHash.ToString() != Hashes[(int)FileRange])
            {
                lock (BytesDownloadedLock)
                {
                    // Takes the bad chunk's bytes back out of progress before deleting it and
                    // queuing it again.
                    BytesDownloaded -= FileRangeEnd - FileRangeBegin + 1;
                }
                File.Delete("Temp/" + FileName + FileRange + ".tmp");
                lock(FileRanges)
                {
                    FileRanges.Enqueue(FileRange);
                }
                // When the reported range starts at the chunk's first byte, the whole chunk came
                // from this host and is bad, so the host is reported dead and not reused. A
                // resumed range falls through and returns the host.
                if (FileRange * ChunkSize == FileRangeBegin)
                {
                    OnDeadHost(Url, FileName);
                    bool IsStopped = false;
                    lock(UrlList)
                    {
                        NumConnections--;
                        if(NumConnections == 0 && Stopped)
                        {
                            OnStop();
                            IsStopped = true;
                        }
                    }
                    if(!IsStopped) SpawnDownloader();
                    return;
                }
            }
            else
            {
                NumRanges++;
            }

            // A host whose chunk passed, or was only resumed, goes back into the queue for the
            // next chunk.
            lock(UrlList)
            {
                if (--NumConnections == 0 && Stopped)
                {
                    OnStop();
                }
                UrlList.Enqueue(Url);
            }

            // The last verified chunk starts assembly; every other completion starts the next
            // chunk.
            if (NumRanges == TotalRanges)
            {
                Console.WriteLine("Finished _Downloading {0}", FileName);
                ProgressChecker.Enabled = false;
                Assemble();
            }
            else
            {
                SpawnDownloader();
            }
        }

        private void Downloader_Progress(Uri Url, int BytesDownloaded)
        {
            // Daemons report increments, which are added under the same lock the timer uses to
            // read the total.
            lock (BytesDownloadedLock)
            {
                this.BytesDownloaded += (ulong)BytesDownloaded;
            }
        }
    }
}
