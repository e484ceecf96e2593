/*
 * Declares a delegate type that takes no arguments and returns nothing.
 */
namespace Britetec.VidosLite
{
  public delegate void DBReloadEvent();
}
