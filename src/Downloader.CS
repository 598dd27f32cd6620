using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Zim {
class Downloader
{
  ZimSession session;
  string url;
  string sender;
  byte[] buffer = new byte[4096];
  long rowid;

  string downloadFile;
  Stream downloadStream;
  
  string contentType;
  long contentLen;
  long writtenBytes;

  bool cancelled;
  public bool Cancelled {
    get {
      lock (this)
	return cancelled;
    }
    set {
      lock (this)
	cancelled = value;
    }
  }
  bool notifiedStart;

  public Downloader(ZimSession session, string url, string sender)
  {
    this.session = session;
    this.sender = sender;
    this.url = url;
    startDownload();
  }

  void startDownload()
  {
    WebRequest req = session.CreateWebRequest(url);
    req.PreAuthenticate = false;
    req.BeginGetResponse(new AsyncCallback(respCallback), req);
  }

  bool showProgress(long size)
  {
    if (Cancelled)
      return true;

    int val =
      (size < 0 ? 100 :
       (size == 0 ? 0 :
	(contentLen > 0 ? (int)(100*size/contentLen) : 50)));

    session.UI.BeginInvoke(
      new UpdateDelegate(uiUpdate),
      new object[] { val});
    return Cancelled;
  }

  delegate void UpdateDelegate(int val); 

  void uiUpdate(int val)
  {
    Cancelled = session.UI.Progress.UpdateDownload(
      rowid, url, downloadFile, val);
    
    if (!Cancelled && !notifiedStart) {
      notifiedStart = true;
      session.UI.DownloadStarted();
    }
  }

  void respCallback(IAsyncResult ar)
  {
    WebRequest req = (WebRequest)ar.AsyncState;
    WebResponse resp = null;
    Stream str = null;

    try {
      resp = req.EndGetResponse(ar);

      str = resp.GetResponseStream();
      downloadFile = session.Storage.GetManagedTempFile(resp.ResponseUri.LocalPath);
      contentType = resp.ContentType;
      contentLen = resp.ContentLength;
      
      rowid = session.Storage.LogDownload("Started", sender, url, downloadFile,
					  DataStore.GetFileType(downloadFile, contentType),
					  contentLen);
      if (showProgress(0))
	return;
      downloadStream = new FileStream(downloadFile, FileMode.Create,
				      FileAccess.Write, FileShare.Read);
      str.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(readCallback), str);
    }
    catch (Exception ex) {
      if (ex is WebException) {
	HttpWebResponse webResp = (HttpWebResponse)((WebException)ex).Response;
	try {
	  if (webResp != null && webResp.StatusCode == HttpStatusCode.Unauthorized) {
	    session.UI.Invoke(new MethodInvoker(provideCredentials));
	    return;
	  }
	} catch { }
      }
      try {
	session.Log("Error reading async HTTP response for " + req.RequestUri + ":\n" + ex);
	if (str != null)
	  str.Close();
	ZimSession.ShowCannotOpenError(Convert.ToString(req.RequestUri), ex.Message);
      } catch { }
      Cancelled = true;
      showProgress(-1000);
    }
  }

  void readCallback(IAsyncResult ar)
  {
    int n = 0;
    Stream str = null;
    
    if (!showProgress(writtenBytes)) {
      str = (Stream)ar.AsyncState;
      try {
	n = str.EndRead(ar);
      } catch (Exception ex) {
	session.Log("Error reading async HTTP response stream " + ex);
	str.Close();
	ZimSession.ShowCannotOpenError(downloadFile);
	showProgress(-1000);
	return;
      }
    }
    
    if (n > 0) {
      try {
	downloadStream.Write(buffer, 0, n);
	if (showProgress(writtenBytes += n)) {
	  n = 0;
	} else {
	  str.BeginRead(buffer, 0, buffer.Length,
			new AsyncCallback(readCallback), str);
	}
      }
      catch (Exception ex) {
	session.Log("Error writing downloaded file: " + ex);
	session.ShowError(session.Languages.TranslationFor("Error-Cannot-Write")
			  .Replace("%RESOURCE%", downloadFile));
	showProgress(-1000);
      }
    }

    /* At eof -- open download */
    if (n == 0) {
      try {
	downloadStream.Close();
	if (str != null)
	  str.Close();
	if (!Cancelled) {
	  showProgress(-1);
	  openDocument();
	}
      }
      catch (Exception ex) {
	session.Log("Error opening downloaded file: " + ex);
	ZimSession.ShowCannotOpenError(downloadFile);
      }
    }
  }

  void openDocument()
  {
    ZimSession.OpenDocument(downloadFile);
  }

  void provideCredentials()
  {
    Uri uri = new Uri(url);
    NetworkCredential creds = null;
    if (session.PrepareCredentials(uri, out creds)) {
      startDownload();
    }
    if (creds == null)
      return;

    WebCredentialsDialog dlg = new WebCredentialsDialog();
    dlg.User = creds.UserName;
    dlg.Password = creds.Password;
    string path = uri.AbsolutePath;
	int i = path.LastIndexOf("/");
    path = (i < 1 ? "" : path.Substring(0, i));
    uri = new Uri(new Uri(uri.GetLeftPart(UriPartial.Authority)), path);
    dlg.URL = uri.ToString();
    if (dlg.ShowDialog() == DialogResult.OK) {
      session.Storage.SaveCredentials(uri, dlg.User, dlg.Password, dlg.Persist);
      startDownload();
    }
    else {
      showProgress(-1000);
    }
  }
}

}
