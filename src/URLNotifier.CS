using System;
using System.Text;
using System.Net;
using System.IO;

namespace Zim {

/// <summary>
/// Cheap-o bounce back AsyncCallback.... 
/// </summary>
class URLNotifier {
  private string jid;
  private string account;
  private string url;
  private ZimSession session;

  public URLNotifier(ZimSession session, string jid, string url) 
  {
    this.session = session;
    this.account = this.session.Config.jid2email(this.jid = jid);
    this.url = url;
    
  }

  public void notify()
  {
    if (account != null)
    {
      // prepare the request
      try {
	byte[] body = Encoding.UTF8.GetBytes("notifier=" + account);

	WebRequest req = session.CreateWebRequest(url);
       
	NetworkCredential creds = null;
	Uri uri = new Uri(url);
	session.PrepareCredentials(uri, out creds);

	req.Credentials = session.Config.WebCredentials;
            
	req.PreAuthenticate = true;
	req.Method = "POST";
	req.ContentType = "application/x-www-form-urlencoded";
	req.ContentLength = body.Length;

	Stream stream = req.GetRequestStream();
	stream.Write(body, 0, body.Length);
	stream.Close();

	req.BeginGetResponse(new AsyncCallback(ReadCallback), req);
	return;
      } catch {
	// on failure fall back to sending the original url
      }
    }
    session.sendMessage(jid, url);
  }

  private void ReadCallback(IAsyncResult res) {
    try {
      WebRequest req = (WebRequest)res.AsyncState;
      WebResponse resp = req.EndGetResponse(res);
      StreamReader reader = new StreamReader(resp.GetResponseStream());
      reader.ReadToEnd();
      reader.Close();
      resp.Close();
    }
    catch {}
    
    session.sendMessage(jid, url);
  }
}

}
