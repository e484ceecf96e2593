/*
 * Wraps two native search sessions from netConfigUm.dll. VcaSearchSession searches a time range
 * using a configuration blob and reports time, progress and alarm state, and
 * VcaConfigSearchSession reports the configuration blobs found in a range. The caller fills the
 * public fields and calls Start; results come back through a callback whose seconds since 2000 are
 * converted to UTC DateTime. The session handle is cleared when the callback signals the end,
 * after which Stop does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace Britetec.VidosLite
{
	/// <summary>
	/// Url, Track, Config, StartTime, StopTime and Layer must be set before Start; Config must not
	/// be null.
	/// </summary>
	public class VcaSearchSession
	{
		public string Url;
		public int Track;
		public byte[] Config; 
		public DateTime StartTime;
		public DateTime StopTime;
		public int Layer;
        public delegate void SearchEvent (DateTime time, int progress, int alarmState);
		public SearchEvent Event;

        private IntPtr vp;
        private DateTime base2000 = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Kept in a field so the delegate stays alive while native code holds its pointer.
        /// </summary>
        private SearchCb searchCb;

        // we do not use DateTime as parameters becuase the would be in local time and not UTC.
		private void searchCallback (IntPtr p, uint time, int msec, int progress, int alarmState)
		{
			// For example, time = 60 with msec = 500 gives 2000-01-01 00:01:00.500 UTC.
			DateTime t = base2000.AddSeconds(time);
            t = t.AddMilliseconds(msec);
            if(this.Event != null) {
                this.Event(t, progress, alarmState);
            }
            // Progress 100 or a negative value ends the session, so the handle is dropped and Stop
            // and SetOption then do nothing.
            if(progress == 100 || progress < 0) {
                vp = IntPtr.Zero;
            }
        }

        public void Start()
        {
            // The configuration copy is freed as soon as VUPL_startSearch returns.
            IntPtr conData = Marshal.AllocHGlobal(this.Config.Length);
            Marshal.Copy(this.Config, 0, conData, this.Config.Length);

            searchCb = new SearchCb(this.searchCallback);
            // Times are passed as whole seconds since 2000, truncated; for example, 2000-01-02
            // 00:00 becomes 86400.
            vp = VUPL_startSearch(Url, Track, conData, Config.Length, (uint)(StartTime-base2000).TotalSeconds, (uint)(StopTime-base2000).TotalSeconds, 
                Layer, IntPtr.Zero, searchCb);
            Marshal.FreeHGlobal(conData);
        }

        public void Stop()
        {
            if(vp != IntPtr.Zero) {
                VUPL_stopSearch(vp);
            }
        }
        
        public int SetOption (string option, string value)
        {
            // Returns -1 when no session is running.
            if(vp == IntPtr.Zero) {
                return -1;
            }
            return VUPL_setOption(vp, option, value);
        }

        public string GetOption (string opt)
        {
            
            IntPtr p = Marshal.AllocHGlobal(4096);
            int rv = VUPL_getOption(vp, opt, p, 2048);
            string str = null;
            // A result of zero or less yields null.
            if( rv > 0 ) {
                str = Marshal.PtrToStringUni(p);
            }
            Marshal.FreeHGlobal(p);
            return str;
        }

        #region DLL stuff

        [DllImport("netConfigUm.dll")]
        private static extern IntPtr VUPL_startSearch (
            [MarshalAs(UnmanagedType.LPStr)]
            string url,
            Int32 track, IntPtr config, Int32 configLen,
            uint t0, uint t1,
            Int32 layer,
            IntPtr cbData,
            SearchCb cb);
        
        [DllImport("netConfigUm.dll")]
        private static extern void VUPL_stopSearch (IntPtr searchSession);

        [DllImport("netConfigUm.dll")]
        private static extern int VUPL_setOption (
            IntPtr searchSession, 
            [MarshalAs(UnmanagedType.LPStr)] 
            string option, 
            [MarshalAs(UnmanagedType.LPStr)] 
            string value);

        [DllImport("netConfigUm.dll")]
        private static extern int VUPL_getOption (IntPtr searchSession, [MarshalAs(UnmanagedType.LPStr)] string option, IntPtr buf, int bufSize);

        private delegate void SearchCb (IntPtr p, uint time, int msec, int progress, int alarmState);

        #endregion
    }
    
    /// <summary>
    /// A VcaConfigSearchSession represents a sequential gait of intervals
    /// with identical metadata configuration
    /// </summary>
    public class VcaConfigSearchSession
    {
        public string Url;
        public int Track;
        public DateTime StartTime;
        public DateTime StopTime;
        public delegate void ConfigEvent (DateTime time, byte[] config);
        public ConfigEvent Event;

        private IntPtr vp;
        private DateTime base2000 = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private ConfigSearchCb searchCb;
        
        // we do not use DateTime as parameters becuase the would be in local time and not UTC.
        private void searchCallback (IntPtr p, uint time, IntPtr cconfig, int len)
        {
            DateTime t = base2000.AddSeconds(time);
            byte[] config = null;
            if(cconfig != IntPtr.Zero) {
                config = new byte[len];
                Marshal.Copy(cconfig, config, 0, len);
            }
            if(this.Event != null) {
                this.Event(t, config);
            }
            // A time of 0 marks the end of the search and clears the handle.
            if(time == 0) {
                vp = IntPtr.Zero;
            }
        }

        public void Start()
        {
            searchCb = new ConfigSearchCb(this.searchCallback);
            // The callback delegate is stored in a field before the call so it outlives the native
            // session.
            vp = VUPL_startConfigSearch(Url, Track, (uint)(StartTime-base2000).TotalSeconds, (uint)(StopTime-base2000).TotalSeconds, IntPtr.Zero, searchCb);
        }

        public void Stop()
        {
            if(vp != IntPtr.Zero) {
                VUPL_stopConfigSearch(vp);
            }
        }
        
        #region DLL stuff

        [DllImport("netConfigUm.dll")]
        private static extern IntPtr VUPL_startConfigSearch (
            [MarshalAs(UnmanagedType.LPStr)]
            string url,
            Int32 track, uint t0, uint t1,
            IntPtr cbData, 
            ConfigSearchCb cb);
        
        [DllImport("netConfigUm.dll")]
        private static extern void VUPL_stopConfigSearch (IntPtr searchSession);
       
        private delegate void ConfigSearchCb (IntPtr p, uint time, IntPtr config, int len);

        #endregion
    }
}
