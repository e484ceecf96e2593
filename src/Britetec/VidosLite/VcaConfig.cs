/*
 * A Windows Forms control that fronts a native configuration editor from netConfigUm.dll, held
 * through the vp handle. CreateVcaConfig builds the native instance with four callbacks, and the
 * native side then calls back to request repaints and to report alarms, tag data and connection
 * state, which the control raises as .NET events. The detector mode, display mode and level are
 * always sent together through vp_setMode, so each property setter resends all three. Painting,
 * input messages, size changes, the background image and configuration bytes are passed to the
 * native instance, and Dispose terminates it and frees the GCHandle.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Britetec.VidosLite
{
	public class VcaConfig : System.Windows.Forms.UserControl
    {
		private System.ComponentModel.Container components = null;
        /// <summary>
        /// Native instance handle; IntPtr.Zero means vp_init failed or Dispose has already
        /// terminated it.
        /// </summary>
        private IntPtr vp = IntPtr.Zero;
        private GCHandle self;
        /// <summary>
        /// The four callback delegates are kept in fields so the garbage collector cannot collect
        /// them while native code still holds their function pointers.
        /// </summary>
        private VcaConfig.invalidateCb invCb;
        private VcaConfig.alarmCb alCb;
        private VcaConfig.TagCb tagCb;
        private VcaConfig.ConStateCb conStateCb;
        /// <summary>
        /// Written only by handleConnectionState, so it reflects the last state the native side
        /// reported.
        /// </summary>
        private ConnectionStates connectionState;
        private DetectorModes detectorMode;
        /// <summary>
        /// Bitmask of DisplayModes flags, kept as int because the enum is private while the
        /// property is public.
        /// </summary>
        private int displayMode;
        private int level = 0;
        /// <summary>
        /// UTC epoch for native timestamps, which are counted in seconds from this instant.
        /// </summary>
        private DateTime base2000 = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public string Url;
        public ConfigTagEvent ConfigTagChanged;
        public AlarmStateEvent AlarmStateChanged;
        public ConnectionStateEvent ConnectionStateChanged;

        #region Public stuff

        /// <summary>
        /// Private so that callers go through CreateVcaConfig, which turns a failed native init
        /// into a null result.
        /// </summary>
        private VcaConfig(uint viprocId, uint pluginId, string lang)
        {
            InitializeComponent();
            // With ResizeRedraw the whole control repaints on resize, and with UserPaint OnPaint
            // does all drawing through vp_draw.
            this.SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            
            invCb = new invalidateCb(this.handleInvalidate);
            alCb = new alarmCb(this.handleAlarm);
            tagCb = new TagCb(this.handleTag);
            conStateCb = new ConStateCb(this.handleConnectionState);

            // A GCHandle to this control is passed as callback data; the handlers below ignore the
            // p argument that comes back. It is freed when vp_init fails, or after vp_terminate.
            self = GCHandle.Alloc(this);
            // The native instance gets the control's current location and size as its initial
            // area.
            vp = vp_init(
                (IntPtr)self,
                viprocId,
                pluginId,
                lang,
                this.Location.X, this.Location.Y, this.Size.Width, this.Size.Height,
                invCb, alCb, tagCb, conStateCb);
            if( vp == IntPtr.Zero  ) {
                self.Free();
                return;
            }
            // Defaults: Object detection, display flags VCD | DetectorAreas = 0xFF | 0x0200 =
            // 0x02FF, and level 0.
            detectorMode = DetectorModes.Object;
            displayMode = (int)(DisplayModes.VCD | DisplayModes.DetectorAreas);
            vp_setMode(vp, detectorMode, displayMode, level);
            // Subscribed only after a successful init, so size changes reach vp_setSize only with
            // a live handle.
            this.SizeChanged += new System.EventHandler(this.VcaConfig_SizeChanged);
        }
        
        /// <summary>
        /// Returns null when vp_init returned zero.
        /// </summary>
        public static VcaConfig CreateVcaConfig (uint viprocId, uint pluginId, string lang)
        {
            VcaConfig vc = new VcaConfig(viprocId, pluginId, lang);
            if(vc.vp == IntPtr.Zero) {
                return null;
            }
            return vc;
        }

        /// <summary>
        /// Queries index 0, 1, 2, … until VUPL_querySearchMethod returns nonzero, reading each name
        /// as a UTF-16 string (40 bytes hold 20 characters) and its id as a 32-bit int;
        /// Hashtable.Add throws if two methods share a name.
        /// </summary>
        public static Hashtable GetSupportedSearchMethods (uint pluginId)
        {
            Hashtable methods = new Hashtable();
            IntPtr methodName = Marshal.AllocHGlobal(40);
            IntPtr modId = Marshal.AllocHGlobal(4);
            for (int i = 0; 0 == VUPL_querySearchMethod(i, pluginId, methodName, 20, modId); i++ ) {
                string name = Marshal.PtrToStringUni(methodName);
                uint id = (uint)Marshal.ReadInt32(modId);
                methods.Add(name, id);
            }
            Marshal.FreeHGlobal(methodName);
            Marshal.FreeHGlobal(modId);
            return methods;
        }

        /// <summary>
        /// vp is cleared before vp_terminate, so a second Dispose skips the native teardown, and
        /// the GCHandle is freed only after termination, once native code no longer holds it.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( vp != IntPtr.Zero ) {
                IntPtr vp2 = vp;
                vp = IntPtr.Zero;
                vp_terminate(vp2);
                self.Free();
            }

			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion Public stuff

        public ConnectionStates ConnectionState {
            get { return connectionState; }
        }

        /// <summary>
        /// Each setter stores its value and resends all three mode values.
        /// </summary>
        public DetectorModes DetectorMode {
            get { return detectorMode; }
            set {
                detectorMode = value;
                vp_setMode(vp, detectorMode, displayMode, level);
            }
        }

        public int DisplayMode {
            get { return displayMode; }
            set {
                displayMode = value;
                vp_setMode(vp, detectorMode, displayMode, level);
            }
        }

        public int Level {
            get { return level; }
            set {
                level = value;
                vp_setMode(vp, detectorMode, displayMode, level);
            }
        }

        /// <summary>
        /// Returns the native result code unchanged.
        /// </summary>
        public int SetOption(string opt, string val)
        {
            return vp_setOption(vp, opt, val);
        }

        /// <summary>
        /// The native side fills a 2048-byte buffer that is read as a Unicode string; a result of
        /// zero or less yields null.
        /// </summary>
        public string GetOption (string opt)
        {
            IntPtr p = Marshal.AllocHGlobal(2048);
            int rv = vp_getOption(vp, opt, p, 2048);
            string str = null;
            if( rv > 0 ) {
                str = Marshal.PtrToStringUni(p);
            }
            Marshal.FreeHGlobal(p);
            return str;
        }
        
        /// <summary>
        /// Getter: with isWrite = 0 the native side writes up to 4104 bytes and returns the count,
        /// which sizes the returned array. Setter: the bytes are copied to unmanaged memory and
        /// written with isWrite = 1 and isUpdate = 0.
        /// </summary>
        public byte[] Configuration {
            get {
                IntPtr p = Marshal.AllocHGlobal(4104);
                int size = vp_updateConfiguration(vp, p, 4104, 0,0);
                byte[] conf = new byte[size];
                Marshal.Copy(p,conf,0,size);
                Marshal.FreeHGlobal(p);
                return conf;
            }
            set {
                IntPtr p = Marshal.AllocHGlobal(value.Length);
                Marshal.Copy(value, 0, p, value.Length);
                vp_updateConfiguration(vp, p, value.Length, 1, 0);
                Marshal.FreeHGlobal(p);
            }
        }

        /// <summary>
        /// Same write path as the Configuration setter, but with isUpdate = 1.
        /// </summary>
        public void SetConfigTags (byte[] value)
        {
            IntPtr p = Marshal.AllocHGlobal(value.Length);
            Marshal.Copy(value, 0, p, value.Length);
			vp_updateConfiguration(vp, p, value.Length, 1, 1);
            Marshal.FreeHGlobal(p);
        }

        /// <summary>
        /// Throws NullReferenceException when the native instance does not exist; Url is recorded
        /// before the connect call.
        /// </summary>
        public void Connect (string url, int line)
        {
            if(vp == IntPtr.Zero) {
                throw new System.NullReferenceException();
            }
            Url = url;
            vp_connectVca(vp, url, line);
        }

        public void Disconnect()
        {
            Url = null;
            vp_connectVca(vp, null, 0);
        }

        #region BackgroundImage stuff

		public override Image BackgroundImage
		{
			get
			{
				return base.BackgroundImage;
			}
			set
			{
				base.BackgroundImage = value;
				// The value is cast to Bitmap, so a non-Bitmap Image throws InvalidCastException;
				// null clears the base image without contacting the native side.
				Bitmap b = (Bitmap)value;
				if( b != null ) {
					switch( b.PixelFormat ) {
						// Indexed images are redrawn into a 32bpp ARGB copy of the same size, for
						// example an 8bpp 640×480 image becomes a 640×480 ARGB bitmap, so the
						// native side receives direct pixel values rather than palette indices.
						case System.Drawing.Imaging.PixelFormat.Format1bppIndexed:
						case System.Drawing.Imaging.PixelFormat.Format4bppIndexed:
						case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
							b = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
							Graphics g = Graphics.FromImage(b);
							g.DrawImage(value, 0,0, b.Width, b.Height);
							g.Dispose();
							break;
						default:
							break;
					}
				}
				if( b != null ) {
					// The bits are locked read-only in the bitmap's own format, and Scan0 stays
					// valid only until UnlockBits right after vp_setBgImage returns.
					System.Drawing.Imaging.BitmapData data = 
						b.LockBits(new Rectangle(0,0, b.Width, b.Height),
							System.Drawing.Imaging.ImageLockMode.ReadOnly,
							b.PixelFormat);
					vp_setBgImage(vp, data.Width, data.Height, data.Stride, data.PixelFormat, data.Scan0);
					b.UnlockBits(data);
					// Only the temporary ARGB copy is disposed; the original stays with the base
					// class.
					if( b != value ) {
						b.Dispose();
					}
				}
				// Repaints so the new background shows.
				Invalidate();
			}
		}

        /// <summary>
        /// Erasing is skipped because vp_draw covers the whole area; an erase first would cause
        /// flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // no erase - we want to paint the whole control
        }

		/// <summary>
		/// Only the clip rectangle is redrawn, drawn by native code straight onto the window
		/// handle.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			vp_draw(vp, this.Handle, 
				e.ClipRectangle.Left, e.ClipRectangle.Top, e.ClipRectangle.Width, e.ClipRectangle.Height);
		}

        #endregion BackgroundImage stuff

        #region Wrapper: CALLBACKS

        /// <summary>
        /// A native repaint request becomes an Invalidate of the rectangle at x, y with size dx ×
        /// dy.
        /// </summary>
        private void handleInvalidate ( IntPtr p, int x, int y, int dx, int dy)
        {
            Invalidate(new Rectangle(x, y, dx, dy));
        }

        public delegate void AlarmStateEvent (DateTime time, int flags, int states);

        /// <summary>
        /// Native time is whole seconds from base2000 in time1 plus milliseconds in time2.
        /// </summary>
        private void handleAlarm (IntPtr p, uint time1, uint time2, int flags, int states)
        {
            if(AlarmStateChanged != null) {
                // For example, time1 = 3600 and time2 = 250 give 2000-01-01 01:00:00.250 UTC.
                AlarmStateChanged(base2000.AddSeconds(time1).AddMilliseconds(time2), flags, states);
            }
        }

        public delegate void ConfigTagEvent (byte[] tags);

        /// <summary>
        /// The len bytes are copied into a managed array only when a handler is attached.
        /// </summary>
        private void handleTag (IntPtr p, IntPtr data, int len) 
        {
            if(ConfigTagChanged != null) {
                byte[] tag = new byte[len];
                Marshal.Copy(data, tag, 0, len);
                ConfigTagChanged(tag);
            }
        }

        public delegate void ConnectionStateEvent(ConnectionStates state);
        
        /// <summary>
        /// The state is stored before the event is raised, so ConnectionState already matches
        /// inside handlers.
        /// </summary>
        private void handleConnectionState(IntPtr p, ConnectionStates state)
        {
            connectionState = state;
            if(ConnectionStateChanged != null)  {
                ConnectionStateChanged(state);
            }
        }

        #endregion

        #region Wrapper: MESSAGE HANDLER

        /// <summary>
        /// Key, char, mouse-move and left-button messages go to the native side and then to base
        /// handling. Right-button, command and mouse-leave messages go only to the native side and
        /// are kept from the base class.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch( m.Msg ) {
                case WM.WM_KEYDOWN:
                case WM.WM_CHAR:
                case WM.WM_MOUSEMOVE:
                case WM.WM_LBUTTONDOWN:
                case WM.WM_LBUTTONUP:
                case WM.WM_LBUTTONDBLCLK:
            		vp_handleEvent(vp, m.Msg, (int)m.WParam, (int)m.LParam);
            		break;
                case WM.WM_COMMAND:
                case WM.WM_RBUTTONDOWN:
                case WM.WM_RBUTTONUP:
                case WM.WM_RBUTTONDBLCLK:
                case WM.WM_MOUSELEAVE:
            		vp_handleEvent(vp, m.Msg, (int)m.WParam, (int)m.LParam);
            		return; // do not pass message to base
            	default:
            		break;
            }
			base.WndProc (ref m);
        }

        private void VcaConfig_SizeChanged(object sender, System.EventArgs e)
        {
            // Keeps the native drawing area equal to the control's client size.
            vp_setSize(vp, this.Width, this.Height);
        }
        #endregion Wrapper: message handler

        /// <summary>
        /// Standard Win32 message identifiers matched in WndProc.
        /// </summary>
        private class WM
        {
            public const int WM_KEYDOWN = 0x0100;
			public const int WM_CHAR = 0x0102;
            public const int WM_COMMAND = 0x0111;
            public const int WM_MOUSEMOVE = 0x200;
            public const int WM_LBUTTONDOWN = 0x201;
            public const int WM_LBUTTONUP = 0x202;
            public const int WM_LBUTTONDBLCLK = 0x203;
            public const int WM_RBUTTONDOWN = 0x204;
            public const int WM_RBUTTONUP = 0x205;
            public const int WM_RBUTTONDBLCLK = 0x206;
            public const int WM_MOUSELEAVE = 0x02A3;
        }

        #region DLL Stuff

        /// <summary>
        /// Returns IntPtr.Zero on failure, which the constructor checks; lang is marshalled as an
        /// ANSI string.
        /// </summary>
        [DllImport("netConfigUm.dll")]
        private static extern IntPtr vp_init(
            IntPtr cbData,
            uint viprocId, uint pluginId, // codec info
            [MarshalAs(UnmanagedType.LPStr)]
            string lang,   // language ("DE", "EN")
            Int32 x, Int32 y, Int32 dx, Int32 dy, // area
            invalidateCb cb1, // repaint requested
            alarmCb cb2, // alarm state changed
            TagCb cb3, // configuration tags
            ConStateCb cb4 // connection state changed
        );
        [DllImport("netConfigUm.dll")]
        private static extern void vp_terminate (IntPtr vp);

        [DllImport("netConfigUm.dll")]
        private static extern void vp_draw (IntPtr vp, IntPtr hwnd, int x, int y, int dx, int dy);
        [DllImport("netConfigUm.dll")]
        private static extern void vp_setBgImage (IntPtr vp, int width, int height, int stride, PixelFormat fmt, IntPtr data);
        [DllImport("netConfigUm.dll")]
        private static extern void vp_setMode (IntPtr vp, DetectorModes mode, int flags, int level);
        [DllImport("netConfigUm.dll")]
        private static extern void vp_handleEvent (IntPtr vp, int winEvent, int wparam, int lparam);
        [DllImport("netConfigUm.dll")]
        private static extern void vp_setSize (IntPtr vp, int dx, int dy);
        /// <summary>
        /// isWrite and isUpdate are 0/1 flags, combined by Configuration and SetConfigTags.
        /// </summary>
        [DllImport("netConfigUm.dll")]
        private static extern int vp_updateConfiguration(IntPtr vp, IntPtr data, int len, int isWrite, int isUpdate);
        [DllImport("netConfigUm.dll")]
        private static extern void vp_connectVca (IntPtr vp, [MarshalAs(UnmanagedType.LPStr)] string url, int line);

        [DllImport("netConfigUm.dll")]
        private static extern int vp_setOption (IntPtr vp, [MarshalAs(UnmanagedType.LPStr)] string option, [MarshalAs(UnmanagedType.LPStr)] string value);
        [DllImport("netConfigUm.dll")]
        private static extern int vp_getOption (IntPtr vp, [MarshalAs(UnmanagedType.LPStr)] string option, IntPtr buf, int bufSize);

        [DllImport("netConfigUm.dll")]
        public static extern int VUPL_querySearchMethod (int index, uint viprocId, IntPtr name, int nameMax, IntPtr pluginId);
        
		#endregion DLL Stuff

        public enum AlgorithmId : uint {
            None = 0,
            BlockMotionDetector = 0x00000002,
            BlockMotionPlus = 0xB0E80004,
            SafeSens100 = 0x00010001,
            SafeSens200 = 0x00020001,
            SafeSens300 = 0x00030001,
            SafeSens350 = 0x00060001
        }
        public enum ConnectionStates {
			Offline, Connecting, Online, Failed
        }

        public enum Option {
            HelpPath = 1
        }

        public enum DetectorModes {
            None, BlockMotion, Object, Tamper
        }

        /// <summary>
        /// VCD = 0xFF spans the low byte holding Objects, BoundingBoxes and DetectEvents, and
        /// Configuration = 0xFF00 spans the high byte holding ActiveCells, DetectorAreas and
        /// DetectorDirections.
        /// </summary>
        [Flags]
        enum DisplayModes {
            None = 0,
            VCD = 0xFF,
            Objects = 1,
            BoundingBoxes = 2,
            DetectEvents = 4,
            Configuration = 0xFF00,
            ActiveCells   =  0x0100,
            DetectorAreas =  0x0200,
            DetectorDirections = 0x0400,
        }
        #region Internal Stuff

		/// <summary>
		/// In every callback, p is the cbData pointer given to vp_init, here the GCHandle of the
		/// control.
		/// </summary>
		private delegate void invalidateCb (IntPtr p, int x, int y, int dx, int dy);
		private delegate void alarmCb (IntPtr p, uint time1, uint time2, int flags, int states);
        private delegate void TagCb (IntPtr p, IntPtr data, int len);
        private delegate void ConStateCb (IntPtr p, ConnectionStates conState);

		#endregion
    }
}
