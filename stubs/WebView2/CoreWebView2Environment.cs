// Stand-in for the WebView2 SDK: hands the page to Debian's Chromium (headless) over the DevTools protocol.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2EnvironmentOptions {
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) {
      AdditionalBrowserArguments = additionalBrowserArguments;
    }
    public string AdditionalBrowserArguments { get; set; }
  }

  // An environment names a user data folder; the Chromium on that folder is started by CreateAsync
  // and shared with every other environment on the same folder.
  public class CoreWebView2Environment {
    readonly string exeDir, dataDir, args;

    CoreWebView2Environment(string exeDir, string dataDir, string args) {
      this.exeDir = exeDir; this.dataDir = dataDir; this.args = args;
    }

    public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
        string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
      var env = new CoreWebView2Environment(browserExecutableFolder,
        Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2Stub")),
        options != null ? options.AdditionalBrowserArguments : null);
      await env.Running();
      return env;
    }

    Task<Browser> Running() { return Browser.Get(exeDir, dataDir, args); }

    // A new page target; its events are raised on the calling thread's SynchronizationContext.
    public async Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow) {
      var ui = SynchronizationContext.Current;
      return new CoreWebView2Controller(await CoreWebView2.Create(await Running(), ui));
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode,
        string reasonPhrase, string headers) {
      return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode,
        ReasonPhrase = reasonPhrase, Headers = headers };
    }
  }

  public class CoreWebView2WebResourceResponse {
    internal Stream Content;
    internal int StatusCode;
    internal string ReasonPhrase, Headers;   // headers as "Name: value" lines
  }

  public class CoreWebView2WebResourceRequest {
    internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
    public string Uri { get; private set; }
  }
}
