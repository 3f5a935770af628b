/*
 * Stand-in for the WebView2 browser control, whose runtime exists only on Windows; Windows builds
 * use the real Microsoft.Web.WebView2 package instead. It has only the members that KassaOynasi
 * uses. Navigate raises NavigationStarting and stops when it is cancelled, fetches the address over
 * HTTP off the UI thread and shows the reply's text, then raises NavigationCompleted with success or
 * the failure's status. A redirect starts over at its target, and Reload repeats the last address.
 * No browser process runs, so ProcessFailed, NewWindowRequested and PermissionRequested never fire.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  /// <summary>
  /// Unlike the real control, which renders the page in a browser, this one only shows the reply's
  /// raw text in a label that fills it.
  /// </summary>
  public class WebView2 : Control {
    private readonly Label sahifa = new Label { Dock = DockStyle.Fill };

    public WebView2() {
      Controls.Add(sahifa);
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    /// <summary>
    /// The environment argument is ignored and the core object is made at once. The real control
    /// starts a browser process, and that start can fail.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
      return Task.FromResult(0);
    }

    internal void Korsat(string matn) {
      sahifa.Text = matn;
    }
  }
}

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2Environment {
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  /// <summary>
  /// All four flags start false here and change nothing. In the real settings, dev tools, the
  /// status bar and general autofill start true.
  /// </summary>
  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
  }

  public class CoreWebView2 {
    private readonly WinForms.WebView2 oyna;
    private string oxirgi;

    internal CoreWebView2(WinForms.WebView2 oyna) {
      this.oyna = oyna;
      Settings = new CoreWebView2Settings();
    }

    public CoreWebView2Settings Settings { get; private set; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

    public void Reload() {
      if (oxirgi != null) Navigate(oxirgi);
    }

    /// <summary>
    /// The real Navigate throws ArgumentException on an address it can't parse. Here
    /// WebRequest.Create fails inside the swallowing catch, so a relative address or about:blank
    /// shows empty text and completes with IsSuccess false and status Unknown.
    /// </summary>
    public async void Navigate(string uri) {
      CoreWebView2NavigationStartingEventArgs boshlandi = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      if (NavigationStarting != null) NavigationStarting(this, boshlandi);
      CoreWebView2NavigationCompletedEventArgs tugadi = new CoreWebView2NavigationCompletedEventArgs();
      if (boshlandi.Cancel) tugadi.WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled;
      else {
        oxirgi = uri;
        string matn = "", keyingi = null, agent = Settings.UserAgent;
        await Task.Run(delegate {
          HttpWebResponse javob = null;
          try {
            HttpWebRequest sorov = (HttpWebRequest)WebRequest.Create(uri);
            sorov.AllowAutoRedirect = false;
            sorov.UserAgent = agent;
            javob = (HttpWebResponse)sorov.GetResponse();
          } catch (WebException ex) {
            javob = ex.Response as HttpWebResponse;
            if (ex.Status == WebExceptionStatus.ConnectFailure) tugadi.WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect;
            else if (ex.Status == WebExceptionStatus.NameResolutionFailure) tugadi.WebErrorStatus = CoreWebView2WebErrorStatus.HostNameNotResolved;
            else if (ex.Status == WebExceptionStatus.Timeout) tugadi.WebErrorStatus = CoreWebView2WebErrorStatus.Timeout;
          } catch (Exception) { }
          if (javob == null) return;
          using (javob) {
            int kod = (int)javob.StatusCode;
            if (kod / 100 == 3 && javob.Headers["Location"] != null)
              keyingi = new Uri(new Uri(uri), javob.Headers["Location"]).AbsoluteUri;
            using (StreamReader o = new StreamReader(javob.GetResponseStream())) matn = o.ReadToEnd();
            tugadi.IsSuccess = kod < 400;
          }
        });
        if (keyingi != null) { Navigate(keyingi); return; }
        oyna.Korsat(matn);
      }
      if (NavigationCompleted != null) NavigationCompleted(this, tugadi);
    }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public CoreWebView2PermissionState State { get; set; }
  }

  public class CoreWebView2ProcessFailedEventArgs : EventArgs {
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
  }

  /// <summary>
  /// The real enumeration has many more statuses, so these members' numbers need not match it.
  /// </summary>
  public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, Timeout, OperationCanceled }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
}
