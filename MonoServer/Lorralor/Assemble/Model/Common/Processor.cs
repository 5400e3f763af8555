/*
 * Holds one shared LogicItemQueue and LogicProcessor in static fields, which stay null until a
 * caller assigns them through the setters.
 */
using Lorralor.Assemble.Model.Connect;
using System.Net.Sockets;

namespace Lorralor.Assemble.Model.Common
{
  public static class Processor
  {
    private static LogicItemQueue logicQueue = null;
    public static LogicItemQueue LogicQueue { get { return logicQueue; } set { logicQueue = value; } }

    private static LogicProcessor logicProcessor = null;
    public static LogicProcessor LogicProcessor { get { return logicProcessor; } set { logicProcessor = value; } }
  }
}
