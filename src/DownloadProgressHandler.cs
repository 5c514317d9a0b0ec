/*
 * Declares the callback signature used to report download progress.
 */
namespace jvnotify
{
    public delegate void DownloadProgressHandler(object sender, DownloadEventArgs e);
}
