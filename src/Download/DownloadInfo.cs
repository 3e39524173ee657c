/*
 * Holds the state of one running download: its source URL, file names, install target, completion
 * flag and cancellation handle. It also holds a progress fraction; each update fires an optional
 * callback so that an owner can recompute overall progress.
 */
using System.Threading;

namespace QuaviNo.Download
{
    internal class DownloadInfo
    {
        public float progress;

        public string? url;
        public string? downloadFilename;

        public string? installPath;

        public bool isXML;

        public bool isComplete;

        public CancellationTokenSource? cancellationTokenSource;

        public delegate void ProgressRefresh();
        public ProgressRefresh? progressRefresh;

        public DownloadInfo(string url, string downloadFilename, string installPath, CancellationTokenSource cancellationTokenSource, bool isXML)
        {
            progress = 0;

            this.url = url;
            this.downloadFilename = downloadFilename;
            this.installPath = installPath;
            this.isXML = isXML;
            this.isComplete = false;

            this.cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Stores the new fraction before invoking the callback, so the callback reads the updated
        /// value.
        /// </summary>
        public void UpdateProgress(float newProgress)
        {
            this.progress = newProgress;
            progressRefresh?.Invoke();
        }
    }
}
