/*
 * Keeps a local XML mirror (root element "system") of a server-side data tree reached over RCP,
 * and lets callers subscribe to XPath-like paths, read values and send changes. The constructor
 * logs in to the first reachable server in the url list. After that, a one-second ping timer
 * watches the link: two failed pings or a zero reply start an asynchronous reconnect that walks
 * the list again from the start and resends every subscribed path. Server notifications arrive in
 * messageCallback, which updates the mirror through SetElementLocal or RemoveElementLocal and fans
 * out to matching subscriber callbacks. SetElement never edits the mirror itself, so a write shows
 * up locally only if the server later sends it as a notification. The mirror and the subscription
 * table are changed under a lock on this instance.
 */
using System;
using System.Collections;
using System.Xml;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Timers;

using Britetec.Util;
using Britetec.RcpPlus;
using Britetec.Forms;

namespace Britetec.SystemData
{
	public class SystemDataServerClient:ISystemData
	{
	
		public delegate void ConnectionLostEvent(string message);
		/// <summary>
		/// Raised by Connect once every url has failed, and by ConnectResponse when a reconnect is
		/// refused for credentials; in both cases the ping timer stays stopped, so no further
		/// reconnect follows.
		/// </summary>
		public event ConnectionLostEvent ConnectionLost;
		public delegate void DatabaseChangedEvent(string xpath);
		/// <summary>
		/// Raised after each local set or removal, outside the lock, with the changed path; for a
		/// removal it fires even when no node matched.
		/// </summary>
		public event DatabaseChangedEvent DatabaseChanged;
		public delegate void ChangeReplyEvent(string xpath, bool success);
		/// <summary>
		/// ChangeReply and ChangeReplyO are raised only for non-waiting SetElement calls, once the
		/// server answers; success is true only for status 0.
		/// </summary>
		public event ChangeReplyEvent ChangeReply;

		public delegate void ChangeReplyOEvent(string xpath, bool success, object o);
		public event ChangeReplyOEvent ChangeReplyO;

		public event DBChangedByExternalEvent dbChangedByExternal;

		/// <summary>
		/// Carries the written path and the caller's tag object through an asynchronous set so
		/// SetElementResponse can report them; STag defaults to "" and OTag to null.
		/// </summary>
		public class CTag
		{
			public string STag =  "";
			public object OTag =  null;
			
			public CTag() {}
			public CTag(string sTag)
			{
				STag = sTag;
			}
			public CTag(string sTag, object oTag)
			{
				STag = sTag;
				OTag = oTag;
			}
		}
		/// <summary>
		/// Static, so a format status received on the shared connection reaches every handler,
		/// whichever instance registered it.
		/// </summary>
		public delegate void ReceivedFormatStatusEvent(FormatStatus formatStatus);
		public static event ReceivedFormatStatusEvent ReceivedFormatStatus;
	
		public enum ServerTypes { unknown, VRM, VidosServer }

		/// <summary>
		/// Blocks the caller until cbGetHardwareVersion has run after the first login; reconnects
		/// do not repeat the query, so the value from the initial server is kept.
		/// </summary>
		public ServerTypes ServerType
		{
			get
			{// Type wird erst im Aufbau des serverPartner festgelegt => Hier warten bis Aufbau geschlossen
				m_ServerTypeRequestDoneEvent.WaitOne();
				return m_ServerType;
			}
		}

		private uint op_subscribe    = 0xd0001431;
		private uint op_unsubscribe  = 0x00011431;
		private uint op_login        = 0xd0021431;
		private uint op_ping         = 0xd0030030;
		private uint op_set          = 0xd0041431;
	
		/// <summary>
		/// The document element of this mirror is the context node for every SelectNodes call in
		/// this class.
		/// </summary>
		private XmlDocument xd;
		/// <summary>
		/// Maps each subscribed path string to an ArrayList of Callback delegates; a key exists
		/// only while its list is non-empty, and one server subscription is sent per key.
		/// </summary>
		private SortedList xpaths;
		private string user;
		private string password;

		private bool loggedIn = false;
		/// <summary>
		/// -1 means no login reply yet; the constructor polls it and SyncLoginResponse overwrites
		/// it with the reply status.
		/// </summary>
		private int m_loginStatus = -1;
		private bool viewArchivePlayer = true;
		private bool viewExportTool = true; 
		private string m_urlConnected = "";
		private System.Collections.ArrayList urls;
		/// <summary>
		/// AutoReset is left at its default, so once started this fires every second; it is started
		/// after a login succeeds and stopped by logout or by a failed ping check.
		/// </summary>
		private System.Timers.Timer m_pingtimer = new System.Timers.Timer(1000);
		private ServerTypes m_ServerType = ServerTypes.unknown;
		/// <summary>
		/// Unsignaled until the hardware version reply, or its error, has been handled; ServerType
		/// waits on it.
		/// </summary>
		private ManualResetEvent m_ServerTypeRequestDoneEvent = new ManualResetEvent(false);

		private string tr(string text)
		{
			return Translator.Translate("SystemDataServerClient", text);
		}

		public static event ServerConnectionChangedEvent ServerConnectionChanged;
		public delegate void ServerConnectionChangedEvent(string newIp, string oldIp);

		/// <summary>
		/// Static, so the current connection is shared by all instances and replaced by the
		/// constructor and by every Connect attempt.
		/// </summary>
		static RcpClient m_client = null;
		static public RcpClient RcpClient
		{
			get
			{
				return m_client;
			}
		}


	/// <summary>
	/// Tries the urls in order, each with a fresh client and a login request, polling every 500 ms
	/// for the reply and giving up on that url after more than 10 s. Status 0 ends the search, 32
	/// aborts with NoPrivilegeException without trying more urls, and any other status, a timeout
	/// or an exception moves on. An empty list throws at once, and running out of urls throws
	/// VServerException.
	/// </summary>
	public SystemDataServerClient(ArrayList urls, string username, string password)
	{
		if (urls.Count == 0)
		{
			throw new NullReferenceException("No Servers specified");
		}
		this.user       = username;
		this.urls  = urls;
		this.password   = password;
		m_ServerType = ServerTypes.unknown;
		m_ServerTypeRequestDoneEvent.Reset();

		this.xpaths     = new SortedList();
		m_pingtimer.Elapsed += new ElapsedEventHandler(m_pingtimer_Elapsed);

		this.xd         = new XmlDocument();
		XmlElement element = xd.CreateElement("system");
		xd.AppendChild(element);

		// connect to server
		foreach (string url in urls)
		{
			m_client = new RcpClient(url,0,0);
			m_urlConnected = url;		
			try
			{
				DateTime startTime = DateTime.Now;
				TimeSpan diffTime;
				bool connectionLost = false;

				// Reset before each attempt so the loop below waits for this url's reply, not an
				// earlier one.
				this.m_loginStatus =  -1;
				RcpOutputStream ostream = new RcpOutputStream();
				ostream.writeWString(username + ":" + password);

				m_client.sendRequest(0,(OpCode)op_login, ostream,  new RcpCallback(this.SyncLoginResponse));
				// Example: a reply arriving after 1.2 s is seen after the third sleep; with no
				// reply the elapsed time first exceeds 10 s after roughly 21 sleeps.
				while (m_loginStatus == -1)
				{
					Thread.Sleep(500);
					diffTime = DateTime.Now - startTime;
					if ((diffTime.TotalSeconds) > 10.0)
					{
						connectionLost = true;
						break;
					}
				}

				if(connectionLost)
				{
					// ist blockiert nach server neustart ...
					m_client.disconnect();
					continue;
				}
			}
			catch(Exception )
			{
				m_client.disconnect();
				continue;
			}
			// The default branch disconnects and falls through to the next url.
			switch (m_loginStatus)
			{
				case 0:
					loggedIn = true;
					break;
				case 32:
					m_client.disconnect();
					throw new NoPrivilegeException();
				default:
					m_client.disconnect();
					break;
			}
			if (loggedIn)
			{
				break;
			}
		}
		if (!loggedIn)
		{
			throw new VServerException();
		}
		// The ping timer and message callback are attached only after a login has succeeded.
		m_pingtimer.Start();
		m_client.registerMessageCallback(new RcpCallback(this.messageCallback));
	}

	///<summary>
	///function is called after successful login, to request the Server type from vidServer.
	///If the requesting of the server type for some reason doesn't work replies the Server 
	///with "unknown".
	///
	/// the function works fine fot VidosServer, for VRM the Hardware Version Version doesn't work!!!!
	///</summary>
		private void SyncLoginResponse(object o, RcpHeader hdr, RcpInputStream ins)
		{
			// Reset here and set again in cbGetHardwareVersion, so ServerType waits for this
			// login's type query.
			m_ServerTypeRequestDoneEvent.Reset();
			m_client.sendRequest(2000, (OpCode)0x2e1030, new RcpCallback(cbGetHardwareVersion), o);
			// Setting the status releases the constructor's polling loop; the key fields are read
			// after it.
			m_loginStatus = hdr.status;
			string DwKeyHigh = ins.readWString();
			string DwKeyLow = ins.readWString();
			// DwKeyLow is parsed as a decimal Int32 bit mask; DwKeyHigh is read only to advance
			// the stream.
			Int32 key = Convert.ToInt32(DwKeyLow,10);

			//BitMarker_Position
			viewArchivePlayer = false;
			// The archive player is shown if bit 17 or bit 5 is set, the export tool only if bit
			// 21 is set. Example: key 131072 (bit 17 only) gives archive player true and export
			// tool false; key 2097184 (bits 21 and 5) gives both true.
			if (((key) & (1<<17)) ==  (1<<17))
			{
				viewArchivePlayer |= true;
			}
			if (((key) & (1<<5)) ==  (1<<5))
			{
				viewArchivePlayer |= true;
			}

			viewExportTool = true;
			if (((key) & (1<<21)) !=  (1<<21))
			{
				viewExportTool = false;
			}
		}


		private void cbGetHardwareVersion(object ptr, RcpHeader hdr, RcpInputStream ris)
		{
			if (hdr.status == 0)
			{
				//Reply from VidosServer: in stead of Version-Number it only replies <fd> what stands for Hardware type viom<br>
				//reply from VRM: 610-54x-00xx V010
				string hstr = ris.readString();
				string hw = "";

				// Only an eight-character reply is inspected: its characters at index 4 and 5,
				// lowercased, select the type ("fd" VidosServer, "fc" VRM); any other length or
				// pair gives unknown.
				if (hstr.Length==8)
				{
					hw = hstr.Substring(4,2);
				}
				hw = hw.ToLower();
				if (hw == "fd")
				{
					m_ServerType = ServerTypes.VidosServer;
				}
				else if (hw == "fc")
				{
					m_ServerType = ServerTypes.VRM;
				}
				else
				{
					m_ServerType = ServerTypes.unknown;
				}
			}
			else
			{//No Reply from Server (either lost connection or vrm-server (vrm doesn't work with this request))
				Logger.Log("SystemDataServerClient->cbGetHardwareVersion", "Error requesting server type: " + hdr.status);
			}

			// Signaled on success and on error alike, so waiting ServerType readers resume either
			// way.
			m_ServerTypeRequestDoneEvent.Set();
		}
		


		/// <summary>
		/// Only the first subscriber of a path causes a server subscribe request; later ones are
		/// just appended, and a delegate added twice is called twice. Then, still under the lock,
		/// cb is called once for every node already in the mirror that matches path, with that
		/// node's absolute path rebuilt from its ancestors.
		/// </summary>
		public void Subscribe(string path, Callback cb)
		{
			lock(this)
			{
				if(!this.xpaths.ContainsKey(path))
				{
					RcpOutputStream ostream = new RcpOutputStream();
					ostream.writeWString(path);
					m_client.sendRequest(0, (OpCode)this.op_subscribe, ostream);
					ArrayList callbacks = new ArrayList();
					callbacks.Add(cb);
					this.xpaths.Add(path, callbacks);
				}
				else
				{
					ArrayList callbacks = this.xpaths[path] as ArrayList;
					if (callbacks!=null)
					{
						callbacks.Add(cb);
					}
				}
				XmlNodeList xnl = this.xd.DocumentElement.SelectNodes(path);
				foreach (XmlNode node in xnl)
				{
					string p = "";
					// Walks from the node up through the document element; the document itself has
					// no parent and ends the loop. An [@id='..'] predicate is added wherever a
					// node has an id attribute, e.g. a cam element with id 3 under system gives
					// "/system/cam[@id='3']".
					for (XmlNode n = node; n!=null && n.ParentNode!=null; n=n.ParentNode)
					{
						XmlAttribute attrib = n.Attributes["id"];
						if (attrib!=null)
						{
							p = "/" + n.Name + "[@id='" + attrib.InnerText + "']" + p;
						}
						else
						{
							p = "/" + n.Name + p;
						}
					}
					cb(p, node.InnerXml);
				}
			}
		}

		/// <summary>
		/// Removing the last callback drops the key and sends the server unsubscribe; removing a
		/// delegate that is not in the list leaves it unchanged.
		/// </summary>
		public void Unsubscribe(string path, Callback cb)
		{

			lock(this)
			{
				ArrayList callbacks = (ArrayList)this.xpaths[path];
				callbacks.Remove(cb);
				if (callbacks.Count == 0)
				{
					this.xpaths.Remove(path);
					RcpOutputStream ostream = new RcpOutputStream();
					ostream.writeWString(path);
					m_client.sendRequest(0, (OpCode)this.op_unsubscribe,   ostream);

				}
			}
		}


		/// <summary>
		/// Requires exactly one matching node; none or several throw XmlException, which
		/// RequestLease uses to detect absent elements. InnerXml is returned, so child markup is
		/// included.
		/// </summary>
		public string GetElement(string path)
		{
			XmlNodeList nodes = this.xd.DocumentElement.SelectNodes(path);		

			if (nodes.Count != 1)
			{
				throw new System.Xml.XmlException();
			}
			return nodes.Item(0).InnerXml;
		}


		/// <summary>
		/// Same lookup without throwing: ok is false and "" is returned whenever the match count is
		/// not one.
		/// </summary>
		public string GetElement(string path, ref bool ok)
		{
			XmlNodeList nodes = this.xd.DocumentElement.SelectNodes(path);		

			if (nodes.Count != 1)
			{
				ok=false;
				return "";
			}
            ok = true;
			return nodes.Item(0).InnerXml;
		}


		/// <summary>
		/// Creates the element or attribute named by the last step of path, first creating missing
		/// parents recursively by the same rule; a parent path matching several nodes uses the
		/// first. It runs under the same monitor as SetElementLocal, which is re-entrant.
		/// </summary>
		private XmlNode createPath(string path)
		{
			XmlNode node;
			lock(this)
			{
				int ind = path.LastIndexOf('/');
				string parentpath = path.Substring(0, ind);
				XmlNodeList nodes = this.xd.DocumentElement.SelectNodes(parentpath);
				XmlElement parentnode;
				if (nodes.Count == 0)
				{
					parentnode = this.createPath(parentpath) as XmlElement;
				}
				else
				{
					parentnode = (XmlElement)nodes.Item(0);
				}
				string nodename = path.Substring(ind+1);

				// Wenn ja, dann einen existierenden attrib auswaehlen?
				int attribInd = nodename.IndexOf('[');
				string[] attribs = new string[3];

				// Search for attribute pattern: "node[@id="nn"]" and split it to attribute node
				//							     "node", "@", "id", "="|'"'(nn)'"'|"'" 
				if ((attribInd >= 0) && nodename[attribInd+1]=='@')
				{
					// Example: step "cam[@id='3']" splits into "cam", "", "id", "", "3", "]", so a
					// cam element with attribute id="3" is created.
					attribs = nodename.Split("[]=@\"'".ToCharArray(), 6);
					nodename = attribs[0];
				}

				// A step starting with "@" creates an attribute on the parent instead of an
				// element.
				if (nodename.StartsWith("@"))
				{
					nodename = nodename.Substring(1);
					XmlAttribute attribnode = this.xd.CreateAttribute(nodename);
					parentnode.SetAttributeNode(attribnode);
					node = attribnode;
				}
				else
				{
					node = this.xd.CreateElement(nodename);

					//Wenn ein Attributknoten beinhaltet ist, diesen ergaenzen.
					if(attribInd >= 0)
					{
						XmlAttribute attr = xd.CreateAttribute(attribs[2]);
						attr.Value = attribs[4];
						XmlElement elem = node as XmlElement;
						if (elem!=null)
						{
							elem.SetAttributeNode(attr);
						}
					}
                    parentnode.AppendChild(node);
				}
			}
			return node;
		}


		/// <summary>
		/// Every overload ends in the four-argument SetElement, defaulting to no wait and a null
		/// tag.
		/// </summary>
		public void SetElement(string path, string value)
		{
			SetElement(path, value, false);
		}

		public void SetElement(string path, string value, object oTag)
		{
			SetElement(path, value, false, oTag);
		}

		public void SetElement(string path, string value, bool wait)
		{
			SetElement(path, value, wait, null);
		}

		/// <summary>
		/// With wait, the reply is awaited on istream while the instance lock is held, so Subscribe
		/// and incoming notifications stall meanwhile, and no ChangeReply event is raised.
		/// Otherwise the reply goes to SetElementResponse together with the path and tag.
		/// </summary>
		public void SetElement(string path, string value, bool wait, object oTag)
		{
			RcpOutputStream ostream = new RcpOutputStream();
			RcpInputStream istream = new RcpInputStream();
			ostream.writeWString(path);
			ostream.writeWString(value);

			if (wait)
			{
				lock(this)
				{
					m_client.sendRequest(0, (OpCode)this.op_set,  ostream,  istream);
					istream.wait();
				}
			}
			else
			{
				m_client.sendRequest(0, (OpCode)this.op_set,  ostream,  new RcpCallback(this.SetElementResponse), new CTag(path, oTag));
			}
		}
		
		/// <summary>
		/// A null tag becomes an empty CTag, so handlers then see path "" and a null object.
		/// </summary>
		private void SetElementResponse(Object o, RcpHeader hdr, RcpInputStream ins)
		{
			CTag tag = null;
			if(null != o) tag = (CTag)o;
			if(null == tag) tag = new CTag();
			bool success = false;

			if (hdr.status == 0)
			{
				success = true;
			}
            if (ChangeReply != null)
            {
                ChangeReply(tag.STag, success);
            }
            if (ChangeReplyO != null)
            {
                ChangeReplyO(tag.STag, success, tag.OTag);
            }
        }


		/// <summary>
		/// Applies one server notification to the mirror and notifies subscribers: a null value
		/// goes to RemoveElementLocal, several matching nodes throw XmlException, and no match
		/// creates the path. Monitor.Enter and Exit are used instead of lock so the lock can be
		/// dropped around callbacks.
		/// </summary>
		private void SetElementLocal(string path, string value)
		{
			try
			{
				if (value == null)
				{
					this.RemoveElementLocal(path);
					return;
				}
				Monitor.Enter(this);
				XmlNode node;
                XmlNodeList nodes = this.xd.DocumentElement.SelectNodes(path);
				if (nodes.Count > 1)
				{
					throw new System.Xml.XmlException();
				}
				else if (nodes.Count == 0)
				{
					node = createPath(path);
				}
				else
				{
					node = nodes.Item(0);
				}

				// When value is the whole element (it starts with "<" plus the node name), its
				// attributes are copied onto the node and only the text between the first '>' and
				// the last '<' becomes content; existing attributes not in value are kept. For a
				// token id="3", j is 2 and the single character at index 4, "3", is taken: the
				// quote after '=' and the last character are dropped.
				if(value.StartsWith("<"+node.Name) && node is XmlElement)
				{
					XmlElement elem = node as XmlElement;
					char[] headSplit = {'>'};
					char[] attributesSplit = {' '};

					string attributes = value.Split(headSplit)[0];

					string[] attribs = attributes.Split(attributesSplit);

					for (int i=1; i<attribs.Length; i++)
					{
						int j = attribs[i].IndexOf('=');
						if(j > 0)
						{
							string attr = attribs[i].Substring(0,j);
							int len = attribs[i].Length- j -3;
							string val = attribs[i].Substring(j+2,len);
							elem.SetAttribute(attr,val);
						}
					}
				
					int start = value.IndexOf('>')+1;
					int length = value.LastIndexOf('<') - start;
					node.InnerXml= value.Substring(start,length);

				}
				else
				{
					node.InnerXml = value;
				}

				// Paths are compared as tokens split at '/' and '['; "/system/cam[@id='3']/name"
				// gives "", "system", "cam", "@id='3']", "name".
				char[] split = {'/','['};
				
				string[] newPath = path.Split(split);

				//Loop through available subscribed Paths - regardless of the path the notification was received
                foreach (string subscribedPath in new ArrayList(this.xpaths.Keys))
				{
					bool match = true;

				    
					string[] subscribedPathStrings = subscribedPath.Split(split);

					int i = 0, s = 0;

					// Equal tokens advance both sides; a predicate token in the changed path that
					// the subscription lacks is skipped on the changed side only; any other
					// difference fails the match.
					for ( ; i < newPath.Length && s < subscribedPathStrings.Length; ++s, ++i)
					{
						if (newPath[i] == subscribedPathStrings[s])
						{	
							continue;
						}

						if (newPath[i].StartsWith("@") && !(subscribedPathStrings[s].StartsWith("@")))
						{
							--s;
							continue;
						}

						match = false;
						break;
					}
					
					// The whole subscription must be consumed, and the changed path too except for
					// one trailing predicate. So "/system/cam/name" matches a change at
					// "/system/cam[@id='3']/name" and "/system/cam" matches
					// "/system/cam[@id='3']", but "/system" does not match a change to
					// "/system/cam".
					if(match && s == subscribedPathStrings.Length && (i == newPath.Length || (i == newPath.Length-1 && newPath[i].StartsWith("@"))))
					{
						ArrayList callbacks = ((ArrayList)this.xpaths[subscribedPath]).Clone() as ArrayList;
						// The lock is released while the matching subscribers are called, and the
						// keys and the callback list are copied first, so callbacks may subscribe or
						// unsubscribe again. It is taken again for the next subscribed path.
						Monitor.Exit(this);
						foreach(Callback cb in callbacks)
						{
							// Subscribers receive the changed path and the raw value, not the path
							// they subscribed with.
							cb(path, value);
						}
						Monitor.Enter(this);
					}
				}
			}
			finally
			{
				try
				{
					// This runs even when the monitor is not held, e.g. after the null-value
					// branch returned before Enter; the SynchronizationLockException from that is
					// ignored.
					Monitor.Exit(this);
				}
				catch (SynchronizationLockException)
				{
				}
			}
			// Reached only after a completed set; an exception or the null-value return skips it,
			// and RemoveElementLocal has already raised it in that case.
			if (null != this.DatabaseChanged)
			{
				this.DatabaseChanged(path);
			}
		}


		/// <summary>
		/// Only asks the server; the "&lt;delete&gt;" value removes nodes locally when a
		/// notification carrying it reaches messageCallback.
		/// </summary>
		public void RemoveElement(string path)
		{
			this.SetElement(path, "<delete>");
		}

		/// <summary>
		/// Removes every matching node, unlike SetElementLocal, which allows at most one; no
		/// subscriber callbacks are called, only DatabaseChanged.
		/// </summary>
		private void RemoveElementLocal(string path)
		{
			lock(this)
			{
				XmlNodeList nodes = this.xd.DocumentElement.SelectNodes(path);
				foreach (XmlNode node in nodes)
				{
					node.ParentNode.RemoveChild(node);
				}
			}
			if (null != this.DatabaseChanged)
			{
				this.DatabaseChanged(path);
			}
		}

		/// <summary>
		/// After the timer is stopped, PingResponse ignores late replies, so they do not start a
		/// reconnect.
		/// </summary>
		public void logout()
		{
            if (m_client != null)
            {
                m_client.disconnect();
            }
            m_pingtimer.Stop();
		}

		public string UrlConnected
		{
			get
			{
				return m_urlConnected;
			}
		}


		/// <summary>
		/// Only opcode 0xd0051430 carries a path and value; 0x9f50c30 becomes a FormatStatus for
		/// ReceivedFormatStatus when a handler is attached, and other opcodes are dropped. Any
		/// exception, including one thrown by a subscriber callback, is swallowed here.
		/// </summary>
		public void messageCallback(object ob, RcpHeader hdr, RcpInputStream payload)
		{
			try
			{
				if((uint)hdr.opCode != 0xd0051430)
				{
					if((uint)hdr.opCode == 0x9f50c30 && ReceivedFormatStatus != null)
					{
						FormatStatus formatStatus = new FormatStatus(ob, hdr, payload);

						ReceivedFormatStatus(formatStatus);
					}
					return;
				}

				string path = payload.readWString();
				string value = payload.readWString();

				if(value != "<delete>")
				{
					this.SetElementLocal(path, value);
				}
				else
				{
					this.RemoveElementLocal(path);
				}

				// Lease renewal:
				if (path.EndsWith("lease"))
				{
					// For a lease this user owns, or whose element is absent (RequestLease reports
					// that as Owner too), the local expiry is set to 75% of the duration from now
					// as a UTC file time. Example: duration 60 puts it 45 s ahead. A missing or
					// non-numeric duration throws and is swallowed.
					if(this.RequestLease(path, false) == LeaseState.Owner)
					{
						int duration = (int)(int.Parse(GetElement(path + "/duration")) * 0.75);
						long newExpiry;
                                
						DateTime newtime = DateTime.Now;
						newtime = newtime.AddSeconds(duration);
						newExpiry = newtime.ToFileTimeUtc();
						SetElementLocal(path + "/localexp", newExpiry.ToString());
					}
				}
			}
			catch(Exception){}
		}

		public string UserName
		{
			get
			{
				return user;
			}
		}


		public string Password
		{
			get
			{
				return password;
			}
		}

		public bool ViewArchivePlayer
		{
			get
			{
				return viewArchivePlayer;
			}
		}

		public bool ViewExportTool
		{
			get
			{
				return viewExportTool;
			}
		}


		/// <summary>
		/// Appends "/lease" when missing. An absent or ambiguous lease gives Owner; otherwise an
		/// owner equal to user gives Owner, another owner Occupied, and no single owner Free. With
		/// exclusive, a missing or past local expiry asks the server to reset the lease and moves
		/// the local expiry 5 s ahead, so calls within that time do not reset again. The returned
		/// state is the one read before any reset.
		/// </summary>
		public LeaseState RequestLease(string path, bool exclusive)
		{
			if(!path.EndsWith("/lease"))
			{
				path += "/lease";
			}
			try
			{
				this.GetElement(path);
			}
			catch(System.Xml.XmlException )
			{
				return LeaseState.Owner;
			}

			LeaseState state;
			string owner;
                
			try
			{
				owner = this.GetElement(path + "/owner");
				if(owner == this.user)
				{
					state = LeaseState.Owner;
				}
				else
				{
					state = LeaseState.Occupied;
				}
			}
			catch(System.Xml.XmlException)
			{
				state = LeaseState.Free;
			}

			string localExpiryString;
			long localExpiry;

			try
			{
				if (exclusive)
				{
					try
					{
						localExpiryString = this.GetElement(path + "/localexp");
						localExpiry = Convert.ToInt64(localExpiryString);
						// File times are 100-ns tick counts, so a plain numeric comparison orders
						// them in time.
						if (localExpiry < DateTime.Now.ToFileTimeUtc())		// Error, lease is expired (pending reset)
						{
							this.SetElement(path, "");		// Reset the lease
							SetElementLocal(path + "/localexp", DateTime.Now.AddSeconds(5).ToFileTimeUtc().ToString());
						}
					}
					catch(System.Xml.XmlException)
					{
						this.SetElement(path, "");		// Reset the lease
						SetElementLocal(path + "/localexp", DateTime.Now.AddSeconds(5).ToFileTimeUtc().ToString());
					}
				}
			}
			catch(System.Xml.XmlException )
			{				
			}
			return state;
		}

		/// <summary>
		/// Reset only by a reply of 1 or by a reconnect, so the two failures that trigger a
		/// reconnect need not be consecutive.
		/// </summary>
		private int pingFailures = 0;

		private void m_pingtimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Ping!
			if(m_client != null)
			{
				m_client.sendRequest(3000, (OpCode)this.op_ping,  new RcpCallback(this.PingResponse));
			}
		}

		/// <summary>
		/// A failed request counts as a failure; otherwise the server's octet decides: 0 reconnects
		/// at once, 1 clears the count, and any other value changes nothing. pingValue starts at
		/// 0xFF so a failed request alone is neither 0 nor 1. Example: fail, reply 7, fail gives
		/// count 2 and a reconnect.
		/// </summary>
		void PingResponse(Object o, RcpHeader hdr, RcpInputStream ins)
		{
			byte pingValue = 0xFF;
			if(!m_pingtimer.Enabled)
			{
				return;
			}
			if(hdr.action != 1)
			{
				this.pingFailures++;
			}
			else
			{
				pingValue = ins.readOctet();
			}
			if ((this.pingFailures >= 2) || (pingValue == 0))	// Connection has already been lost, or server is going down:
			{
				// The timer stays stopped, so no pings are sent until ConnectResponse restarts it
				// after a successful login.
				m_client.disconnect();
				this.m_pingtimer.Stop();
				this.pingFailures = 0;
				Connect();	// Try to reconnect with the server
			}
			else if(pingValue == 1)	// OK
			{
				this.pingFailures = 0;	
			}
		}


		/// <summary>
		/// A reconnect always starts from the first url, not from the one that was connected.
		/// </summary>
		private void Connect()
		{
			Connect(0);
		}

		/// <summary>
		/// Each attempt is asynchronous: on failure ConnectResponse calls back here with the next
		/// index, so urls are tried in order until one logs in or the index passes the end. The
		/// mirror and the subscription table are kept across reconnects.
		/// </summary>
		private void Connect(int urlNumber)
		{
			if(m_client != null)
			{
				m_client.disconnect();
			}

			// setup login credentials
			RcpOutputStream ostream = new RcpOutputStream();
			ostream.writeWString(this.user + ":" + this.password);
            this.loggedIn = false;

			// Wenn alle Server durch sind, ist die Verbindung verloren!
			if(urlNumber >= urls.Count)
			{
				if (null != this.ConnectionLost)
				{
					this.ConnectionLost(tr("Connection to server lost."));
				}
				return;
			}

			// connect to server
			m_client = new RcpClient((string) urls[urlNumber],0,0);
			m_client.sendRequest(0, (OpCode)this.op_login, ostream, new RcpCallback(this.ConnectResponse), urlNumber);
		}


		/// <summary>
		/// Status 32 ends the walk without trying further urls. A successful reconnect does not run
		/// SyncLoginResponse, so the view flags and the server type stay as set at the first login.
		/// </summary>
		private void ConnectResponse(Object urlNumber, RcpHeader hdr, RcpInputStream payload)
		{
			// Versuche, wenn der Server nicht antwortet
			if(hdr.action == RcpHeader.Failed)
			{
				m_client.disconnect();
				Connect((int)urlNumber + 1);
				return;
			}

			switch (hdr.status)
			{
				case 0:	// Login fine, serverXmlDocument was received
					this.loggedIn = true;
                    m_pingtimer.Start();
					string oldUrl = m_urlConnected;
					m_urlConnected = (string)urls[(int)urlNumber];

					// If new IP ...
					if((null != ServerConnectionChanged)  && (oldUrl != m_urlConnected))
					{
						ServerConnectionChanged(m_urlConnected, oldUrl);
					}

					m_client.registerMessageCallback(new RcpCallback(this.messageCallback));

					// Only the server subscriptions are renewed; local callbacks stay in xpaths,
					// and no current values are replayed to them.
					lock (this)
					{
						// Sende, wenn reconnect,  subscribe für alle "root"-Pfade an die Message-queue 
						foreach (string xp in this.xpaths.Keys)
						{
							RcpOutputStream ostream = new RcpOutputStream();
							ostream.writeWString(xp);
							m_client.sendRequest(0, (OpCode)this.op_subscribe, ostream);
						}
					}

					break;

				case 32:			// Wrong username/password
					if (null != this.ConnectionLost)
					{
						this.ConnectionLost("Wrong username or password!");
					}
					break;
				default:
					m_client.disconnect();
					Connect((int)urlNumber + 1);
					break;
			}
		}
	}
}
