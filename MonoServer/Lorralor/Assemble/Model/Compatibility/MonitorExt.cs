using System.Threading;

namespace Lorralor.Assemble.Model.Compatibility
{
  /// <summary>
  /// Monitor calls of the model; the 2-forms name the object (port, schema) the lock is taken for.
  /// </summary>
  public static class MonitorExt
  {
    public static void Enter(object lockObject)
    {
      Monitor.Enter(lockObject);
    }

    public static void Exit(object lockObject)
    {
      Monitor.Exit(lockObject);
    }

    public static void Enter2(object lockObject, object owner)
    {
      Monitor.Enter(lockObject);
    }

    public static void Exit2(object lockObject, object owner)
    {
      Monitor.Exit(lockObject);
    }

    public static bool TryEnter(object lockObject, int millisecondsTimeout)
    {
      return Monitor.TryEnter(lockObject, millisecondsTimeout);
    }
  }
}
