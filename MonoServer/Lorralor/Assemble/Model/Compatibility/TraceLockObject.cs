using System;
using System.Threading;

namespace Lorralor.Assemble.Model.Compatibility
{
  /// <summary>
  /// A named lock object; TakeLock holds it until the returned object is disposed.
  /// </summary>
  public class TraceLockObject
  {
    public string Name { get; set; }

    public TraceLockObject(string name)
    {
      Name = name;
    }

    public void Enter()
    {
      // Locks on this instance, so Enter, Exit and TakeLock share one monitor, and one thread may
      // nest them.
      Monitor.Enter(this);
    }

    public void Exit()
    {
      Monitor.Exit(this);
    }

    /// <summary>
    /// Dispose the result on the thread that called TakeLock.
    /// </summary>
    public IDisposable TakeLock(object owner)
    {
      MonitorExt.Enter2(this, owner);
      return new Releaser(this, owner);
    }

    private sealed class Releaser : IDisposable
    {
      private TraceLockObject _lock;
      private readonly object _owner;

      public Releaser(TraceLockObject lockObject, object owner)
      {
        _lock = lockObject;
        _owner = owner;
      }

      public void Dispose()
      {
        // A second Dispose does nothing, so the lock is released once per TakeLock.
        if (_lock == null) return;
        MonitorExt.Exit2(_lock, _owner);
        _lock = null;
      }
    }
  }
}
