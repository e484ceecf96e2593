/*
 * Writes timestamped lines to one log file per day, using static state shared by the whole
 * process. Constructing a Logger stores the directory, prefix and file limit and opens today's
 * file. Until then Log does nothing, and when Log sees the day change it reopens a new dated file.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
namespace Britetec.Util {
 public class Logger {
  static StreamWriter writer = null;
  static object m_writerLock = new object();
  static DateTime lastTimeStamp;
  static string m_directory;
  static string m_prefix;
  static int    m_maxFiles;
  static string m_path = "";
  public static string Path { get { return m_path; } }
  public Logger(string directory, string prefix, int maxFiles) {
    m_directory = directory;
    m_prefix = prefix;
    m_maxFiles = maxFiles;
    init();
  }
  static void init() {
    try {
      if(writer!=null) {
        writer.Close();
      }
      cleanup(m_directory, m_prefix, m_maxFiles);
      // Naming files by yyyy-MM-dd makes the name order in cleanup match date order.
      m_path = m_directory + "/" + m_prefix + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
      FileStream f = new FileStream(m_path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
      writer = new StreamWriter(f);
      // OpenOrCreate keeps existing content but starts at the beginning, so seeking to the end
      // makes writes append.
      writer.BaseStream.Seek(0, SeekOrigin.End);
      FileInfo thisAppInfo = new System.IO.FileInfo(Application.ExecutablePath);
      lastTimeStamp = DateTime.Now;
      Log("init", "build " + Application.ProductVersion + " from " + thisAppInfo.CreationTime);
    } catch(Exception e) {
      MessageBox.Show(e.ToString(), "Error opening logfile", MessageBoxButtons.OK);
    }
  }
  static void cleanup(string dir, string prefix, int maxFiles) {
    if(!Directory.Exists(dir)) {
      Directory.CreateDirectory(dir);
    }
    string[] files = Directory.GetFiles(dir, prefix + "*.log");
    Array.Sort(files);
    // Counted before today's file is opened; with 7 files and maxFiles 5, the first two by name,
    // which are the oldest, are deleted.
    int toDelete = files.Length - maxFiles;
    foreach(string file in files) {
      if((--toDelete) >= 0) {
        File.Delete(file);
      }
    }
  }
  public static void Log(string context, string message) {
    if(writer!=null) {
      Monitor.Enter(m_writerLock);
      try {
        DateTime now = DateTime.Now;
        if(now.Day!=lastTimeStamp.Day) {
          // Monitor locks are re-entrant, so the Log call made inside init does not block on the
          // lock already held here.
          init();
        }
        lastTimeStamp = now;
        writer.Write("{0}: [{1}] {2} \r\n", now.ToString("u"), context, message);
        writer.Flush();
      } catch(Exception) {
      }
      Monitor.Exit(m_writerLock);
    }
  }
 }
}
