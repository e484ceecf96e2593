using System;
using Britetec.Forms;
using System.Timers;
using System.Collections;
using Britetec.Network;

namespace Britetec.VidosLite
{
	/// <summary>
	/// pings Device-IPs in systems-TreeView, to see if systems are switched on
	/// </summary>
	public class TreeViewChecker
	{
		private Timer timer;
		private TreeView myTreeView;
		private Hashtable devices;
		private ArrayList deviceIPs;
		private const int maxRetries = 3;
        private delegate void getDevicesSyncDelegate(Britetec.Forms.TreeNodeCollection nodes);
        private delegate void setIconSyncDelegate(Britetec.Network.Ping ping);
		
		/// <summary>
		/// TreeViewChecker constructor
		/// </summary>
		/// <param name="_treeView">TreeView to be checked</param>
		public TreeViewChecker(TreeView _treeView)
		{
			myTreeView= _treeView;
			devices = new Hashtable();
			deviceIPs = new ArrayList();

			// Create the timer and set it to 1 second intervals
			timer = new System.Timers.Timer(1000);
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
			// Single-shot timer, turned back on only when a pass ends, failed or not. A slow pass
			// therefore never overlaps the next one, and passes are spaced at least 1 s apart.
			timer.AutoReset = false;
			timer.Enabled = true;
		}
		
		// Timer-function for main cicle (wait-get-ping-icon ...)
		private void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			timer.Enabled = false;
			try
			{
				getDevices(myTreeView.Nodes);
				for(int i=0; i< deviceIPs.Count; i++)
				{
					doPing(deviceIPs[i] as string);
				}
			}
			finally
			{
				timer.Enabled = true;
			}
		}

		// gets all camera-nodes from TreeView-root
		private void getDevices (TreeNodeCollection nodes)
		{
			object[] arg = new object[1];
			arg[0] = nodes;
			//doing something with GUI-Interface and several Threads ... =>(
			myTreeView.Invoke(new getDevicesSyncDelegate(this.getDevicesSync), arg);
		}

		private void getDevicesSync(TreeNodeCollection nodes)
		{
			// Both lists are rebuilt on each pass, so removed cameras disappear and nodes sharing
			// an IP are pinged once.
			devices.Clear();
			deviceIPs.Clear();

			for (int i = 0; i < nodes.Count; i++)
			{
				if (nodes.Item(i) as FolderNode != null)
				{
					checkSubNodes(nodes.Item(i)as FolderNode);
				}
				else if (nodes.Item(i) as CameraNode != null)
				{
					addNode(nodes.Item(i) as CameraNode);
				}
			}
		}

		// gets sub-FolderNodes and CameraNodes from given root
		private void checkSubNodes(FolderNode folder)
		{
			for (int i = 0; i < folder.Nodes.Count; i++)
			{
				if(folder.Nodes.Item(i) as FolderNode != null)
				{
					checkSubNodes(folder.Nodes.Item(i) as FolderNode);
				}
				else if(folder.Nodes.Item(i) as CameraNode != null)
				{
					addNode(folder.Nodes.Item(i) as CameraNode);
				}
			}
		}

		// adds CameraNode to Hashtable with index of IP to find all nodes of one device
		private void addNode(CameraNode cn)
		{
			// A camera whose device has no url has no IP (null) and is not pinged.
			if(cn.IP == null)
			{
				return;
			}
			if(devices.Contains(cn.IP))
			{
				(devices[cn.IP] as ArrayList).Add(cn);
			}
			else
			{
				ArrayList onenode = new ArrayList();
				onenode.Add(cn);
				devices.Add(cn.IP, onenode);
				deviceIPs.Add(cn.IP);
			}
		}

		// pings the given IP and then calls setIcon
		private void doPing(string ip)
		{
			// Nodes with an empty IP are skipped.
			if (ip != "")
			{
				Ping p = new Ping();
				p.Host = ip;
				p.PingHost();
				setIcon(p);
			}
		}

		private void setIcon(Britetec.Network.Ping ping)
		{
			object[] arg = new object[1];
			arg[0] = ping;
            //doing something with GUI-Interface and several Threads ... =>(
			myTreeView.Invoke(new setIconSyncDelegate(this.setIconSync), arg);
		}

		// adds overlay-icon if device not available and deletes it vise versa
		private void setIconSync(Britetec.Network.Ping ping)
		{
			if(ping.HostAvailable)
			{
				if(devices.Contains(ping.Host))
				{
					for (int i =0; i< (devices[ping.Host] as ArrayList).Count; i++)
					{
						if((devices[ping.Host] as ArrayList)[i] is CameraNode)
						{	
							((devices[ping.Host] as ArrayList)[i] as CameraNode).VJmissedTimes = 0;
							if(((devices[ping.Host] as ArrayList)[i] as CameraNode).OverlayIcon != null)
							{
								((devices[ping.Host] as ArrayList)[i] as CameraNode).OverlayIcon = null;
							}

						}
					}
				}
			}
			else
			{
				if(devices.Contains(ping.Host))
				{
					for (int i =0; i< (devices[ping.Host] as ArrayList).Count; i++)
					{
						if((devices[ping.Host] as ArrayList)[i] is CameraNode)
						{	
							// The count stops at maxRetries. The defect overlay appears only after
							// 3 missed pings in a row, and one successful ping clears it.
							if(((devices[ping.Host] as ArrayList)[i] as CameraNode).VJmissedTimes < maxRetries)
							{
								((devices[ping.Host] as ArrayList)[i] as CameraNode).VJmissedTimes += 1;
							}

							if(((devices[ping.Host] as ArrayList)[i] as CameraNode).VJmissedTimes == maxRetries
								&&  ((devices[ping.Host] as ArrayList)[i] as CameraNode).OverlayIcon 
								!= Appearance.GetImage("Attribut_defekt.png"))
							{
								((devices[ping.Host] as ArrayList)[i] as CameraNode).OverlayIcon = Appearance.GetImage("Attribut_defekt.png");
							}

						}
					}
				}
			}
		}
		
	}
}
