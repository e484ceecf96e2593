/*
 * Keeps a tree view of camera folders and camera nodes in step with the /system/devices
 * configuration from an ISystemData source. Reload clears the tree and lists and subscribes
 * domReceiver, which wraps the received XML and replays its group, url and camera elements through
 * systemDataChangeHandler. CameraNode reads UrlList in its constructor, so url entries must be
 * handled before camera entries. A 100 ms timer walks the tree under the shared tvlock, refreshing
 * images and asking a rotating sixteenth of the viewed cameras for a snapshot. CameraNode keeps
 * two static lookup tables that are filled by its constructor and emptied by its Dispose.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Xml;
using System.Collections.Generic;
using Britetec.SystemData;
using Britetec.Util;
using Appearance = Britetec.Appearance;
using Image = System.Drawing.Image;
using Timer = System.Timers.Timer;
using TreeView = Britetec.Forms.TreeView;
using TreeNode = Britetec.Forms.TreeNode;
using TreeNodeCollection = Britetec.Forms.TreeNodeCollection;
using Britetec.Network;
using Britetec.Forms;

namespace Britetec.VidosLite
{
   public class Database
   {
      /// <summary>
      /// Drives updateSnapshots every 100 ms; each tick also advances ticks, which selects the
      /// cameras that request a snapshot.
      /// </summary>
      System.Timers.Timer timer = new System.Timers.Timer();
      /// <summary>
      /// Holds the most recently received devices XML, always rooted at a &lt;system&gt; element so
      /// the /system/devices paths in reloadDispatch match.
      /// </summary>
      XmlDocument localDom = new XmlDocument();
      ISystemData m_systemData;
      /// <summary>
      /// Maps a device path (a camera path with its last element stripped) to that device's url
      /// string; CameraNode reads it while being constructed.
      /// </summary>
      public Hashtable UrlList = new Hashtable();
      /// <summary>
      /// Maps a device path to its group name, whose levels are separated by '|'.
      /// </summary>
      public Hashtable GroupList = new Hashtable();
      uint ticks;
      DateTime DatabaseModificationTime;
      string databasePath;
      TreeView TreeView;
      /// <summary>
      /// Last constructed instance; the static GetCameraNode and GetCameraCount go through it and
      /// fail with a NullReferenceException before any Database exists.
      /// </summary>
      public static Database theDatabase;

      private delegate void ReloadDelegate();

      public event DBReloadEvent dbReloadEvent;

      /// <summary>
      /// With a supplied ISystemData, databasePath stays empty, so Reload skips creating a file
      /// client and subscribes directly on sd.
      /// </summary>
      public Database( TreeView tv, ISystemData sd )
      {
         m_systemData = sd;
         theDatabase = this;
         TreeView = tv;
         databasePath = "";
         // Reload runs before the timer starts, so the first tick already sees a filled tree.
         Reload();

         timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
         timer.Interval = 100.0;
         timer.SynchronizingObject = TreeView; // GUI code runs in the event-generating thread
         timer.Start();
      }

      /// <summary>
      /// Here m_systemData starts null, so Reload creates a SystemDataFileClient for the path; if
      /// that fails, the exception reaches the caller of this constructor.
      /// </summary>
      public Database( TreeView tv, string path )
      {
         theDatabase = this;
         databasePath = path;
         TreeView = tv;

         Reload();

		 timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
         timer.Interval = 100.0;
         timer.SynchronizingObject = TreeView; // GUI code runs in the event-generating thread
         timer.Start();
      }

      /// <summary>
      /// Recurses through folders and disposes only leaf CameraNodes, so they leave the static
      /// lookup tables. The lock statement is re-entrant, so the call from Reload, which already
      /// holds tvlock, does not block.
      /// </summary>
      private void Dispose(TreeNodeCollection nodes)
      {
         lock ( TreeView.tvlock )
         {
            timer.Stop();
            foreach (TreeNode node in nodes)
            {
               if (node.Nodes.Count > 0)
               {
                  Dispose(node.Nodes);
               }
               else
               {
                  CameraNode cameraNode = node as CameraNode;
                  if (cameraNode != null)
                  {
                     cameraNode.Dispose();
                  }
               }
            }
            timer.Start();
         }
      }

      /// <summary>
      /// The value may be the whole &lt;devices&gt; element or only its content; both forms are
      /// wrapped so the document becomes
      /// &lt;system&gt;&lt;devices&gt;…&lt;/devices&gt;&lt;/system&gt;.
      /// </summary>
      private void domReceiver( string xpath, string value )
      {
         if (value.StartsWith("<devices"))
         {
            localDom.InnerXml = "<system>" + value + "</system>";
         } else
         {
            localDom.InnerXml = "<system><devices>" + value + "</devices></system>";
         }

         // Groups and urls go first because a camera created in the third pass looks up its
         // device's entry in GroupList and UrlList.
         reloadDispatch("/system/devices/device/group");
         reloadDispatch("/system/devices/device/url");
         reloadDispatch("/system/devices/device/camera");
         
      }

      void reloadDispatch(string path)
      {
         XmlNodeList theNodes = localDom.DocumentElement.SelectNodes(path);
	 
         foreach (XmlNode theNode in theNodes)
         {
            string xpath = "";
            // Rebuilds an absolute path by walking up to, but not including, the document node,
            // and adds an id predicate wherever the element has one. For example, a camera with id
            // 2 in device 5 gives "/system/devices/device[@id='5']/camera[@id='2']".
            for (XmlNode parent = theNode; null != parent && null != parent.ParentNode; parent = parent.ParentNode)
            {
				XmlAttribute xa = parent.Attributes["id"];
				if (null != xa)
				{
					xpath = "/" + parent.Name + "[@id='" + xa.InnerText + "']" + xpath;
				} else {
					xpath = "/" + parent.Name + xpath;
				}
            }

            // InnerXml of an element is never null, so calls from here never reach the removal
            // branches of the handler.
            this.systemDataChangeHandler(xpath, theNode.InnerXml);
         }
      }

      /// <summary>
      /// Clears and rebuilds the whole tree from the current configuration, then raises
      /// dbReloadEvent outside the tree lock. A database file that cannot be opened is thrown to
      /// the caller; any other failure leaves the tree as far as it was read.
      /// </summary>
      public void Reload()
      {
         lock (TreeView.tvlock)
         {
            // release the camera nodes, clear tree and lists
            Dispose(TreeView.Nodes);
            TreeView.Nodes.Clear();
            GroupList.Clear();
            UrlList.Clear();

            // open database and (re)read contents
            try
            {
                // An empty path means an ISystemData was given to the constructor. The file client
                // is created only once, and later reloads reuse it and its external-change
                // handler.
                if (databasePath != "")
                {
                    if (m_systemData == null)
                    {
                        m_systemData = new SystemDataFileClient(databasePath);
                        m_systemData.dbChangedByExternal += new DBChangedByExternalEvent(OnDBChangedByExternal);
                    }
                    FileInfo fileInfo = new FileInfo(databasePath);
                    DatabaseModificationTime = fileInfo.LastWriteTimeUtc;
                }
                m_systemData.Subscribe("/system/devices", domReceiver);
            }
            catch (Exception)
            {
                if (m_systemData == null)
                {
                    throw;
                }
            }

			TreeView.Sorting = 1;	// the only required sorting: first column, ascending
			TreeView.Sort();

			TreeView.Invalidate();
         }

         
         if ( null != dbReloadEvent)
         {
            dbReloadEvent();
         }
      }

      public ISystemData SystemData
      {
         get { return m_systemData; }
      }

      /// <summary>
      /// Unregisters every camera node, stops the timer for good and detaches the external-change
      /// handler; the tree nodes themselves are left in place.
      /// </summary>
      public void Dispose()
      {
         Dispose(TreeView.Nodes);
         timer.Dispose();
         m_systemData.dbChangedByExternal -= new DBChangedByExternalEvent(OnDBChangedByExternal);
      }

      /// <summary>
      /// Chooses a branch by the last element of xpath. The timer is stopped for the whole update
      /// and restarted at the end, so no snapshot pass runs against a half-changed tree.
      /// </summary>
      private void systemDataChangeHandler(string xpath, string value)
      {
         timer.Stop();

         lock ( TreeView.tvlock )
         {
            // Strips the last element, for example
            // "/system/devices/device[@id='5']/camera[@id='2']" becomes
            // "/system/devices/device[@id='5']".
            string group = StripLastElement(xpath);
            int pathSeparatorPos = xpath.LastIndexOf('/');
            // True only when "/camera" starts the last element, because its position must equal
            // that of the last '/'.
            if (xpath.LastIndexOf("/camera") == pathSeparatorPos)
            {
               XmlNode xnCamera = null;
               XmlNode xnController = null;
               string xpCamName = null;
               // The default of "0" stays when no globalcameraid child exists, and CameraNode then
               // leaves the node out of its by-id table.
               string xpGlobalCameraID = "0";

               if (null != value)
               {
                  XmlDocument xd = new XmlDocument();

                  xnCamera = xd.CreateElement("camera");
                  xnCamera.InnerXml = value;
                  // For example, "/camera[@id='2']" split on the quote gives "/camera[@id=", "2"
                  // and "]", so the second-to-last part is the id "2".
                  string[] parts = xpath.Substring(pathSeparatorPos).Split('\'');
                  XmlAttribute xa = xd.CreateAttribute("id");

                  xa.InnerText = parts[parts.Length - 2];
                  xnCamera.Attributes.Append(xa);

                  foreach (XmlNode xn in xnCamera.ChildNodes)
                  {
                    if (xn.Name == "name")
                    {
                        xpCamName = xn.InnerText;
                    } else if (xn.Name == "controller")
                    {
                        // A controller whose text equals this literal is treated as absent, so
                        // Controller stays null.
                        if (xn.InnerText != "20Dummy controller")
                        {
                            xnController = xn;
                        }
                    } else if (xn.Name == "globalcameraid")
                    {
                        xpGlobalCameraID = xn.InnerText;
                    }
                  }

               }

               CameraNode node = lookupNode(TreeView.Nodes, xpath);
               string gr = (string)GroupList[group];

               if (null == value)
               {
                  // remove camera
                  TreeView.Nodes.Remove(node);
               } else if (null == node)
               {
                  // new camera
                  TreeNodeCollection tn = TreeView.Nodes;
                  // A new camera goes into the folder that lookupGroup returns for its device's
                  // group name and otherwise into the root collection.
                  if (null != gr)
                  {
                     TreeNode destinationGroup = lookupGroup(gr);
                     if (null != destinationGroup)
                     {
                        tn = destinationGroup.Nodes;
                     }
                  }
                  node = new CameraNode(this, xpath, xpCamName, xpGlobalCameraID);
                  tn.Add(node);
               }
               else
               {
                  // existing camera
                  node.Text = xpCamName;
               }

               // This also runs after a removal, when value was null and both fields are set to
               // null.
               if (null != node)
               {
                  node.Controller = xnController;
                  node.Parameters = xnCamera;

               }
            }
            else if (xpath.EndsWith("group"))
            {
               // lookupGroup creates any missing folders for the '|'-separated name. A camera
               // whose path equals the stripped path is moved into the returned folder.
               TreeNode g = lookupGroup(value);

               CameraNode theCamera = lookupNode(TreeView.Nodes, group);
               if (null != theCamera)
               {
                  TreeView.Nodes.Remove( theCamera );
                  g.Nodes.Add( theCamera );
               }

               if ( -1 == xpath.IndexOf("/camera") ) // Quick and Dirty: if event for camera has /camera in the path
               {
                  GroupList[group] = value;
               }
            }
            else if (xpath.EndsWith("url"))
            {
               // Hashtable.Add throws on a duplicate key, and the empty catch keeps the existing
               // url. A changed url therefore only takes effect after a removal or a Reload, which
               // clears the table.
               if (null == value)
               {
                  UrlList.Remove(group);
               }
               else
               {
                  try
                  {
                     UrlList.Add(group, value);
                  }
                  catch (Exception)
                  {
                  }
               }
            }
            TreeView.Invalidate();
            

         }
         timer.Start();         
      }

      static public string StripLastElement(string xpath)
      {
         return xpath.Substring(0, xpath.LastIndexOf('/'));
      }
      
      static public CameraNode GetCameraNode(string xpath)
      {
        return theDatabase.lookupNode(theDatabase.TreeView.Nodes, xpath);
      }

      static public int GetCameraCount()
      {
          return GetCameraCount(theDatabase.TreeView.Nodes);
      }

      /// <summary>
      /// Counts CameraNode leaves only; any node with children is treated as a folder and recursed
      /// into.
      /// </summary>
      static private int GetCameraCount(TreeNodeCollection nodes)
      {
        int count = 0;
        foreach (TreeNode node in nodes)
        {
            if (node.Nodes.Count > 0)
            {
                count += GetCameraCount(node.Nodes);
            }
            else if (node is CameraNode)
            {
                count++;
            }
        }
        return count;
      }


      /// <summary>
      /// Matches each path level against child Text and creates a FolderNode where none matches;
      /// node, when not null, is added at the end of the path. It returns the deepest folder that
      /// already existed before the call. For example, "A|B" with A present and B missing creates B
      /// and returns A. It returns null when the first level had to be created or the first level
      /// is an empty string.
      /// </summary>
      private TreeNode setPath(TreeNode node, TreeNodeCollection nodes, string[] path, int level)
      {

         if (level < path.Length && path[level].Length > 0)
         {
            foreach (TreeNode n in nodes)
            {
               if (n.Text == path[level])
               {
                  TreeNode lastVisited = setPath(node, n.Nodes, path, level + 1);
                  return (null == lastVisited) ? n : lastVisited;
               }
            }
            // Node not found --> add it, and go on
            TreeNode thisNode = new FolderNode(this, path[level]);
            thisNode.IsFolder = true;
            nodes.Add(thisNode);
            return setPath(node, thisNode.Nodes, path, level + 1);
         }
         else
         {
            if (null != node)
            {
               nodes.Add(node);
            }
         }

         return null;
      }

      /// <summary>
      /// Depth-first search that returns the first CameraNode whose path equals xpath exactly, or
      /// null.
      /// </summary>
      private CameraNode lookupNode(TreeNodeCollection nc, string xpath)
      {
         foreach (TreeNode n in nc)
         {
            CameraNode cn = n as CameraNode;
            if (cn != null && cn.m_xpath == xpath)
            {
               return cn;
            }
            else
            {
               CameraNode ln = lookupNode(n.Nodes, xpath);
               if (null != ln)
               {
                  return ln;
               }
            }
         }
         return null;
      }

      private TreeNode lookupGroup(string groupName)
      {
         // Always passes null as the node, so this only finds or creates the folder levels.
         return setPath(null, TreeView.Nodes, groupName.Split("|".ToCharArray()), 0);
      }

      /// <summary>
      /// index counts leaves in tree order and persists across recursion. Every viewed camera
      /// refreshes its image on each tick, but it requests a snapshot only when the low four bits
      /// of its index equal those of ticks. For example, the third leaf requests on ticks 3, 19, 35
      /// and so on, once every 1.6 s, staggered from its neighbours.
      /// </summary>
      private void updateSnapshots(TreeNodeCollection nodes, ref int index)
      {
         foreach (TreeNode node in nodes)
         {
            if (node.Nodes.Count > 0)
            {
               updateSnapshots(node.Nodes, ref index);
            }
            else
            {
               index = index + 1;
               
               CameraNode cameraNode = node as CameraNode;
               if (null != cameraNode && cameraNode.HasSubscribers())
               {
                  cameraNode.UpdateImage();
                  if ((index & 0x0f) == (ticks & 0x0f))
                  {
                     cameraNode.RequestSnapshot();
                  }
               }
            }
         }
      }

      private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
      {
         // Only the low four bits of ticks are compared, so the uint wrapping around keeps the
         // sixteen-tick rotation intact.
         ticks++;
         int index = 0;
         lock ( TreeView.tvlock )
         {
            updateSnapshots(TreeView.Nodes, ref index);
         }
      }

      /// <summary>
      /// Raised by the file client; Invoke runs Reload on the tree's thread and waits for it.
      /// </summary>
      void OnDBChangedByExternal(string filename)
      {
         TreeView.Invoke( new ReloadDelegate(Reload) );
      }

      void Database_DatabaseChanged(string xpath)
      {
         TreeView.Invoke(new ReloadDelegate(Reload));
      }

      static public string getIP(string url)
      {
         int ata = url.LastIndexOf("@");
         int col = url.LastIndexOf(":");
         string ip = url;

         if ((ata > -1) && (col > -1) && (col > ata))
         {
            ip = url.Substring(ata + 1, col - ata - 1);
         } else if (ata > -1)
         {
            ip = url.Substring(ata + 1);
         } else if (col > -1)
         {
            // IndexOf miniumum position = 7 ('http://A')
            if (col < 7)
            {
               // Skips the colon and the two slashes that follow it.
               ip = url.Substring(col + 3);
            } else
            {
               ip = url.Substring(0, col);
            }
         }

         return ip;
      }
   }

   /// <summary>
   /// Base for all tree nodes here, giving each one a reference to the Database that owns it.
   /// </summary>
   public class DatabaseNode : TreeNode
   {
      protected Database database;
      public DatabaseNode(Database owner, string name)
         : base(name)
      {
         database = owner;
      }
   }

   /// <summary>
   /// Folder level created on demand by setPath for each part of a group name.
   /// </summary>
   public class FolderNode : DatabaseNode
   {
      public FolderNode(Database db, string name)
         : base(db, name)
      {
         Icon = Appearance.GetImage("Icon_Folder.png");
      }
   }

   /// <summary>
   /// Leaf node for one camera. Its constructor derives ip and line and registers the node by
   /// global id and by IP_line; Dispose removes those entries.
   /// </summary>
   public class CameraNode : DatabaseNode
   {
      /// <summary>
      /// Holds only cameras with a nonzero global id.
      /// </summary>
      static Hashtable s_cameraNodes = new Hashtable();
      static Hashtable s_cameraNodesByIpLine = new Hashtable();
        /// <summary>
        /// The lock covers only reading the reference; callers enumerate or change the shared table
        /// outside it.
        /// </summary>
        public static Hashtable CameraNodes
        {
            get
            {
                lock (s_cameraNodes)
                {
                    return s_cameraNodes;
                }
            }
        }

        public static Hashtable CameraNodesByIpLine
        {
            get
            {
                lock (s_cameraNodesByIpLine)
                {
                    return s_cameraNodesByIpLine;
                }
            }
        }
      int vjMissedTimes;
      string ip;
      int m_globalCameraID = 0;
      public int GlobalCameraID
      {
          get
          {
              return m_globalCameraID;
          }
      }
      int line;
      public string m_xpath;
      public XmlNode Controller;
      public XmlNode Parameters;
      string url;
      HttpImageLoader snapshotProvider;

      public CameraNode(Database db, string xpath, string name, string globalCameraID)
         : base(db, name)
      {
         Icon = Appearance.GetImage("Icon_Camera.png");

         m_xpath = xpath;
         vjMissedTimes = 0;
         
         try
         {
             // A missing or non-numeric id falls back to 0, which keeps the node out of
             // s_cameraNodes.
             m_globalCameraID = Convert.ToInt32(globalCameraID, 10);
         } catch (Exception e)
         {
             m_globalCameraID = 0;
             Logger.Log("CameraNode","Error: "+e);            
         }

         // Retreive Ip-Address und Line No. from Database
         string dbUrl = database.UrlList[Database.StripLastElement(m_xpath)] as string;
         bool throwOut = false;

         // If the Uri constructor throws or yields an empty host, getIP parses dbUrl instead. A
         // null dbUrl makes both attempts throw, and ip ends up null.
         try
         {
            Uri theUrl = new Uri(dbUrl);
            ip = theUrl.Host;

            if (ip == "") {
                ip = dbUrl;
                throwOut = true;
            }

         } catch (Exception) {
             ip = dbUrl;
             throwOut = true;
         }
         
         if (throwOut) 
         {
             try {
                 ip = Database.getIP(dbUrl);
             }
             catch (Exception) { }
         }

         int equalsPos = xpath.LastIndexOf("=");
         int bracketPos = xpath.LastIndexOf("]");
         this.line = Convert.ToInt32(xpath.Substring(equalsPos + 2, bracketPos - 1 - equalsPos - 2), 10);
         // End.

         if (m_globalCameraID != 0)
         {
            lock (s_cameraNodes)
            {
               // A duplicate global id is logged, and the newer node replaces the earlier one.
               if (s_cameraNodes.Contains(m_globalCameraID))
               {
                  CameraNode previous = s_cameraNodes[m_globalCameraID] as CameraNode;
                  s_cameraNodes.Remove(m_globalCameraID);
                  Logger.Log("CameraNode", "Global camera-id not unique: " + previous.IP + "/" + previous.Line + " and " + IP + "/" + Line + " have id " + m_globalCameraID);
               }
               s_cameraNodes.Add(m_globalCameraID, this);
            }
         }
         lock (s_cameraNodesByIpLine)
         {
            string key = IP + "_" + Line;
            // A node with the same IP and line replaces the earlier entry without logging.
            if (s_cameraNodesByIpLine.Contains(key))
            {
               s_cameraNodesByIpLine.Remove(key);
            }
            s_cameraNodesByIpLine.Add(key, this);
         }
      }
        /// <summary>
        /// Removes whatever entry is stored under this node's id and key, even if a later node has
        /// replaced it.
        /// </summary>
        public void Dispose()
      {
         lock (s_cameraNodes)
         {
            if (s_cameraNodes.Contains(m_globalCameraID))
            {
               s_cameraNodes.Remove(m_globalCameraID);
            }
         }
         lock (s_cameraNodesByIpLine)
         {
            string key = IP + "_" + Line;
            if (s_cameraNodesByIpLine.Contains(key))
            {
               s_cameraNodesByIpLine.Remove(key);
            }
         }
      }

      public int Line
      {
          get { return line; }
      }

      public string IP
      {
          get { return ip; }
      }

      public int VJmissedTimes
      {
         get { return vjMissedTimes; }
         set { vjMissedTimes = value; }
      }

      /// <summary>
      /// Read from UrlList on first access and then cached; later changes to UrlList are not seen.
      /// </summary>
      public string Url
      {
         get
         {
            if (null == url)
            {
               url = database.UrlList[Database.StripLastElement(m_xpath)] as string;
            }
            return url;
         }
      }

      public string HttpUrl
      {
         get
         {
            if (url.StartsWith("http"))
            {
               return url;
            }
            else
            {
               int beginOfPath = url.IndexOf("://");
               if (beginOfPath > 0)
               {
                  return "http" + url.Substring(beginOfPath);
               }
               else
               {
                  return "http://" + url;
               }
            }
         }
      }

      public event EventHandler SnapshotChanged;
      /// <summary>
      /// updateSnapshots uses this to skip cameras that nobody is watching.
      /// </summary>
      public bool HasSubscribers()
      {
         return null != SnapshotChanged;
      }

      Image snapshot;
      public Image Snapshot
      {
         // Raises SnapshotChanged on every assignment, even when the value is null.
         set
         {
            snapshot = value;
            if (null != SnapshotChanged)
            {
               SnapshotChanged(this, EventArgs.Empty);
            }
         }
         get
         {
            return snapshot;
         }
      }

      /// <summary>
      /// Nothing is loaded while url is unset (Url never read) or when it starts with "h32"; the
      /// provider is created on first use.
      /// </summary>
      public void RequestSnapshot()
      {
         if (null != url && !url.StartsWith("h32"))
         {
            if (null == snapshotProvider)
            {
               createProvider();
            }
            snapshotProvider.LoadPicture();
         }
      }

      private void createProvider()
      {
         if ( line > 1 )
         {
            snapshotProvider = new HttpImageLoader(HttpUrl + "/snap.jpg?JpegCam=" + line);
         }
         else
         {
            snapshotProvider = new HttpImageLoader(HttpUrl + "/snap.jpg");
         }
         snapshotProvider.LoadPicture();
      }

      /// <summary>
      /// Compares image references, so Snapshot is assigned, and SnapshotChanged raised, only when
      /// the provider hands out a different image object.
      /// </summary>
      public void UpdateImage()
      {
         if (null == snapshotProvider)
         {
            return;
         }
         if (snapshot != snapshotProvider.GetImage())
         {
            Snapshot = snapshotProvider.GetImage();
         }
      }
   }
}
