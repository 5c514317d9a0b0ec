/*
 * Empty event-argument type that FileDownloader sends with each progress notification.
 */
using System;

namespace jvnotify
{
    public class DownloadEventArgs : EventArgs
    {
    }
}
