// Stand-in for the slices of System.Windows.Forms (Timer, Control) and of WebView2 (the WinForms control and its
// CoreWebView2) that the plug-in calls: on .NET 8 both exist only on Windows. No page script runs here: navigation
// succeeds only when the file or URL exists, every message posted to the page is printed, and the host delivers the
// page's messages from typed `Page {json}` lines.
using Microsoft.Web.WebView2.Core;

namespace System.Windows.Forms
{
    public class Control
    {
    }

    /// <summary>Ticks on the thread that started it (the host's UI loop), like a WinForms timer.</summary>
    public sealed class Timer : IDisposable
    {
        System.Threading.Timer? _timer;
        public int Interval { get; set; } = 100;
        public event EventHandler? Tick;

        public void Start()
        {
            var context = SynchronizationContext.Current;
            _timer?.Dispose();
            _timer = new System.Threading.Timer(_ =>
            {
                if (context != null) context.Post(_ => Raise(), null);
                else Raise();
            }, null, Interval, Interval);
        }

        void Raise()
        {
            if (_timer != null) Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose() => Stop();
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2
    {
        internal static readonly List<CoreWebView2> Live = new();
        static readonly HttpClient Http = new();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        internal CoreWebView2() => Live.Add(this);

        public void Navigate(string uri)
        {
            var context = SynchronizationContext.Current;
            _ = Task.Run(async () =>
            {
                var ok = await ExistsAsync(uri);
                Console.WriteLine($"[webview] navigated to {uri}: {(ok ? "ok" : "failed")}");
                void Complete(object? _) => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
                if (context != null) context.Post(Complete, null); else Complete(null);
            });
        }

        static async Task<bool> ExistsAsync(string uri)
        {
            try
            {
                var u = new Uri(uri);
                if (u.IsFile) return File.Exists(u.LocalPath);
                using var response = await Http.GetAsync(u);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine("page <- " + webMessageAsJson);

        /// <summary>The page posts a message (here: from the host's typed line).</summary>
        internal void Deliver(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
