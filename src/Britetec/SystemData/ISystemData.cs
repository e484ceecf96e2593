/*
 * Declares a store of string values addressed by path, where callers read, write and remove
 * values, register callbacks per path, and request shared or exclusive leases on a path.
 */
using Britetec.SystemData;

namespace Britetec.SystemData
{
  public interface ISystemData
  {
    event DBChangedByExternalEvent dbChangedByExternal;

    //------------- subscriptions -------------
    void Subscribe(string path, Callback cb);
    void Unsubscribe(string path, Callback cb);

    //---------------- access -----------------
    string GetElement(string path);
    string GetElement(string path, ref bool ok);
    void SetElement(string path, string value);
    void RemoveElement(string path);

    //------------ client locking -------------
    LeaseState RequestLease(string path, bool exclusive);
  }

  /// <summary>
  /// Possible results of RequestLease for a path.
  /// </summary>
  public enum LeaseState
  {
    Free,
    Owner,
    Occupied
  }
}
