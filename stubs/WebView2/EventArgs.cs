// Stand-in for the WebView2 SDK: hands the page to Debian's Chromium (headless) over the DevTools protocol.
using System;

namespace Microsoft.Web.WebView2.Core {
  /// <summary>
  /// These enums keep only a few of the SDK's values; the real ones also have, for example,
  /// Document in the resource context, Jpeg in the preview format, Timeout in the error status and
  /// RenderProcessUnresponsive in the failure kind.
  /// </summary>
  public enum CoreWebView2WebResourceContext { All }
  public enum CoreWebView2HostResourceAccessKind { Allow }
  public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
  public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
  public enum CoreWebView2CapturePreviewImageFormat { Png }

  public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
    public CoreWebView2WebResourceRequest Request { get; private set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
    public string WebMessageAsJson { get; private set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; private set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) {
      IsSuccess = ok; WebErrorStatus = status;
    }
    public bool IsSuccess { get; private set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
  }

  public class CoreWebView2DownloadStartingEventArgs : EventArgs {
    internal CoreWebView2Deferral Deferral;
    internal CoreWebView2DownloadStartingEventArgs(string path) { ResultFilePath = path; }
    public string ResultFilePath { get; set; }
    public bool Handled { get; set; }
    public bool Cancel { get; set; }
    public CoreWebView2Deferral GetDeferral() { return Deferral ?? (Deferral = new CoreWebView2Deferral()); }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2Deferral Deferral;
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; private set; }
    public bool Handled { get; set; }
    public CoreWebView2 NewWindow { get; set; }
    public CoreWebView2Deferral GetDeferral() { return Deferral ?? (Deferral = new CoreWebView2Deferral()); }
  }

  public class CoreWebView2ProcessFailedEventArgs : EventArgs {
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
  }
}
