// This is a small stand-in, written for this project, for the jabber-net library: the outside
// XMPP library that the program was written against and that no package registry serves.
// It covers only the members the program uses and does the real work over TCP against a
// real server (the connection is in JabberClient.cs). This file holds the JID and the
// stanza classes, which incoming stanzas are parsed into.
using System;
using System.Collections;
using System.Xml;

namespace bedrock
{
	public delegate void ObjectHandler(object sender);
	public delegate void ExceptionHandler(object sender, Exception ex);
}

namespace jabber
{
	/// <summary>Thrown for text that is not a JID.</summary>
	public class JIDFormatException : Exception
	{
		public JIDFormatException(string text) : base("Invalid JID: '" + text + "'") {}
	}

	/// <summary>A Jabber ID: [user@]server[/resource].</summary>
	public class JID : IComparable
	{
		private const string BadUserChars = "\"&'/:<>@";
		private string user;
		private string server;
		private string resource;
		private string text;
		private string key;		// user and server lowercased, for comparisons

		public JID(string text)
		{
			Parse(text);
		}

		public JID(string user, string server, string resource)
			: this(Compose(user, server, resource))
		{
		}

		private static string Compose(string user, string server, string resource)
		{
			if(server == null || server.Length == 0)
				throw new JIDFormatException("" + user + "@/" + resource);
			string s = server;
			if(user != null && user.Length > 0)
				s = user + "@" + s;
			if(resource != null && resource.Length > 0)
				s = s + "/" + resource;
			return s;
		}

		private void Parse(string s)
		{
			if(s == null || s.Length == 0)
				throw new JIDFormatException("" + s);
			foreach(char c in s)
				if(char.IsWhiteSpace(c))
					throw new JIDFormatException(s);
			string head = s;
			int slash = s.IndexOf('/');
			if(slash >= 0)
			{
				head = s.Substring(0, slash);
				resource = s.Substring(slash + 1);
				if(resource.Length == 0)
					throw new JIDFormatException(s);
			}
			int at = head.IndexOf('@');
			if(at >= 0)
			{
				if(head.IndexOf('@', at + 1) >= 0)
					throw new JIDFormatException(s);
				user = head.Substring(0, at);
				if(user.Length == 0 || user.IndexOfAny(BadUserChars.ToCharArray()) >= 0)
					throw new JIDFormatException(s);
				server = head.Substring(at + 1);
			}
			else
				server = head;
			if(server.Length == 0 || server.IndexOf('@') >= 0)
				throw new JIDFormatException(s);
			text = s;
			key = (user == null ? "" : user.ToLowerInvariant() + "@") + server.ToLowerInvariant()
				+ (resource == null ? "" : "/" + resource);
		}

		public string User { get { return user; } }
		public string Server { get { return server; } }
		public string Resource { get { return resource; } }
		public string Bare { get { return user == null ? server : user + "@" + server; } }
		public JID BareJID { get { return resource == null ? this : new JID(Bare); } }

		public override string ToString() { return text; }
		public override int GetHashCode() { return key.GetHashCode(); }

		public override bool Equals(object obj)
		{
			JID other = obj as JID;
			return (object) other != null && other.key == key;
		}

		public int CompareTo(object obj)
		{
			if(obj == null)
				return 1;
			JID other = obj as JID;
			if((object) other == null)
			{
				if(!(obj is string))
					throw new ArgumentException("not a JID", "obj");
				other = new JID((string) obj);
			}
			return string.CompareOrdinal(key, other.key);
		}

		public static bool operator ==(JID a, JID b)
		{
			if((object) a == null)
				return (object) b == null;
			return a.Equals(b);
		}

		public static bool operator !=(JID a, JID b) { return !(a == b); }

		public static implicit operator JID(string s) { return s == null ? null : new JID(s); }
		public static implicit operator string(JID j) { return (object) j == null ? null : j.text; }
	}
}

namespace jabber.protocol
{
	/// <summary>An XML element with small helpers for attributes and text children.</summary>
	public class Element : XmlElement
	{
		public Element(string localName, string namespaceURI, XmlDocument doc)
			: base("", localName, namespaceURI, doc)
		{
		}

		internal Element(string prefix, string localName, string namespaceURI, XmlDocument doc)
			: base(prefix == null ? "" : prefix, localName, namespaceURI, doc)
		{
		}

		/// <summary>Appends the child, importing it first when it belongs to another document.</summary>
		public XmlElement AddChild(XmlElement child)
		{
			if(child.OwnerDocument != OwnerDocument)
				child = (XmlElement) OwnerDocument.ImportNode(child, true);
			AppendChild(child);
			return child;
		}

		internal XmlElement FindChild(string name)
		{
			foreach(XmlNode n in ChildNodes)
				if(n is XmlElement && n.LocalName == name && n.NamespaceURI == NamespaceURI)
					return (XmlElement) n;
			return null;
		}

		internal XmlElement FirstElement
		{
			get
			{
				foreach(XmlNode n in ChildNodes)
					if(n is XmlElement)
						return (XmlElement) n;
				return null;
			}
		}

		/// <summary>The text of the child element of that name, or null when there is none.</summary>
		public string GetElem(string name)
		{
			XmlElement e = FindChild(name);
			return e == null ? null : e.InnerText;
		}

		/// <summary>Sets the text of the child element of that name; null removes the child.</summary>
		public void SetElem(string name, string value)
		{
			XmlElement e = FindChild(name);
			if(value == null)
			{
				if(e != null)
					RemoveChild(e);
				return;
			}
			if(e == null)
				e = (XmlElement) AppendChild(OwnerDocument.CreateElement("", name, NamespaceURI));
			e.InnerText = value;
		}

		public string GetAttr(string name)
		{
			return HasAttribute(name) ? GetAttribute(name) : null;
		}

		public void SetAttr(string name, string value)
		{
			if(value == null)
				RemoveAttribute(name);
			else
				SetAttribute(name, value);
		}

		/// <summary>The attribute as a member of the enum; dflt when absent or unknown.</summary>
		internal object GetEnum(string name, Type type, object dflt)
		{
			string v = GetAttr(name);
			if(v == null || !Enum.IsDefined(type, v))
				return dflt;
			return Enum.Parse(type, v);
		}

		private static int lastID;

		/// <summary>A fresh stanza id.</summary>
		internal static string NextID()
		{
			return "zim" + System.Threading.Interlocked.Increment(ref lastID);
		}
	}

	/// <summary>A stanza in jabber:client: presence, message or iq.</summary>
	public class Packet : Element
	{
		public const string NS = "jabber:client";

		public Packet(string localName, XmlDocument doc) : base(localName, NS, doc) {}

		internal Packet(string prefix, string localName, string ns, XmlDocument doc)
			: base(prefix, localName, ns, doc) {}

		public JID To
		{
			get { string s = GetAttr("to"); return s == null ? null : new JID(s); }
			set { SetAttr("to", value == null ? null : value.ToString()); }
		}

		public JID From
		{
			get { string s = GetAttr("from"); return s == null ? null : new JID(s); }
			set { SetAttr("from", value == null ? null : value.ToString()); }
		}

		public string ID
		{
			get { return GetAttr("id"); }
			set { SetAttr("id", value); }
		}
	}

	/// <summary>
	/// The document of a client: it builds the typed classes for the elements it knows
	/// (when stanzas are read, imported or cloned), and plain Elements for all others.
	/// Its name table is locked, because the reader thread and the program's thread both
	/// create elements in it.
	/// </summary>
	internal class StanzaDocument : XmlDocument
	{
		private class LockedNameTable : NameTable
		{
			public override string Add(string key) { lock(this) return base.Add(key); }
			public override string Add(char[] key, int start, int len) { lock(this) return base.Add(key, start, len); }
			public override string Get(string value) { lock(this) return base.Get(value); }
			public override string Get(char[] key, int start, int len) { lock(this) return base.Get(key, start, len); }
		}

		public StanzaDocument() : base(new LockedNameTable())
		{
			// Create the common names once, so later threads mostly look them up.
			foreach(string n in new string[] {"presence", "message", "iq", "body", "show", "status",
				"priority", "subject", "thread", "error", "x", "delay"})
				CreateElement("", n, Packet.NS).SetAttribute("type", "");
			Element q = (Element) CreateElement("", "item", jabber.protocol.iq.Roster.NS);
			foreach(string a in new string[] {"to", "from", "id", "jid", "name", "subscription", "ask"})
				q.SetAttribute(a, "");
			CreateElement("", "query", jabber.protocol.iq.Roster.NS);
			CreateElement("", "group", jabber.protocol.iq.Roster.NS);
		}

		public override XmlElement CreateElement(string prefix, string localName, string namespaceURI)
		{
			if(namespaceURI == Packet.NS)
			{
				switch(localName)
				{
				case "presence": return new jabber.protocol.client.Presence(prefix, this);
				case "message": return new jabber.protocol.client.Message(prefix, this);
				case "iq": return new jabber.protocol.client.IQ(prefix, localName, namespaceURI, this);
				}
			}
			else if(namespaceURI == jabber.protocol.iq.Roster.NS)
			{
				switch(localName)
				{
				case "query": return new jabber.protocol.iq.Roster(prefix, this);
				case "item": return new jabber.protocol.iq.Item(prefix, this);
				}
			}
			return new Element(prefix, localName, namespaceURI, this);
		}

		/// <summary>
		/// Called once a stanza is read completely: an iq is only known to be a roster iq
		/// after its child has been read, so it is turned into a RosterIQ here.
		/// </summary>
		public XmlElement Finish(XmlElement stanza)
		{
			jabber.protocol.client.IQ iq = stanza as jabber.protocol.client.IQ;
			if(iq == null || iq is jabber.protocol.iq.RosterIQ || !(iq.Query is jabber.protocol.iq.Roster))
				return stanza;
			jabber.protocol.iq.RosterIQ r = new jabber.protocol.iq.RosterIQ(iq.Prefix, this);
			foreach(XmlAttribute a in iq.Attributes)
				r.SetAttributeNode((XmlAttribute) a.CloneNode(true));
			while(iq.FirstChild != null)
				r.AppendChild(iq.FirstChild);
			return r;
		}
	}
}

namespace jabber.protocol.client
{
	public enum PresenceType { available, unavailable, subscribe, subscribed, unsubscribe, unsubscribed, probe, error }
	public enum MessageType { normal, chat, groupchat, headline, error }
	public enum IQType { get, set, result, error }

	public delegate void PresenceHandler(object sender, Presence pres);
	public delegate void MessageHandler(object sender, Message msg);
	public delegate void IQHandler(object sender, IQ iq);

	public class Presence : Packet
	{
		public Presence(XmlDocument doc) : base("presence", doc) {}
		internal Presence(string prefix, XmlDocument doc) : base(prefix, "presence", NS, doc) {}

		/// <summary>available is written as no type attribute.</summary>
		public PresenceType Type
		{
			get
			{
				if(GetAttr("type") == null)
					return PresenceType.available;
				return (PresenceType) GetEnum("type", typeof(PresenceType), PresenceType.error);
			}
			set { SetAttr("type", value == PresenceType.available ? null : value.ToString()); }
		}

		/// <summary>"away", "xa", "dnd", "chat" or null.</summary>
		public string Show
		{
			get { return GetElem("show"); }
			set { SetElem("show", value == null || value.Length == 0 ? null : value); }
		}

		public string Status
		{
			get { return GetElem("status"); }
			set { SetElem("status", value); }
		}

		public int Priority
		{
			get
			{
				string p = GetElem("priority");
				int n;
				if(p == null || !int.TryParse(p.Trim(), out n))
					return 0;
				return n;
			}
			set { SetElem("priority", value.ToString()); }
		}
	}

	public class Message : Packet
	{
		public Message(XmlDocument doc) : base("message", doc) {}
		internal Message(string prefix, XmlDocument doc) : base(prefix, "message", NS, doc) {}

		/// <summary>normal when there is no type attribute.</summary>
		public MessageType Type
		{
			get { return (MessageType) GetEnum("type", typeof(MessageType), MessageType.normal); }
			set { SetAttr("type", value == MessageType.normal ? null : value.ToString()); }
		}

		public string Body
		{
			get { return GetElem("body"); }
			set { SetElem("body", value); }
		}
	}

	public class IQ : Packet
	{
		/// <summary>A new iq of type get with a fresh id.</summary>
		public IQ(XmlDocument doc) : base("iq", doc)
		{
			ID = NextID();
			Type = IQType.get;
		}

		internal IQ(string prefix, string localName, string ns, XmlDocument doc)
			: base(prefix, localName, ns, doc) {}

		public IQType Type
		{
			get
			{
				if(GetAttr("type") == null)
					return IQType.get;
				return (IQType) GetEnum("type", typeof(IQType), IQType.error);
			}
			set { SetAttr("type", value.ToString()); }
		}

		/// <summary>The first child element, or null.</summary>
		public Element Query
		{
			get { return FirstElement as Element; }
		}
	}
}

namespace jabber.protocol.iq
{
	using jabber.protocol.client;

	public enum Subscription { to, from, both, none, remove }

	/// <summary>An iq holding a roster query.</summary>
	public class RosterIQ : IQ
	{
		/// <summary>A roster get with a fresh id and an empty query.</summary>
		public RosterIQ(XmlDocument doc) : base(doc)
		{
			AppendChild(new Roster(doc));
		}

		internal RosterIQ(string prefix, XmlDocument doc) : base(prefix, "iq", NS, doc) {}
	}

	/// <summary>The &lt;query xmlns='jabber:iq:roster'/&gt; element.</summary>
	public class Roster : Element
	{
		public const string NS = "jabber:iq:roster";

		public Roster(XmlDocument doc) : base("query", NS, doc) {}
		internal Roster(string prefix, XmlDocument doc) : base(prefix, "query", NS, doc) {}

		/// <summary>Appends a new empty item.</summary>
		public Item AddItem()
		{
			Item i = new Item(OwnerDocument);
			AppendChild(i);
			return i;
		}

		public Item[] GetItems()
		{
			ArrayList list = new ArrayList();
			foreach(XmlNode n in ChildNodes)
				if(n is Item)
					list.Add(n);
			return (Item[]) list.ToArray(typeof(Item));
		}
	}

	/// <summary>One &lt;item/&gt; of a roster.</summary>
	public class Item : Element
	{
		public Item(XmlDocument doc) : base("item", Roster.NS, doc) {}
		internal Item(string prefix, XmlDocument doc) : base(prefix, "item", Roster.NS, doc) {}

		public JID JID
		{
			get { string s = GetAttr("jid"); return s == null ? null : new JID(s); }
			set { SetAttr("jid", value == null ? null : value.ToString()); }
		}

		/// <summary>The name attribute.</summary>
		public string Nickname
		{
			get { return GetAttr("name"); }
			set { SetAttr("name", value); }
		}

		/// <summary>none when there is no subscription attribute.</summary>
		public Subscription Subscription
		{
			get { return (Subscription) GetEnum("subscription", typeof(Subscription), Subscription.none); }
			set { SetAttr("subscription", value.ToString()); }
		}

		public void AddGroup(string name)
		{
			foreach(string g in GetGroups())
				if(g == name)
					return;
			XmlElement e = OwnerDocument.CreateElement("", "group", Roster.NS);
			e.InnerText = name;
			AppendChild(e);
		}

		public void RemoveGroup(string name)
		{
			foreach(XmlElement e in GroupElements())
				if(e.InnerText == name)
					RemoveChild(e);
		}

		public string[] GetGroups()
		{
			ArrayList groups = GroupElements();
			string[] names = new string[groups.Count];
			for(int i = 0; i < names.Length; i++)
				names[i] = ((XmlElement) groups[i]).InnerText;
			return names;
		}

		private ArrayList GroupElements()
		{
			ArrayList list = new ArrayList();
			foreach(XmlNode n in ChildNodes)
				if(n is XmlElement && n.LocalName == "group" && n.NamespaceURI == Roster.NS)
					list.Add(n);
			return list;
		}
	}
}

namespace jabber.protocol.x
{
	// The program imports this namespace but uses nothing from it, and this stand-in needs
	// no extension element classes; this class only makes the namespace exist.
	internal sealed class NamespaceMarker
	{
	}
}
