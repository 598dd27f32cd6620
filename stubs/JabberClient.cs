// This is a small stand-in, written for this project, for the jabber-net library: the outside
// XMPP library that the program was written against and that no package registry serves.
// It covers only the members the program uses, and it does the real work: it connects over
// TCP to a real XMPP server, signs in with SASL PLAIN (no TLS), binds a resource, and reads
// and writes stanzas. This file holds the stream machinery, the client and its two managers.
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using jabber.protocol;
using jabber.protocol.client;
using jabber.protocol.iq;

namespace jabber.connection
{
	/// <summary>
	/// One TCP connection carrying an XML stream. Elements are built node by node from the
	/// reader, stopping at the end tag of each stanza, so no read waits for the next stanza.
	/// </summary>
	internal class XmppStream
	{
		public const string STREAMS = "http://etherx.jabber.org/streams";
		private static readonly Encoding UTF8 = new UTF8Encoding(false);

		private XmlDocument doc;
		private TcpClient tcp;
		private NetworkStream net;
		private XmlTextReader reader;
		private object writeLock = new object();
		private volatile bool closed;

		public XmppStream(XmlDocument doc)
		{
			this.doc = doc;
		}

		public void Connect(string host, int port)
		{
			TcpClient t = new TcpClient();
			lock(writeLock)
			{
				if(closed)
					throw new ObjectDisposedException("XmppStream");
				tcp = t;
			}
			t.Connect(host, port);
			lock(writeLock)
			{
				if(closed)
					throw new ObjectDisposedException("XmppStream");
				net = t.GetStream();
			}
		}

		/// <summary>Sends a stream header and reads the server's one (also after SASL success).</summary>
		public void Open(string to)
		{
			Write("<?xml version='1.0'?><stream:stream to='" + SecurityElement.Escape(to)
				+ "' xmlns='jabber:client' xmlns:stream='" + STREAMS + "' version='1.0'>");
			XmlTextReader r = new XmlTextReader(net);
			r.DtdProcessing = DtdProcessing.Prohibit;
			r.XmlResolver = null;
			r.WhitespaceHandling = WhitespaceHandling.All;
			reader = r;
			while(r.Read())
			{
				if(r.NodeType == XmlNodeType.Element)
				{
					if(r.LocalName != "stream" || r.NamespaceURI != STREAMS)
						throw new IOException("Not an XMPP stream: <" + r.Name + ">");
					return;
				}
			}
			throw new IOException("The server closed the stream");
		}

		/// <summary>The next top-level element, or null at the end of the stream.</summary>
		public XmlElement Next()
		{
			XmlTextReader r = reader;
			while(r.Read())
			{
				if(r.NodeType == XmlNodeType.EndElement)
					return null;
				if(r.NodeType == XmlNodeType.Element)
				{
					XmlElement e;
					lock(doc)
					{
						e = Build(r);
						if(doc is StanzaDocument)
							e = ((StanzaDocument) doc).Finish(e);
					}
					return e;
				}
			}
			return null;
		}

		private XmlElement Build(XmlTextReader r)
		{
			XmlElement e = doc.CreateElement(r.Prefix, r.LocalName, r.NamespaceURI);
			bool empty = r.IsEmptyElement;
			while(r.MoveToNextAttribute())
			{
				if(r.NamespaceURI == "http://www.w3.org/2000/xmlns/")
					continue;	// declarations are written again as needed
				XmlAttribute a = doc.CreateAttribute(r.Prefix, r.LocalName, r.NamespaceURI);
				a.Value = r.Value;
				e.Attributes.Append(a);
			}
			if(empty)
				return e;
			while(r.Read())
			{
				switch(r.NodeType)
				{
				case XmlNodeType.Element:
					e.AppendChild(Build(r));
					break;
				case XmlNodeType.Text:
				case XmlNodeType.CDATA:
					e.AppendChild(doc.CreateTextNode(r.Value));
					break;
				case XmlNodeType.Whitespace:
				case XmlNodeType.SignificantWhitespace:
					e.AppendChild(doc.CreateSignificantWhitespace(r.Value));
					break;
				case XmlNodeType.EndElement:
					return e;
				}
			}
			throw new IOException("The stream ended inside <" + e.Name + ">");
		}

		/// <summary>Writes the text as UTF-8; safe to call from any thread.</summary>
		public void Write(string xml)
		{
			byte[] bytes = UTF8.GetBytes(xml);
			lock(writeLock)
			{
				if(net == null || closed)
					throw new IOException("Not connected");
				net.Write(bytes, 0, bytes.Length);
				net.Flush();
			}
		}

		/// <summary>Tells the server no more is coming, leaving the reading side open.</summary>
		public void ShutdownSend()
		{
			try
			{
				lock(writeLock)
					if(tcp != null && !closed)
						tcp.Client.Shutdown(SocketShutdown.Send);
			}
			catch(Exception) {}
		}

		public void Close()
		{
			TcpClient t;
			lock(writeLock)
			{
				closed = true;
				t = tcp;
			}
			if(t != null)
				try { t.Close(); } catch(Exception) {}
		}
	}
}

namespace jabber.client
{
	using jabber.connection;

	public delegate void RosterItemHandler(object sender, Item ri);

	/// <summary>A connection to an XMPP server for one account.</summary>
	public class JabberClient : Component
	{
		private const string SASL = "urn:ietf:params:xml:ns:xmpp-sasl";
		private const string BIND = "urn:ietf:params:xml:ns:xmpp-bind";
		private const string SESSION = "urn:ietf:params:xml:ns:xmpp-session";

		private string user;
		private string server;
		private string password;
		private string resource = "Zim";
		private int port = 5222;
		private string networkHost;
		private XmlDocument doc = new StanzaDocument();
		private ISynchronizeInvoke invokeControl;
		private volatile bool authenticated;
		private JID jid;

		private object stateLock = new object();
		private XmppStream stream;	// non-null from Connect until the reader thread ends
		private Thread thread;
		private volatile bool closing;
		private volatile bool opened;	// a stream header has been sent

		public event bedrock.ObjectHandler OnAuthenticate;
		public event bedrock.ObjectHandler OnAuthError;
		public event bedrock.ExceptionHandler OnError;
		public event bedrock.ObjectHandler OnDisconnect;
		public event MessageHandler OnMessage;
		public event PresenceHandler OnPresence;
		public event IQHandler OnIQ;

		// The managers hook these; they run before the public events of the same stanza.
		internal event PresenceHandler PresenceHook;
		internal event IQHandler RosterHook;
		internal event bedrock.ObjectHandler DisconnectHook;

		public JabberClient() {}

		public JabberClient(IContainer container) : this()
		{
			container.Add(this);
		}

		public string User { get { return user; } set { user = value; } }
		public string Server { get { return server; } set { server = value; } }
		public string Password { get { return password; } set { password = value; } }
		public string Resource { get { return resource; } set { resource = value; } }
		public int Port { get { return port; } set { port = value; } }
		/// <summary>The host to connect to; Server when null.</summary>
		public string NetworkHost { get { return networkHost; } set { networkHost = value; } }
		/// <summary>The one document that owns all stanzas of this client.</summary>
		public XmlDocument Document { get { return doc; } }
		public ISynchronizeInvoke InvokeControl { get { return invokeControl; } set { invokeControl = value; } }
		public bool IsAuthenticated { get { return authenticated; } }
		/// <summary>The full JID the server bound; null before.</summary>
		public JID JID { get { return jid; } }

		/// <summary>Starts connecting on a background thread and returns at once.</summary>
		public void Connect()
		{
			lock(stateLock)
			{
				if(stream != null)
					return;		// already connected or connecting
				closing = false;
				opened = false;
				jid = null;
				stream = new XmppStream(doc);
				thread = new Thread(new ThreadStart(Run));
				thread.IsBackground = true;
				thread.Name = "XMPP reader";
				thread.Start();
			}
		}

		/// <summary>Says goodbye to the server and closes the connection; nothing when not connected.</summary>
		public void Close()
		{
			XmppStream s;
			Thread t;
			lock(stateLock)
			{
				s = stream;
				t = thread;
				if(s == null || closing)
					return;
				closing = true;
			}
			if(opened)
			{
				try
				{
					if(authenticated)
						s.Write("<presence type='unavailable'/>");
					s.Write("</stream:stream>");
					s.ShutdownSend();
				}
				catch(Exception) {}
				// let the server answer with its own end of stream, but not for long
				if(t != null && t != Thread.CurrentThread)
					t.Join(2000);
			}
			s.Close();
		}

		/// <summary>Sends the element; safe to call from any thread.</summary>
		public void Write(XmlElement elem)
		{
			XmppStream s = stream;
			if(s == null)
			{
				Console.Error.WriteLine("JabberClient: not connected, dropped: " + elem.OuterXml);
				return;
			}
			try
			{
				s.Write(elem.OuterXml);
			}
			catch(Exception ex)
			{
				// the reader thread sees the broken socket and reports it
				Console.Error.WriteLine("JabberClient: write failed: " + ex.Message);
				s.Close();
			}
		}

		/// <summary>Sends a chat message.</summary>
		public void Message(string to, string body)
		{
			Message m;
			lock(doc)
			{
				m = new Message(doc);
				m.To = to;
				m.Type = MessageType.chat;
				m.Body = body;
			}
			Write(m);
		}

		/// <summary>Sends a presence; show null or empty means none.</summary>
		public void Presence(PresenceType t, string status, string show, int priority)
		{
			Presence p;
			lock(doc)
			{
				p = new Presence(doc);
				p.Type = t;
				if(show != null && show.Length > 0)
					p.Show = show;
				if(status != null && status.Length > 0)
					p.Status = status;
				if(t == PresenceType.available)
					p.Priority = priority;
			}
			Write(p);
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
				Close();
			base.Dispose(disposing);
		}

		// ---- reader thread ----

		private void Run()
		{
			XmppStream s = stream;
			try
			{
				s.Connect(networkHost != null ? networkHost : server, port);
				s.Open(server);
				opened = true;
				if(!Authenticate(s))
				{
					Post(new Deliver(DeliverAuthError), null);
					closing = true;
					try { s.Write("</stream:stream>"); } catch(Exception) {}
					return;
				}
				s.Open(server);
				XmlElement features = Expect(s, "features", XmppStream.STREAMS);
				Bind(s, features);
				authenticated = true;
				RosterIQ r;
				lock(doc)
					r = new RosterIQ(doc);
				s.Write(r.OuterXml);
				Post(new Deliver(DeliverAuthenticate), null);
				XmlElement e;
				while((e = s.Next()) != null)
					Dispatch(s, e);
			}
			catch(Exception ex)
			{
				if(!closing)
					Post(new Deliver(DeliverError), ex);
			}
			finally
			{
				authenticated = false;
				s.Close();
				lock(stateLock)
				{
					if(stream == s)
					{
						stream = null;
						thread = null;
					}
				}
				Post(new Deliver(DeliverDisconnect), null);
			}
		}

		private XmlElement Expect(XmppStream s, string name, string ns)
		{
			XmlElement e = s.Next();
			if(e == null)
				throw new IOException("The server closed the stream");
			CheckStreamError(e);
			if(e.LocalName != name || e.NamespaceURI != ns)
				throw new IOException("Expected <" + name + ">, got " + e.OuterXml);
			return e;
		}

		/// <summary>SASL PLAIN; false when the server refuses.</summary>
		private bool Authenticate(XmppStream s)
		{
			XmlElement features = Expect(s, "features", XmppStream.STREAMS);
			bool plain = false;
			foreach(XmlNode n in features.GetElementsByTagName("mechanism", SASL))
				if(n.InnerText.Trim() == "PLAIN")
					plain = true;
			if(!plain)
				return false;
			string creds = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password));
			s.Write("<auth xmlns='" + SASL + "' mechanism='PLAIN'>" + creds + "</auth>");
			XmlElement answer = s.Next();
			if(answer == null)
				throw new IOException("The server closed the stream");
			CheckStreamError(answer);
			return answer.LocalName == "success" && answer.NamespaceURI == SASL;
		}

		private void Bind(XmppStream s, XmlElement features)
		{
			string res = resource != null && resource.Length > 0
				? "<resource>" + SecurityElement.Escape(resource) + "</resource>" : "";
			XmlElement result = Request(s, "<bind xmlns='" + BIND + "'>" + res + "</bind>");
			XmlNodeList j = result.GetElementsByTagName("jid", BIND);
			if(j.Count == 0)
				throw new IOException("The server bound no JID");
			jid = new JID(j[0].InnerText.Trim());

			XmlNodeList sess = features.GetElementsByTagName("session", SESSION);
			if(sess.Count > 0 && ((XmlElement) sess[0]).GetElementsByTagName("optional", SESSION).Count == 0)
				Request(s, "<session xmlns='" + SESSION + "'/>");
		}

		/// <summary>Sends an iq set and waits for its result, handling other stanzas meanwhile.</summary>
		private XmlElement Request(XmppStream s, string child)
		{
			string id = Element.NextID();
			s.Write("<iq type='set' id='" + id + "'>" + child + "</iq>");
			while(true)
			{
				XmlElement e = s.Next();
				if(e == null)
					throw new IOException("The server closed the stream");
				if(e is IQ && e.GetAttribute("id") == id)
				{
					if(e.GetAttribute("type") != "result")
						throw new IOException("The server refused: " + e.OuterXml);
					return e;
				}
				Dispatch(s, e);
			}
		}

		private void CheckStreamError(XmlElement e)
		{
			if(e.LocalName != "error" || e.NamespaceURI != XmppStream.STREAMS)
				return;
			string condition = "unknown";
			foreach(XmlNode n in e.ChildNodes)
				if(n is XmlElement && n.LocalName != "text")
				{
					condition = n.LocalName;
					break;
				}
			throw new IOException("Stream error: " + condition);
		}

		/// <summary>Handles one stanza read after sign-in.</summary>
		private void Dispatch(XmppStream s, XmlElement e)
		{
			CheckStreamError(e);
			try
			{
				if(e is Presence)
					Post(new Deliver(DeliverPresence), e);
				else if(e is Message)
					Post(new Deliver(DeliverMessage), e);
				else if(e is IQ)
					HandleIQ(s, (IQ) e);
			}
			catch(Exception ex)
			{
				Console.Error.WriteLine("JabberClient: could not handle " + e.OuterXml + ": " + ex);
			}
		}

		private void HandleIQ(XmppStream s, IQ iq)
		{
			string type = iq.GetAttr("type");
			string from = iq.GetAttr("from");
			string id = iq.GetAttr("id");
			string idAttr = id == null ? "" : " id='" + SecurityElement.Escape(id) + "'";
			string toAttr = from == null ? "" : " to='" + SecurityElement.Escape(from) + "'";
			bool fromServer = from == null || (jid != null && new JID(from) == jid.BareJID);
			if(iq is RosterIQ && type == "set" && fromServer)
			{
				s.Write("<iq type='result'" + idAttr + toAttr + "/>");
				Post(new Deliver(DeliverRoster), iq);
			}
			else if(type == "get" || type == "set")
			{
				s.Write("<iq type='error'" + idAttr + toAttr + "><error type='cancel'>"
					+ "<service-unavailable xmlns='urn:ietf:params:xml:ns:xmpp-stanzas'/></error></iq>");
				Post(new Deliver(DeliverIQ), iq);
			}
			else if(iq is RosterIQ && type == "result")
				Post(new Deliver(DeliverRoster), iq);
			else
				Post(new Deliver(DeliverIQ), iq);
		}

		// ---- raising events ----

		private delegate void Deliver(object arg);

		/// <summary>Runs the delivery on the InvokeControl's thread when there is one.</summary>
		private void Post(Deliver d, object arg)
		{
			ISynchronizeInvoke inv = invokeControl;
			try
			{
				if(inv != null && inv.InvokeRequired)
					inv.BeginInvoke(d, new object[] {arg});
				else
					d(arg);
			}
			catch(Exception ex)
			{
				Console.Error.WriteLine("JabberClient: could not raise an event: " + ex);
			}
		}

		/// <summary>Calls each handler, writing what one throws to Console.Error.</summary>
		internal static void Fire(Delegate handlers, params object[] args)
		{
			if(handlers == null)
				return;
			foreach(Delegate h in handlers.GetInvocationList())
			{
				try
				{
					h.DynamicInvoke(args);
				}
				catch(TargetInvocationException ex)
				{
					Console.Error.WriteLine("Exception in event handler: " + ex.InnerException);
				}
				catch(Exception ex)
				{
					Console.Error.WriteLine("Exception in event handler: " + ex);
				}
			}
		}

		private void DeliverAuthenticate(object arg) { Fire(OnAuthenticate, this); }
		private void DeliverAuthError(object arg) { Fire(OnAuthError, this); }
		private void DeliverError(object arg) { Fire(OnError, this, arg); }
		private void DeliverMessage(object arg) { Fire(OnMessage, this, arg); }
		private void DeliverIQ(object arg) { Fire(OnIQ, this, arg); }

		private void DeliverPresence(object arg)
		{
			Fire(PresenceHook, this, arg);
			Fire(OnPresence, this, arg);
		}

		private void DeliverRoster(object arg)
		{
			Fire(RosterHook, this, arg);
			Fire(OnIQ, this, arg);
		}

		private void DeliverDisconnect(object arg)
		{
			Fire(DisconnectHook, this);
			Fire(OnDisconnect, this);
		}
	}

	/// <summary>Keeps the roster of a client, from the roster result and the roster pushes.</summary>
	public class RosterManager : Component, IEnumerable
	{
		private JabberClient client;
		private Hashtable items = new Hashtable();	// bare JID -> Item

		public event RosterItemHandler OnRosterItem;
		public event bedrock.ObjectHandler OnRosterEnd;

		public RosterManager() {}

		public RosterManager(IContainer container) : this()
		{
			container.Add(this);
		}

		public JabberClient Client
		{
			get { return client; }
			set
			{
				if(client != null)
				{
					client.RosterHook -= new IQHandler(GotRoster);
					client.DisconnectHook -= new bedrock.ObjectHandler(Disconnected);
				}
				client = value;
				if(client != null)
				{
					client.RosterHook += new IQHandler(GotRoster);
					client.DisconnectHook += new bedrock.ObjectHandler(Disconnected);
				}
			}
		}

		/// <summary>The current item for the bare JID, or null.</summary>
		public Item this[JID jid]
		{
			get { lock(items) return (Item) items[jid.BareJID]; }
		}

		public int Count
		{
			get { lock(items) return items.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			lock(items)
				return new ArrayList(items.Values).GetEnumerator();
		}

		private void GotRoster(object sender, IQ iq)
		{
			Roster roster = iq.Query as Roster;
			if(roster == null)
				return;
			foreach(Item i in roster.GetItems())
			{
				JID j;
				try { j = i.JID; }
				catch(JIDFormatException) { continue; }
				if(j == null)
					continue;
				lock(items)
				{
					if(i.Subscription == Subscription.remove)
						items.Remove(j.BareJID);
					else
						items[j.BareJID] = i;
				}
				JabberClient.Fire(OnRosterItem, this, i);
			}
			if(iq.Type == IQType.result)
				JabberClient.Fire(OnRosterEnd, this);
		}

		private void Disconnected(object sender)
		{
			lock(items)
				items.Clear();
		}
	}

	/// <summary>Keeps the available presences of each bare JID, one per resource.</summary>
	public class PresenceManager : Component
	{
		private JabberClient client;
		private Hashtable table = new Hashtable();	// bare JID -> ArrayList of Presence, oldest first

		public event PresenceHandler OnPrimarySessionChange;

		public PresenceManager() {}

		public PresenceManager(IContainer container) : this()
		{
			container.Add(this);
		}

		public JabberClient Client
		{
			get { return client; }
			set
			{
				if(client != null)
				{
					client.PresenceHook -= new PresenceHandler(GotPresence);
					client.DisconnectHook -= new bedrock.ObjectHandler(Disconnected);
				}
				client = value;
				if(client != null)
				{
					client.PresenceHook += new PresenceHandler(GotPresence);
					client.DisconnectHook += new bedrock.ObjectHandler(Disconnected);
				}
			}
		}

		/// <summary>The primary (highest priority) available presence of the bare JID, or null.</summary>
		public Presence this[JID jid]
		{
			get
			{
				lock(table)
					return Primary((ArrayList) table[jid.BareJID]);
			}
		}

		public bool IsAvailable(JID jid)
		{
			return this[jid] != null;
		}

		private static Presence Primary(ArrayList list)
		{
			Presence best = null;
			if(list != null)
				foreach(Presence p in list)
					if(best == null || p.Priority >= best.Priority)
						best = p;	// on equal priority the latest wins
			return best;
		}

		private void GotPresence(object sender, Presence pres)
		{
			PresenceType t = pres.Type;
			if(t != PresenceType.available && t != PresenceType.unavailable)
				return;
			JID from;
			try { from = pres.From; }
			catch(JIDFormatException) { return; }
			if(from == null)
				return;
			JID bare = from.BareJID;
			bool changed;
			lock(table)
			{
				ArrayList list = (ArrayList) table[bare];
				Presence before = Primary(list);
				if(list == null)
					list = new ArrayList();
				for(int i = list.Count - 1; i >= 0; i--)
				{
					Presence p = (Presence) list[i];
					if(p.From.Resource == from.Resource || (from.Resource == null && t == PresenceType.unavailable))
						list.RemoveAt(i);
				}
				if(t == PresenceType.available)
					list.Add(pres);
				if(list.Count > 0)
					table[bare] = list;
				else
					table.Remove(bare);
				changed = Primary(list) != before;
			}
			if(changed)
				JabberClient.Fire(OnPrimarySessionChange, this, pres);
		}

		private void Disconnected(object sender)
		{
			lock(table)
				table.Clear();
		}
	}
}
