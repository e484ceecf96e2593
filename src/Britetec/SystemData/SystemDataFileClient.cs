/*
 * Holds an XML file in memory as a database, so callers can read, write, delete and subscribe by
 * XPath relative to the root element. Files whose path contains AppConfig.xml or vdb.xml are
 * stored XORed with a repeating key; any other file is stored as indented UTF-8 XML. Writes only
 * mark the document dirty, and a one-second timer or Flush then saves it. A FileSystemWatcher
 * reloads the document when the file's content differs from the last text this instance wrote or
 * reloaded, and then raises dbChangedByExternal.
 */
using Britetec;
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace Britetec.SystemData
{
	public class SystemDataFileClient : ISystemData
	{
		/// <summary>
		/// Key that crypt cycles through byte by byte; its length is the period after which the key
		/// repeats.
		/// </summary>
		byte[] cryptionKeys = {0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07};
	
		public event DBChangedByExternalEvent dbChangedByExternal;
		public delegate void DatabaseChangedEvent(string xpath);
		public event DatabaseChangedEvent DatabaseChanged;

		/// <summary>
		/// Holds the file path, not XML text; Reload and every save use it.
		/// </summary>
		string doc;
		XmlDocument xd;
		/// <summary>
		/// Points to the most recently constructed file-backed instance.
		/// </summary>
		public static SystemDataFileClient theSystemDatabase = null;

		public SystemDataFileClient(string filename)
		{
			// Hole die Datei, falls das APP-Config ist muss die entschlüsselt werden.
			int i = filename.IndexOf("AppConfig.xml");
			string result = "";
			// A match at index 0 is ignored, so the name must have some characters before it, such
			// as a directory. If the decrypted text lacks "config", the file is taken as plain XML
			// and encrypted in place.
			if(i > 0)
			{
				result = readCrypt(filename);
				i = result.IndexOf("config");
				
				if(i< 0)
				{
					encryptFile(filename);
				}
			}

			// Hole die Datei, falls das VDB ist muss die entschlüsselt werden.
			i = filename.IndexOf("vdb.xml");
			
			if(i > 0)
			{
				result = readCrypt(filename);
				i = result.IndexOf("system");
				

				if(i< 0)
				{
					encryptFile(filename);
				}
			}

			doc = filename;
			// encryptFile has already loaded xd, but Reload rebuilds it from the file that is now
			// stored in its final form.
			Reload();
			theSystemDatabase = this;

			System.IO.FileInfo fi = new System.IO.FileInfo(filename);

			m_watcherSdb = new FileSystemWatcher();
			m_watcherSdb.Path = fi.DirectoryName;

			// Watch for changes in LastWrite times.
			m_watcherSdb.NotifyFilter = NotifyFilters.LastWrite;

			// Only watch the database file.
			m_watcherSdb.Filter = fi.Name;

			// Add event handlers.
			m_watcherSdb.Changed += new FileSystemEventHandler(OnSdbFileChanged);
 
			m_watcherSdb.EnableRaisingEvents = true;


			// The timer is only configured here; updateDatabase starts it and a successful save
			// stops it.
			m_timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
			m_timer.Interval = 1000.0;

		}

		public SystemDataFileClient()
		{
		}

		public void Disconnect()
		{
			if(m_watcherSdb != null) 
			{   
				m_watcherSdb.EnableRaisingEvents = false;
				m_watcherSdb.Changed -= new FileSystemEventHandler(OnSdbFileChanged);
				m_watcherSdb.Dispose();
				m_watcherSdb = null;
			}
   
			// Stopping the timer leaves m_dbUpToDate false, so a pending change is lost unless
			// Flush runs first.
			if(m_timer != null)
			{
				m_timer.Stop();
			}
		}

		/// <summary>
		/// Registers nothing. The callback is called once now for each match, with an absolute path
		/// rebuilt from the node.
		/// </summary>
		public void Subscribe(string path, Callback cb)
		{
			XmlNodeList nl = xd.DocumentElement.SelectNodes(path);

			foreach (XmlNode n in nl)
			{
				string s = "";
				// The walk stops below the document node and adds an id predicate wherever one
				// exists. For example, <item id="3"> under root <system> gives
				// /system/item[@id='3'].
				for(XmlNode o=n; o!=null && o.ParentNode!=null; o=o.ParentNode)
				{
					XmlAttribute a = o.Attributes["id"];

					if(a != null)
						s = "/" + o.Name + "[@id='" + a.InnerText + "']" + s;
					else
						s = "/" + o.Name + s;
				}

				cb(s, n.InnerXml);
			}
		}

		public void Unsubscribe(string path, Callback cb)
		{
		}

		// Interfacefunktionen für Lesen und Schreiben
		public string GetElement(string path)
		{
			XmlNodeList nl = xd.DocumentElement.SelectNodes(path);

			// Both zero matches and several matches are rejected, so the path must select exactly
			// one node.
			if(nl.Count != 1)
			{
				throw new XmlException();
			}
			return nl.Item(0).InnerXml;
		}
		
		public string GetElement(string path, ref bool ok)
		{
			XmlNodeList nl = xd.DocumentElement.SelectNodes(path);

			if(nl.Count != 1)
			{
				ok= false;
				return "";
			}
			ok= true;
			return nl.Item(0).InnerXml;
		}

		/// <summary>
		/// Recursively creates the missing ancestors first. The recursion stops at the first prefix
		/// of the path that already matches a node.
		/// </summary>
		private XmlElement createPath(string path)
		{
			XmlElement parent;

			int p = path.LastIndexOf('/');
			string pparent = path.Substring(0, p);

			XmlNodeList pl = xd.DocumentElement.SelectNodes(pparent);
			if(pl.Count == 0)
			{
				parent = createPath(pparent);
			}
			else
			{
				parent = (XmlElement)pl.Item(0);
			}

			string nodename = path.Substring(p+1);

			int attribInd = nodename.IndexOf('[');
			string[] attribs = new string[3];
			if(attribInd>=0 && nodename[attribInd+1] == '@')
			{
				// For b[@id='5'], the split gives "b", "", "id", "", "5" and the rest, so index 2
				// is the attribute name and index 4 is its value.
				attribs = nodename.Split("[]=@\"'".ToCharArray(), 6);
				nodename = attribs[0];
			}

			XmlElement e = xd.CreateElement(nodename);
			if(attribInd >= 0)
			{
				// Attribut wurde in der Abfrage angefordert. Das wird direkt mit eingefügt.
				XmlAttribute attribut = xd.CreateAttribute(attribs[2]);
				attribut.Value = attribs[4];
				e.SetAttributeNode(attribut);
			}

			parent.AppendChild(e);
			return e;
		}

		// Werte setzen
		public void SetElement(string path, string value)
		{
			XmlElement xe;

			// A path that matches several nodes is rejected, and a path that matches none is
			// created.
			XmlNodeList nl = xd.DocumentElement.SelectNodes(path);
			if(nl.Count > 1)
			{
				throw new XmlException();
			}

			if(nl.Count == 0)
			{
				xe = createPath(path);
			}
			else
			{
				xe = (XmlElement)nl.Item(0);
			}
			// The value is parsed as XML markup, not stored as text.
			xe.InnerXml = value;

			updateDatabase();
			// Listeners are told now, before the timer writes the file.
			if(DatabaseChanged != null)
			{
				DatabaseChanged(path);
			}
		}

		FileSystemWatcher m_watcherSdb = null;
		// The file's content after the last own write or reload.
		string m_fileText;

		System.Timers.Timer m_timer = new System.Timers.Timer();
		bool m_dbUpToDate = true;

		/// <summary>
		/// Several changes made before the timer ticks end up in a single save.
		/// </summary>
		void updateDatabase()
		{
			m_dbUpToDate = false;
			m_timer.Start();
		}

		/// <summary>
		/// Synchronized locks this instance, the same monitor that readCrypt and writeCrypt take,
		/// so timer and Flush saves never overlap.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		void updateDatabasePriv()
		{
			XmlTextWriter xtw = null;
			try
			{
				// Überprüfen ob die Config-Datei verschlüsselt gespeichert werden muss.
				int i = doc.IndexOf("AppConfig.xml");
			
				if(i > 0)
				{
					writeCrypt(doc, xd.OuterXml);
					// The encrypted bytes are read back as text, so the watcher event caused by
					// this write compares equal and is ignored.
					m_fileText = File.ReadAllText(doc);
					m_dbUpToDate = true;
					m_timer.Stop();
					return;
				}

				// Überprüfen ob die vdb-Datei verschlüsselt gespeichert werden muss.
				i = doc.IndexOf("vdb.xml");
			
				if(i > 0)
				{
					writeCrypt(doc, xd.OuterXml);
					m_fileText = File.ReadAllText(doc);
					m_dbUpToDate = true;
					m_timer.Stop();
					return;
				}


				xtw = new XmlTextWriter(doc, Encoding.UTF8);
				xtw.Formatting = Formatting.Indented;
			
				xd.Save(xtw);
				xtw.Close();
				m_fileText = File.ReadAllText(doc);
			}
			catch(IOException)
			{
				if(xtw != null)
				{
					xtw.Close();
				}
				// An IOException from either kind of write leaves the data dirty and restarts the
				// timer, so the save is retried on the next tick.
				m_dbUpToDate = false;
				m_timer.Start();
				return;
			}
			m_dbUpToDate = true;
			m_timer.Stop();
		}

		// Löschen von Elementen
		public void RemoveElement(string path)
		{
			XmlNodeList nl = xd.DocumentElement.SelectNodes(path);
			
			foreach(XmlNode n in nl)
			{
				n.ParentNode.RemoveChild(n);
			}
			
			updateDatabase();
			if(DatabaseChanged != null)
			{
				DatabaseChanged(path);
			}
		}

		// Leases anfordern & freigeben
		public LeaseState RequestLease(string path, bool exclusive)
		{
			// Every lease request returns Owner without any check.
			return LeaseState.Owner;
		}

		// intern
		private void Reload()
		{
			// The XmlDocument object is reused, so references to xd stay valid and only its
			// content changes.
			if(xd != null)
			{
				xd.RemoveAll();
			}
			else
			{
				xd = new XmlDocument();
			}
			// With no resolver, external DTDs and entities are not fetched.
			xd.XmlResolver = null;

			// Überprüfen ob die Config-Datei verschlüsselt gespeichert ist.
			int i = doc.IndexOf("AppConfig.xml");
			
			if(i > 0)
			{
				xd.LoadXml(readCrypt(doc));
				return;
			}

			// Überprüfen ob die vdb-Datei verschlüsselt gespeichert ist.
			i = doc.IndexOf("vdb.xml");
			
			if(i > 0)
			{
				xd.LoadXml(readCrypt(doc));
				return;
			}

			XmlTextReader xtr = new XmlTextReader(doc);
			xtr.XmlResolver = null;
			try
			{
				xd.Load(xtr);
			}
			catch(Exception e)
			{
				xtr.Close();
				throw new Exception(e.Message,e.InnerException);
			}


			xtr.Close();
		}

		public string readCrypt(string filePath)
		{
			lock(this)
			{
				BinaryReader binReader = new BinaryReader(File.OpenRead(filePath));
				byte[] binValue = binReader.ReadBytes((int)binReader.BaseStream.Length);
	
				binReader.Close();

				// decrypt
				binValue = crypt(binValue);

				Encoding enc = Encoding.UTF8;
	
				return enc.GetString(binValue);
			}
		}

		public void writeCrypt(string filePath, string textValue)
		{
			lock(this)
			{
				Encoding enc = Encoding.UTF8;
				byte[] binValue = enc.GetBytes(textValue);
				binValue = crypt(binValue);

				using(BinaryWriter binWriter = new BinaryWriter(File.Open(filePath, FileMode.Create)))
				{
					binWriter.Write(binValue);
				}
			}
		}

		/// <summary>
		/// Changes the array in place and returns it. Byte pos is XORed with key byte pos modulo
		/// the key length, so the key wraps around after its last byte.
		/// </summary>
		private byte[] crypt(byte[] text)
		{
			int counter = 0;
			for(int pos = 0; pos < text.Length; pos++)
			{
				text[pos] = (byte)(text[pos] ^ cryptionKeys[counter]);

				counter = (counter + 1) % cryptionKeys.Length;
			}

			return text;
		}

		// Speichert ein Programmgenerierte XmlDokument im verschlüsselten Zustand in das angegebene File.
		private void encryptFile(string filename)
		{
			// Replaces xd with a fresh document parsed as plain XML before the file is rewritten
			// encrypted.
			xd = new XmlDocument();
			xd.XmlResolver = null;
			XmlTextReader xtr = new XmlTextReader(filename);
			xtr.XmlResolver = null;
			xd.Load(xtr);
			xtr.Close();
			this.writeCrypt(filename, xd.OuterXml);
		}
		
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void OnSdbFileChanged(object source, FileSystemEventArgs e)
		{
			// A write raises one or more Changed events (under Mono their number varies), so an
			// edit is external when the file's content is not that of the last own write or
			// reload. A file still being written fails to load, and its next event tries again.
			string text;
			try
			{
				text = File.ReadAllText(doc);
				if (text == m_fileText)
				{
					return;
				}
				Reload();
			}
			catch(Exception)
			{
				return;
			}
			// m_fileText is updated only after a successful reload, so a failed load does not hide
			// the next change.
			m_fileText = text;

			if(dbChangedByExternal != null)
			{
				dbChangedByExternal(e.Name);
			}
		}

		/// <summary>
		/// Saves synchronously if a change is pending, without waiting for the timer.
		/// </summary>
		public void Flush()
		{
			if (!m_dbUpToDate)
			{
				updateDatabasePriv();
			}
		}

		private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (!m_dbUpToDate)
			{
				updateDatabasePriv();
			}
		}
	}
}
