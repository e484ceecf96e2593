/*
 * Prints and logs the time elapsed since the previous measure point, numbering each call. The
 * first call measures from when the class's static fields were initialized.
 */
using System;
namespace Britetec.Util {
 public class TimeMeassurement {
  private static DateTime s_prev = DateTime.Now;
  private static DateTime s_now = DateTime.Now;
  private static int s_measurePoint = 0;
  public static void SetTimeMeasurePoint(string class_, string function, string info) {
    s_prev = s_now;
    s_now = System.DateTime.Now;
    TimeSpan delta = s_now - s_prev;
    string s = "TimeMeasurePoint (" + s_measurePoint++ + "): " +
      class_ + "->" + function + ": " + info + " Now: " + s_now.ToString() + ","
             + s_now.Millisecond + " Span (ms): " + delta.TotalMilliseconds;
    Console.WriteLine("\t" + s);
    // Reaches the log file only once a Logger has been constructed.
    Logger.Log("MainForm", s);
  }
 }
}
