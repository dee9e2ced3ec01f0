/*
 * Uploads a file over HTTP on a background thread in chunks, reporting progress as JSON objects to
 * subscribed callbacks and to a report file beside the upload. Running workers are registered by
 * alias in the static ActiveUploads table from BeforeUpload until AfterUpload, and the static
 * Abort, Pause, Resume and Subscribe calls find them there under a lock on that table. Start
 * launches DoUpload, which turns every exception into an "aborted", "interrupted" or "error"
 * report, while PerformUpload streams the file and then copies the server response into the report
 * file. Progress is also persisted as empty marker files named after the upload path plus ".#" and
 * a status name, which RecoverUploadInfo reads back and ClearUploadInfo deletes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;

namespace SelmeRel
{
    public class UploadWorker
    {
        /// <summary>
        /// Maps each alias to the worker currently uploading it; every access to the dictionary is
        /// made under a lock on it, and a second worker registering the same alias replaces the
        /// first in BeforeUpload.
        /// </summary>
        public static readonly Dictionary<string, UploadWorker> ActiveUploads = new Dictionary<string, UploadWorker> ();

        public delegate void ReportHandler (JObject o);
        /// <summary>
        /// The member names double as marker-file suffixes, so renaming a member changes which
        /// files Status, RecoverUploadInfo and ClearUploadInfo look for.
        /// </summary>
        public enum UploadStatus { NOT_SET = 0, NOT_UPLOADED = 1, STARTED = 2, INTERRUPTED = 3, FINISHED = 4 };


        UploadStatus internalStatus;
        private string fileName;


        UploadStatus Status
        {
            get
            {
                // While internalStatus is NOT_SET the status comes from marker files, checked
                // FINISHED before INTERRUPTED before STARTED, so a file with both STARTED and
                // FINISHED markers reads as FINISHED.
                if (this.internalStatus == UploadStatus.NOT_SET)
                {
                    if (File.Exists(fileName + ".#FINISHED"))                        
                        return UploadStatus.FINISHED;
                    else if(File.Exists(fileName + ".#INTERRUPTED"))
                        return UploadStatus.INTERRUPTED;
                    else if(File.Exists(fileName+ ".#STARTED"))
                        return UploadStatus.STARTED;
                    else
                        return UploadStatus.NOT_UPLOADED;
                }
                else {
                    return UploadStatus.NOT_UPLOADED;
                }
            }
            set
            {
                // Only these three values leave a trace on disk; for an upload of "data.bin",
                // setting STARTED creates the empty file "data.bin.#STARTED". Closing the handle
                // at once keeps it free for ClearUploadInfo to delete later.
                if(value == UploadStatus.FINISHED || 
                   value == UploadStatus.STARTED || 
                   value == UploadStatus.INTERRUPTED)
                {
                    // create a file to mark that we've uploaded this and how long it took (if applicable)
                    File.Create(fileName + ".#" + value.ToString()).Close();
                }
                internalStatus = value;
            }
        }

        public static bool HasActiveWorker (string alias)
        {
            if (ActiveUploads == null) return false;
            lock (ActiveUploads)
            {
                return ActiveUploads.ContainsKey(alias);
            }
        }

        /// <summary>
        /// Returns false when no worker is running under alias. A subscriber added beside an
        /// existing handler is called immediately with LastReport so it sees the latest state; the
        /// first subscriber gets no such replay. Locking the worker keeps this from interleaving
        /// with Report, which holds the same lock.
        /// </summary>
        public static bool Subscribe (string alias, ReportHandler callback)
        {
            if (callback == null) return false;
            if (ActiveUploads == null) return false;
            lock (ActiveUploads)
            {
                if (ActiveUploads.ContainsKey(alias))
                {
                    UploadWorker u = ActiveUploads[alias];
                    lock (u)
                    {
                        if (u.OnReport == null)
                            u.OnReport = new ReportHandler(callback);
                        else
                        {
                            u.OnReport += callback;

                            if(u.LastReport != null)
                            {
                                callback(u.LastReport);
                            }
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keys are lower-cased status names, so a present "x.#STARTED" marker yields a "started"
        /// key holding its last write time in UTC; absent markers add no key, and an upload never
        /// tried gives an empty object.
        /// </summary>
        public static JObject RecoverUploadInfo(string file)
        {
            JObject ret = new JObject();
            foreach (UploadStatus stat in Enum.GetValues(typeof(UploadStatus)))
            {
                string markerFile = file + ".#" + stat.ToString();
                if (File.Exists(markerFile))
                {
                    ret[stat.ToString().ToLower()] = File.GetLastWriteTime(markerFile).ToUniversalTime();
                }
            }
            return ret;
        }

        public static void ClearUploadInfo (string fname)
        {
            // Setting Attributes to Temporary replaces every other flag, ReadOnly included, so
            // Delete is not refused for a read-only marker; any failure is swallowed and the
            // remaining markers are still tried.
            foreach (UploadStatus stat in Enum.GetValues(typeof(UploadStatus)))
            {
                FileInfo fi = new FileInfo(fname + ".#" + stat.ToString());
                if (fi.Exists)
                {
                    try
                    {
                        fi.Attributes = FileAttributes.Temporary;
                        fi.Delete();
                    }
                    catch { }
                }
            }
        }

        public string Alias;

        public ReportHandler OnReport;

        ManualResetEvent ResetEvent;
        Thread ThreadHandle = null;
        StreamWriter reportWriter;
        JObject LastReport;

        public UploadWorker (string fname)
        {
            this.fileName = fname;
            this.Alias = fname;
            // The event starts signaled, so an upload runs unpaused until Pause resets it.
            this.ResetEvent = new ManualResetEvent(true);
        }

       
        public void Abort()
        {
            // abort does not wait for i.e. semaphores to end.

            if(this.ThreadHandle != null)
            {
                if (this.ThreadHandle.IsAlive)
                {
                    // Thread.Abort raises ThreadAbortException inside the upload thread;
                    // DoUpload catches it, marks INTERRUPTED, ends the request and reports
                    // "aborted", and the finally still unregisters the worker.
                    this.ThreadHandle.Abort();
                }
            }
        }

        /// <summary>
        /// These static wrappers act on the registered worker under the table lock and return false
        /// when the alias is not uploading.
        /// </summary>
        public static bool Abort(string alias)
        {
            lock (ActiveUploads)
            {
                if (ActiveUploads.ContainsKey(alias))
                {
                    ActiveUploads[alias].Abort();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes effect only between chunks: PerformUpload polls the event before each read,
        /// reports "paused", and blocks until Resume sets it again.
        /// </summary>
        public void Pause()
        {
            ResetEvent.Reset();
        }

        public static bool Pause(string alias)
        {
            lock (ActiveUploads)
            {
                if (ActiveUploads.ContainsKey(alias))
                {
                    ActiveUploads[alias].Pause();
                    return true;
                }
            }
            return false;
        }

        public void Resume()
        {
            ResetEvent.Set();
        }

        public static bool Resume(string alias)
        {
            lock (ActiveUploads)
            {
                if (ActiveUploads.ContainsKey(alias))
                {
                    ActiveUploads[alias].Resume();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resume runs before the thread starts so that a Pause left from an earlier run cannot
        /// hold the new upload at its first chunk. The background flag keeps the thread from
        /// holding the process open.
        /// </summary>
        public void Start(HttpWebRequest req, int chunkSize)
        {
            var thr = new Thread(() => DoUpload(req, chunkSize));
            this.ThreadHandle = thr;
            thr.IsBackground = true;
            this.Resume();
            thr.Start();
        }

        
        /// <summary>
        /// Every outcome is routed through Report, and the finally unregisters the worker and
        /// closes the report file whichever path ended the upload.
        /// </summary>
        private void DoUpload (HttpWebRequest req, int chunkSize)
        {
            JObject o = new JObject();
            try
            {
                BeforeUpload();
                PerformUpload(req, this.fileName, chunkSize);
            }
            catch (ThreadAbortException)
            {
                
                Status = UploadStatus.INTERRUPTED;
                // A streamed request closed short of its ContentLength is not ended by the close.
                req.Abort();
                o["file"] = Alias;
                o["status"] = "aborted";
                Report(o);
            }
            catch (ThreadInterruptedException)
            {                
                Status = UploadStatus.INTERRUPTED;
                o["file"] = Alias;
                o["status"] = "interrupted";
                Report(o);
            }
            catch (Exception x)
            {
                // error happened
                Status = UploadStatus.INTERRUPTED;
                Trace.WriteLine("UploadWorker.DoUpload Unhandled Exception");
                Trace.WriteLine(x.ToString());
                o["file"] = Alias;
                o["status"] = "error";
                o["message"] = x.Message;
                // HttpWebRequest throws WebException for error statuses; up to the first 1024
                // characters of the body, read as UTF-8, go into the report, trimmed to the count
                // ReadBlock actually returned.
                if (x is WebException we)
                {
                    // get the start of the server response and add it to the report.
                    using (var s = we.Response?.GetResponseStream())
                    {
                        if (s != null)
                        {
                            StreamReader sr = new StreamReader(s, Encoding.UTF8);
                            var c = new char[1024];
                            int r = sr.ReadBlock(c, 0, 1024);
                            var cc = new char[r];
                            Array.Copy(c, cc, r);
                            o["serverResponse"] = new string(cc);
                        }
                    }
                }
                req.Abort();
                
                Report(o);
            }
            finally
            {
                AfterUpload();
            }
        }

        private void BeforeUpload()
        {
            if (ActiveUploads == null) return;
            lock (ActiveUploads)
            {
                // Registration happens here, on the upload thread, so HasActiveWorker and the
                // static controls can miss the worker for a moment after Start returns.
                ActiveUploads[Alias] = this;
            }

            try
            {
                // FileShare.None keeps the report file exclusive to this worker; if opening fails,
                // reportWriter stays null and reports reach only the callbacks.
                var fsr = new FileStream(fileName + ".#REPORT.txt", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                this.reportWriter = new StreamWriter(fsr);
            }catch { }
        }

        private void AfterUpload()
        {
            if (ActiveUploads == null) return;
            lock (ActiveUploads)
            {
                if (ActiveUploads.ContainsKey(Alias))
                {
                    ActiveUploads.Remove(Alias);
                }
            }
            if(reportWriter != null)
            {
                try
                {
                    reportWriter.Flush();
                    reportWriter.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// The invocation list is copied before the loop so handlers can be removed inside it; a
        /// handler that throws anything but ThreadAbortException is unsubscribed, and the report is
        /// kept as LastReport for later subscribers.
        /// </summary>
        private void Report(JObject o)
        {
            if (reportWriter != null)
            {
                DebugReport(o.ToString());
            }
            if (OnReport == null) return;
            var handlers = OnReport.GetInvocationList();
            lock (this)
            {
                foreach (ReportHandler h in handlers)
                {
                    try
                    {
                        h(o);
                    }
                    catch (ThreadAbortException)
                    {
                        // An abort of the upload thread is no fault of the handler, which stays
                        // subscribed for the "aborted" report.
                        throw;
                    }
                    catch
                    {
                        this.OnReport -= h;
                    }
                }
                
                LastReport = o;
            }
        }

        private void DebugReport(string text)
        {
            try
            {
                reportWriter.WriteLine(DateTime.Now.ToString());
                reportWriter.WriteLine(text);
            }
            catch { }
        }

        /// <summary>
        /// chunkSize must be positive: with zero, the first Read returns 0 and a non-empty file
        /// fails with EndOfStreamException.
        /// </summary>
        private void PerformUpload(HttpWebRequest req, string fname, int chunkSize)
        {
            // opens the file stream.
            DebugReport(req.RequestUri.ToString());
            using (FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = fs.Length;
                long reportedRemainingBytes = length;
                // Disabling write buffering makes HttpWebRequest send bytes as they are written
                // instead of holding the whole file in memory, which needs ContentLength set
                // beforehand.
                req.ContentLength = length;
                req.AllowWriteStreamBuffering = false;

                using (Stream s = req.GetRequestStream())
                {
                    Status = UploadStatus.STARTED;
                    // Note: bytes instead of unicode
                    byte[] part = new byte[chunkSize];
                    // One JObject is reused and mutated for every progress report, so a handler
                    // that keeps it, or LastReport, sees its values change as the upload goes on.
                    JObject o = new JObject() { ["status"] = "progress", ["totalBytes"] = length, ["file"] = Alias };
                    // The do-while runs at least once, so an empty file still makes one zero-byte
                    // read and one progress report with remainingBytes 0. For length 2500 and
                    // chunkSize 1024, reads return 1024, 1024 and 452, leaving 1476, 452 and 0.
                    do
                    {
                        if(!ResetEvent.WaitOne(0))
                        {
                            o["status"] = "paused";
                            this.Report(o);
                            ResetEvent.WaitOne();
                            o["status"] = "resumed";
                            this.Report(o);
                            o["status"] = "progress";
                        }

                        // If the file shrinks after Length was read, Read returns 0 before
                        // remainingBytes reaches 0, and the upload fails.
                        int r = fs.Read(part, 0, chunkSize);
                        if (r == 0 && reportedRemainingBytes > 0)
                            throw new EndOfStreamException("The file ended " + reportedRemainingBytes + " bytes short of its length " + length);
                        
                        s.Write(part, 0, r);
                        s.Flush();
                        reportedRemainingBytes = reportedRemainingBytes - r;
                        o["remainingBytes"] = reportedRemainingBytes;
                        // A failing report does not stop the upload; a thread abort still
                        // propagates because the runtime raises it again at the end of the catch.
                        try
                        {
                            Report(o);
                        }
                        catch { } // don't crash if we couldn't report.
                    } while (reportedRemainingBytes > 0);
                }
                
                {
                    // upload is finished! timestamp it.
                    JObject o = new JObject() { ["status"] = "uploaded", ["message"] = "Upload finished, starting to process response", ["file"] = Alias };
                    // The "uploaded" report goes out before GetResponse, which blocks until the
                    // server has answered.
                    this.Report(o);
                        // Note this is going to take a while for some files! the receiving service indexes the entire file.
                    var resp = (HttpWebResponse)req.GetResponse();
                    using (Stream s = resp.GetResponseStream())
                    {
                        var buffer = new byte[chunkSize];
                        int r;
                        try
                        {
                            // reportWriter may be null here; the try absorbs the resulting
                            // exception, and the flush puts the banner ahead of the raw bytes
                            // below.
                            reportWriter.WriteLine("");
                            reportWriter.WriteLine(" ---------- BEGIN RESPONSE ------------- ");
                            reportWriter.Flush();
                        }catch { }

                        // Copies the response body byte for byte into the report file between the
                        // BEGIN and END banners.
                        while ((r = s.Read(buffer, 0, chunkSize)) != 0)
                        {
                            if (reportWriter != null)
                            {
                                try
                                {
                                    // Raw response bytes are written to the base stream, after the
                                    // text flushed above.
                                    reportWriter.BaseStream.Write(buffer, 0, r);
                                }catch { }
                            }
                        }

                        try
                        {
                            reportWriter.WriteLine("");
                            reportWriter.WriteLine(" ---------- END RESPONSE ------------- ");
                            reportWriter.WriteLine("");
                        }catch { }


                        // Only a status below 300 marks the upload FINISHED and sends the "done"
                        // report.
                        if ((int)resp.StatusCode < 300)
                        {
                            o = new JObject() { ["status"] = "done", ["message"] = "Status is " + resp.StatusCode.ToString() + ":" + resp.StatusDescription, ["file"] = Alias };
                            Status = UploadStatus.FINISHED;
                            this.Report(o);
                        }

                    } // END HTTPWebRequest.GetResponse
                } // END Using Response


            }
        }
    }
}
