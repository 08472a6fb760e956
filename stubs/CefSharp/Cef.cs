// Stand-in for CefSharp (embedded Chromium), which can't be had here: it renders nothing. Loads
// and scripts are queued and run on the UI thread by Cef.DoMessageLoopWork; pages are fetched
// over HTTP, their text is shown and their scripts run in Jint. Only what the program calls is here.
namespace CefSharp
{
    using System;
    using System.Collections.Concurrent;

    public static class Cef
    {
        private static readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();
        private static bool working;

        public static bool Initialize(CefSharp.WinForms.CefSettings settings)
        {
            // Ignores settings and always returns true, unlike CefSharp, which starts CEF with
            // those settings and returns false when that fails.
            return true;
        }

        // Runs what is queued; a call made while a queued job waits (in a modal dialog) does nothing.
        public static void DoMessageLoopWork()
        {
            if (working)
            {
                return;
            }
            working = true;
            try
            {
                Action action;
                while (work.TryDequeue(out action))
                {
                    action();
                }
            }
            finally
            {
                working = false;
            }
        }

        internal static void Post(Action action)
        {
            work.Enqueue(action);
        }
    }

    public enum LogSeverity { Default, Disable }

    public enum CefMenuCommand { Reload = 100 }

    public enum CefEventFlags { None }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(string failedUrl)
        {
            FailedUrl = failedUrl;
        }

        public string FailedUrl { get; }
    }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
        public bool IsCancelled { get; set; }
    }

    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
        void ShowDevTools();
        void CloseDevTools();
    }

    public interface IFrame
    {
        void ExecuteJavaScriptAsync(string script);
    }

    public interface IContextMenuParams
    {
    }

    public interface IRunContextMenuCallback
    {
    }

    public interface IMenuModel
    {
        void Clear();
        void AddItem(CefMenuCommand commandId, string label);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback
    {
    }

    public interface IDownloadHandler
    {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }
}

namespace CefSharp.WinForms
{
    using System.Collections.Generic;

    public class CefSettings
    {
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
        public bool MultiThreadedMessageLoop { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string CachePath { get; set; }
    }
}
