/*
 * A tray application that, while a process named JOB runs, polls every ten seconds and on selected
 * ticks asks the server for each known archive's Last-Modified header. It compares that header
 * with the write time of the matching local .zip and queues the archives that are newer on the
 * server. Queued files download one at a time: each completion handler starts the next one, while
 * the tick handler waits in a DoEvents loop on pausePlease. When the last file completes, the
 * downloaded archives are extracted into a staging folder and copied beside the executable. Any
 * recorded error makes the next tick end the application.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;
                
namespace jvnotify
{
    /// <summary>
    /// The tray icon, timer and counters are static, so they are shared by every instance; the
    /// constructor can end the process before any tray UI is set up.
    /// </summary>
    class jvnotifyIcon : ApplicationContext
    {
        private static NotifyIcon notifyIcon = new NotifyIcon();
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so the download wait loop must pump
        /// messages for download events to be handled.
        /// </summary>
        private static System.Windows.Forms.Timer timerLoop = new System.Windows.Forms.Timer();
        
        /// <summary>
        /// Index into actualFileList of the next file; downloader_DownloadComplete advances it and
        /// resets it to 0 when the batch ends.
        /// </summary>
        private int arraynumber = 0;

        /// <summary>
        /// Install folder that holds the local .zip timestamp markers and the jvUtemp staging tree.
        /// </summary>
        private string destDirectory = "";
        

        /// <summary>
        /// Comes from the first command-line argument and is the server folder segment of every
        /// request URL.
        /// </summary>
        public string installVersion = "";
        /// <summary>
        /// Archives checked on each update pass, in this order; actualFileList keeps the same
        /// order.
        /// </summary>
        private string[] filelist = { "vbook.zip", "jobview.zip", "job.zip", "jobdata.zip", "jobap.zip", "jobar.zip", "jobeq.zip", "jobgl.zip", "jobin.zip", "jobjc.zip", "jobmenu.zip", "jobmisc.zip", "jobm2.zip", "jobp1.zip", "jobp2.zip", "jobpo.zip" };
        /// <summary>
        /// Set before the first download and cleared when the batch finishes or a download fails to
        /// start; TimesUpMethod spins while it is true.
        /// </summary>
        private static bool pausePlease = false;
        /// <summary>
        /// Counts progress events to drive the tray animation; it cycles back to 0 at 125.
        /// </summary>
        private int flip = 1;

        /// <summary>
        /// Subset of filelist whose server copy is newer, filled by CheckDates and consumed by
        /// downloadone.
        /// </summary>
        private List<string> actualFileList = new List<string>();
        /// <summary>
        /// Ticks since start or since the last download; each tick is about ten seconds.
        /// </summary>
        private static int delaycounter = 0;
        /// <summary>
        /// Only ever incremented, so once any failure is recorded the next tick exits.
        /// </summary>
        private static int errorcount = 0;

        /// <summary>
        /// The first tick only raises delaycounter to 1, so the first update pass runs on the
        /// second tick, about twenty seconds after start.
        /// </summary>
        public jvnotifyIcon(string[] args)
        {
            // stop if started from the clarion directory
            if (Application.ExecutablePath.ToUpper().Contains("CLARION6")) { notifyIcon.Visible = false; Environment.Exit(0); }
            
            // Without a version argument no server URL can be formed, so the process exits.
            if (args.Length == 0) { notifyIcon.Visible = false; Environment.Exit(0); }
            else { installVersion = args[0]; }

            // A particular executable path forces a fixed version and install folder; any other
            // path manages the files beside the executable.
            if (Application.ExecutablePath.Contains("Solmevik")) { installVersion = "91b"; destDirectory = "C:\\jobview91"; }
            else { destDirectory = Path.GetDirectoryName(Application.ExecutablePath); }

            // Under a matching user profile, a dialog compares the installed executable's write
            // time with that of a second build.
            if (Application.UserAppDataPath.ToUpper().Contains("SOLMEVIK"))
            {
                DateTime ildtNetback = File.GetLastWriteTime(destDirectory + "\\jvnotify.exe");
                String netback = ildtNetback.ToString();

                DateTime ildtDevelopment = File.GetLastWriteTime(@"C:\Users\Solmevik\Documents\Visual Studio 2008\Projects\jvnotify\jvnotify\bin\Release\jvnotify.exe");
                String development = ildtDevelopment.ToString();

                MessageBox.Show("Installed Version: " + installVersion + "\nNetback File Date: " + netback + "\nFile Date should be: " + development);
            }
                
            MenuItem menuItem1 = new MenuItem("Exit", Exit);

            notifyIcon.Icon = jvnotify.Properties.Resources.earth1;

            // The icon stays hidden until a download actually starts.
            notifyIcon.Visible = false;
            notifyIcon.Text = "FenlaLio Internet Update";
            notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] {menuItem1 });

            timerLoop.Tick += new EventHandler(TimesUpMethod);
            timerLoop.Interval = 10000; // 10 seconds
            timerLoop.Start();
        }

        /// <summary>
        /// Stopping the timer first keeps Tick from re-entering this handler, including while the
        /// DoEvents loop below is running.
        /// </summary>
        private void TimesUpMethod(object sender, EventArgs e)
        {
            timerLoop.Stop();
            delaycounter++;

            // once job.exe is no longer running, exit
            if (!IsJobStillRunning("JOB")) { notifyIcon.Visible = false; Application.Exit(); return; }
            
            // if the jvnotify process is running already, kill this one
            Process[] jvn = Process.GetProcessesByName("jvnotify");
            // More than one process named jvnotify means another instance is already polling, so
            // this one leaves.
            if (jvn.Length > 1) { notifyIcon.Visible = false; Application.Exit(); return; }
            // Any earlier download or extraction failure ends the app; the failure balloon has
            // already told the user the update will be retried on the next run.
            if (errorcount > 0) { notifyIcon.Visible = false; Application.Exit(); return; }
            
            // delaycounter == 2 is no delay, delaycounter == 720 is a 2 hour delay
            if (delaycounter == 2 || delaycounter == 720)
            {
                // do an update
                if (delaycounter == 720) { delaycounter = 3; /* safety mechanism in case this thing remains open for too many hours to count to 720*/}
                // Each pass starts with an empty queue, so CheckDates adds each stale file once.
                actualFileList.Clear();
                CheckDates();

                // Example: if only job.zip and jobgl.zip are newer on the server, Count is 2 and
                // two sequential downloads follow.
                if (actualFileList.Count > 0)
                {
                    // make a temp directory
                    if (!Directory.Exists(destDirectory + "\\jvUtemp\\download")) { Directory.CreateDirectory(destDirectory + "\\jvUtemp\\download"); }
            
                    notifyIcon.Visible = true;
                    notifyIcon.ShowBalloonTip(6000, "FenlaLio Download in Progress", "You may continue to use your software while new updated programs are delivered to your computer.", ToolTipIcon.Info);
                    pausePlease = true;
                    // Starts the chain at index 0; later files are started from
                    // downloader_DownloadComplete, not from here.
                    downloadone(0);
                    
                    // Busy-waits while pumping messages so download events run on this thread; the
                    // loop ends when pausePlease is cleared, after the last file or after a failed
                    // start.
                    while (pausePlease) { Application.DoEvents(); }
                    
                    // reset the timer delay counter since we did a download
                    delaycounter = 0;
                    timerLoop.Enabled = true;
                }
                else { notifyIcon.Visible = false; timerLoop.Enabled = true; }
            }
            // Reached on every path that did not exit, so polling resumes after both idle and
            // update ticks.
            timerLoop.Enabled = true;
        }

        /// <summary>
        /// Upper-cases each process name and compares it exactly with the argument, so callers must
        /// pass the name in upper case.
        /// </summary>
        private bool IsJobStillRunning(string processname)
        {
            System.Diagnostics.Process[] runningProcs = System.Diagnostics.Process.GetProcesses();
            foreach (Process proc in runningProcs)
            {
                if (proc.ProcessName.ToUpper() == processname) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Creates a fresh FileDownloader per file and subscribes both handlers, so each file's
        /// completion drives the next download. Only an exception thrown while starting the
        /// download is caught; it records an error and releases the wait loop.
        /// </summary>
        private void downloadone(int arrayNumb)
        {
            FileDownloader downloader = new FileDownloader();
            downloader.ProgressChanged += new DownloadProgressHandler(downloader_ProgressChanged);
            downloader.DownloadComplete += new EventHandler(downloader_DownloadComplete);
            // The target is the download subfolder that TimesUpMethod created before the chain
            // began.
            try { downloader.AsyncDownload("http://www.fenlalio.example/" + installVersion + "/" + actualFileList[arrayNumb], destDirectory + "\\jvUtemp\\download"); }
            catch { errorcount++; pausePlease = false; }
        }
        /// <summary>
        /// Changes the tray icon on every fifth progress event, so 25 frames span 125 events. At
        /// 125, flip returns to 0 and frame one shows again five events later.
        /// </summary>
        private void downloader_ProgressChanged(object sender, DownloadEventArgs e)
        {
            flip++;
            switch(flip)
            {
                case 5: notifyIcon.Icon = jvnotify.Properties.Resources.earth1; break;
                case 10: notifyIcon.Icon = jvnotify.Properties.Resources.earth2; break;
                case 15: notifyIcon.Icon = jvnotify.Properties.Resources.earth3; break;
                case 20: notifyIcon.Icon = jvnotify.Properties.Resources.earth4; break;
                case 25: notifyIcon.Icon = jvnotify.Properties.Resources.earth5; break;
                case 30: notifyIcon.Icon = jvnotify.Properties.Resources.earth6; break;
                case 35: notifyIcon.Icon = jvnotify.Properties.Resources.earth7; break;
                case 40: notifyIcon.Icon = jvnotify.Properties.Resources.earth8; break;
                case 45: notifyIcon.Icon = jvnotify.Properties.Resources.earth9; break;
                case 50: notifyIcon.Icon = jvnotify.Properties.Resources.earth10; break;
                case 55: notifyIcon.Icon = jvnotify.Properties.Resources.earth11; break;
                case 60: notifyIcon.Icon = jvnotify.Properties.Resources.earth12; break;
                case 65: notifyIcon.Icon = jvnotify.Properties.Resources.earth13; break;
                case 70: notifyIcon.Icon = jvnotify.Properties.Resources.earth14; break;
                case 75: notifyIcon.Icon = jvnotify.Properties.Resources.earth15; break;
                case 80: notifyIcon.Icon = jvnotify.Properties.Resources.earth16; break;
                case 85: notifyIcon.Icon = jvnotify.Properties.Resources.earth17; break;
                case 90: notifyIcon.Icon = jvnotify.Properties.Resources.earth18; break;
                case 95: notifyIcon.Icon = jvnotify.Properties.Resources.earth19; break;
                case 100: notifyIcon.Icon = jvnotify.Properties.Resources.earth20; break;
                case 105: notifyIcon.Icon = jvnotify.Properties.Resources.earth21; break;
                case 110: notifyIcon.Icon = jvnotify.Properties.Resources.earth22; break;
                case 115: notifyIcon.Icon = jvnotify.Properties.Resources.earth23; break;
                case 120: notifyIcon.Icon = jvnotify.Properties.Resources.earth24; break;
                case 125: notifyIcon.Icon = jvnotify.Properties.Resources.earth25; flip = 0; break;
                default:break;
            }
        }
        /// <summary>
        /// Runs after each file finishes. Example with Count 3: the first two completions move
        /// arraynumber to 1 and 2, start the next file and set the tooltip to "2 of 3" and then "3
        /// of 3". The third completion reaches 3 and processes the folder.
        /// </summary>
        private void downloader_DownloadComplete(object sender, System.EventArgs e)
        {
            arraynumber++;

            if (arraynumber == actualFileList.Count)
            {
                // when we end up here the download process is complete!
                // Get the contents of the download folder and unzip all the files
                
                string[] filez = Directory.GetFiles(destDirectory + "\\jvUtemp\\download");
                // Walks every file in the download folder, not only the files queued in this pass.
                foreach (string fna in filez)
                {
                    string fullfilename = Path.GetFileName(fna);
                    // Only files with a .zip extension, compared case-insensitively, are
                    // processed; any other file stays in the folder.
                    if (fullfilename.Substring(fullfilename.LastIndexOf(".")).ToUpper() == ".ZIP")
                    {
                        ICSharpCode.SharpZipLib.Zip.FastZip fz = new ICSharpCode.SharpZipLib.Zip.FastZip();
                        try
                        {
                            if (fullfilename.ToUpper() == "JOB.EXE" || fullfilename.ToUpper()=="JOBVIEW.EXE")
                            {
                                File.Copy(destDirectory + "\\jvUtemp\\download\\" + fullfilename, destDirectory + "\\jvUtemp\\" + fullfilename, true);
                                File.Copy(destDirectory + "\\jvUtemp\\download\\" + fullfilename, destDirectory + "\\" + fullfilename.Substring(0, fullfilename.Length - 4) + ".zip", true);
                                File.Delete(destDirectory + "\\jvUtemp\\download\\" + fullfilename);
                            }
                            else
                            {
                                // Extracts into the jvUtemp staging folder, then copies the
                                // archive beside the executable under its .zip name. CheckDates
                                // compares that copy's write time with the server date on later
                                // passes. Deleting the downloaded copy keeps it from being
                                // processed again.
                                fz.ExtractZip(destDirectory + "\\jvUtemp\\download\\" + fullfilename, destDirectory + "\\jvUtemp\\", "+");
                                File.Copy(destDirectory + "\\jvUtemp\\download\\" + fullfilename, destDirectory + "\\" + fullfilename.Substring(0, fullfilename.Length - 4) + ".zip", true);
                                File.Delete(destDirectory + "\\jvUtemp\\download\\" + fullfilename);
                            }
                        }
                        catch (Exception)
                        {
                            // Removing the local marker on failure makes its write time read as a
                            // very early default, so the next CheckDates pass sees the server copy
                            // as newer and queues it again.
                            if(File.Exists(destDirectory + "\\jvUtemp\\download\\" + fullfilename)) { File.Delete(destDirectory + "\\jvUtemp\\download\\" + fullfilename); }
                            if (File.Exists(destDirectory + "\\" + fullfilename.Substring(0, fullfilename.Length - 4) + ".zip")) { File.Delete(destDirectory + "\\" + fullfilename.Substring(0, fullfilename.Length - 4) + ".zip"); }
                            // Raising errorcount makes the next tick end the app.
                            errorcount++;
                            pausePlease = false;
                        }
                    }
                }
                if (errorcount > 0) { notifyIcon.ShowBalloonTip(6000, "FenlaLio Download Failed", "This program will retry to obtain updates the next time you run your FenlaLio software.", ToolTipIcon.Error); }
                else { notifyIcon.ShowBalloonTip(6000, "FenlaLio Download Completed Successfully", "Your updated program files will be installed automatically the next time you run your FenlaLio software.", ToolTipIcon.Info); }
                // Releases the tick handler's wait loop and resets the index and queue for the
                // next pass.
                pausePlease = false;
                arraynumber = 0;
                actualFileList.Clear();
                notifyIcon.Text = "FenlaLio Internet Update";
            }
            else
            {
                notifyIcon.Text = "FenlaLio Internet Update \nDownloading: " + (arraynumber +1) + " of " + actualFileList.Count + " files.";
                downloadone(arraynumber);
            }
        }
        /// <summary>
        /// Handler for the tray menu's Exit item; it stops polling and hides the icon before
        /// leaving.
        /// </summary>
        private void Exit(object sender, System.EventArgs e)
        {
            timerLoop.Stop();
            notifyIcon.Visible = false;
            Application.Exit();
        }
        /// <summary>
        /// Makes one server request per filelist entry and queues an entry only when the parsed
        /// server date is later than the local archive's UTC write time. The sentinel that
        /// ReadFileOnServer returns for missing or failed files is skipped, so those entries are
        /// never queued.
        /// </summary>
        private void CheckDates()
        {
            foreach (string val in filelist)
             {
                // Replaces the last four characters with .zip; since every filelist entry already
                // ends in .zip, valz equals val.
                string valz = val.Substring(0, val.Length - 4) + ".zip";
                string serverFileDate = ReadFileOnServer("http://www.fenlalio.example/" + installVersion + "/" + val);
                if (serverFileDate != "Fri, 01 Jan 1901 01:01:01 GMT")
                {
                    DateTime serverFileDateTime = SgetDateTime(serverFileDate);
                    // SgetDateTime returns a DateTime with unspecified Kind built from the GMT
                    // fields, and CompareTo compares ticks regardless of Kind, so both sides are
                    // effectively UTC.
                    DateTime localdate = System.IO.File.GetLastWriteTimeUtc(destDirectory + "\\" + valz);
                    if(serverFileDateTime.CompareTo(localdate) > 0) { actualFileList.Add(val); }
                }
            }
        }
        /// <summary>
        /// Returns the Last-Modified header text, or a fixed sentinel when the header is absent or
        /// the request throws. In either of those cases, if no local marker .zip exists, it creates
        /// one whose write time is copied from jobdata.dll.
        /// </summary>
        private string ReadFileOnServer(string url)
        {
            // The file name is the text after the last slash of the URL.
            string FileName = url.Substring(url.LastIndexOf("/") + 1);

            try { 
                string lastModified = "";
                WebRequest w = WebRequest.Create(url);
                WebResponse r = w.GetResponse();
                lastModified = r.Headers["Last-Modified"];

                if (lastModified == null)
                {
                    // file doesn't exist on the server
                    if (File.Exists(destDirectory + "\\" + FileName.Substring(0, FileName.Length - 4) + ".zip") == false)
                    {
                        DateTime stime = System.IO.File.GetLastWriteTimeUtc(destDirectory + "\\jobdata.dll");
                        // The marker's content is just the time as text; only its write time, set
                        // on the next line, matters to CheckDates.
                        File.WriteAllText(destDirectory + "\\" + FileName.Substring(0, FileName.Length - 4) + ".zip", stime.ToString());
                        File.SetLastWriteTimeUtc(destDirectory + "\\" + FileName.Substring(0, FileName.Length - 4) + ".zip", stime);
                    }                    
                    lastModified = "Fri, 01 Jan 1901 01:01:01 GMT";
                }                
                r.Close();
                return lastModified;
            }
            catch (Exception e)
            {
                //  the 404 not found error could be a server error, but not likely
                //  it happens more often when the file doesn't exist on the server.
                //  we're going to capture it and set the creation stamp
                //  so in the future we don't try to download files that don't exist on the remote server
                if (e.ToString().ToLower().Contains("(404) not found") && File.Exists(destDirectory + "\\" + FileName.Substring(0, FileName.Length - 4) + ".zip")==false)
                {
                    DateTime stime = System.IO.File.GetLastWriteTimeUtc(destDirectory + "\\jobdata.dll");
                    File.WriteAllText(destDirectory + "\\" + FileName.Substring(0, FileName.Length - 4) + ".zip", stime.ToString());
                    File.SetLastWriteTimeUtc(destDirectory + "\\" + FileName.Substring(0, FileName.Length - 4) + ".zip", stime);
                }
                
                return "Fri, 01 Jan 1901 01:01:01 GMT";
            }
        }
        /// <summary>
        /// Reads an RFC 1123 header by fixed character offsets: day at 5-6, month abbreviation at
        /// 8-10, year at 12-15, hour at 17-18, minute at 20-21 and second at 23-24. A header in any
        /// other layout yields wrong fields or a FormatException from Convert.ToInt32.
        /// </summary>
        private DateTime SgetDateTime(string serverFileDate)
        {
            int y = Convert.ToInt32(serverFileDate.Substring(12, 4));
            int m = 1;

            string Month = serverFileDate.Substring(8, 3);
            switch (Month)
            {
                case "Jan": m = 1; break;
                case "Feb": m = 2; break;
                case "Mar": m = 3; break;
                case "Apr": m = 4; break;
                case "May": m = 5; break;
                case "Jun": m = 6; break;
                case "Jul": m = 7; break;
                case "Aug": m = 8; break;
                case "Sep": m = 9; break;
                case "Oct": m = 10; break;
                case "Nov": m = 11; break;
                case "Dec": m = 12; break;
                // Month text that matches no abbreviation falls back to January.
                default: m = 1; break;
            }

            int d = Convert.ToInt32(serverFileDate.Substring(5, 2));
            int h = Convert.ToInt32(serverFileDate.Substring(17, 2));
            int min = Convert.ToInt32(serverFileDate.Substring(20, 2));
            int s = Convert.ToInt32(serverFileDate.Substring(23, 2));
            return new DateTime(y, m, d, h, min, s);
        }
    }
}
