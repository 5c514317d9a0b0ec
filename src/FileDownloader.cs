/*
 * Downloads one URL into a folder with WebClient and turns the client's progress and completion
 * callbacks into this class's two events. Each call creates its own client and disposes it in the
 * completion handler, just before DownloadComplete is raised.
 */
using System;
using System.IO;
using System.Net;

namespace jvnotify
{
    class FileDownloader
    {
        public event DownloadProgressHandler ProgressChanged;
        public event EventHandler DownloadComplete;

        // downloads url into destFolder under the url's file name; the events come on the calling thread
        public void AsyncDownload(string url, string destFolder)
        {
            Uri uri = new Uri(url);
            WebClient client = new WebClient();
            client.DownloadProgressChanged += delegate
            {
                // Progress comes as a bare DownloadEventArgs, so subscribers learn that data
                // arrived but not how much.
                if (ProgressChanged != null) { ProgressChanged(this, new DownloadEventArgs()); }
            };
            client.DownloadFileCompleted += delegate
            {
                client.Dispose();
                if (DownloadComplete != null) { DownloadComplete(this, EventArgs.Empty); }
            };
            // The target name is the last segment of the URL path, so a path ending in
            // /91b/vbook.zip is saved as vbook.zip in destFolder.
            client.DownloadFileAsync(uri, Path.Combine(destFolder, Path.GetFileName(uri.LocalPath)));
        }
    }
}
