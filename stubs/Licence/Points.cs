// Stand-ins for the licence's point pool. The pool format and the point scheme are the maker's
// and can't be had: the pool here holds no points and merges none, and every schema needs a
// point, so the points check stays in force.
using System;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Points
{
    /// <summary>What the runtime tells about its licence; serialized field by field.</summary>
    public class PointsInformation
    {
        public byte Version;
        public string CID = string.Empty;
        public bool IsActivated;
        public long Points;

        public PointsInformation()
        {
        }

        public PointsInformation(bool fromPool)
        {
            if (fromPool)
                Points = new Pool().GetPoints();
        }

        public void SetVersion(int version)
        {
            Version = (byte)version;
        }

        /// <summary>Reporting to the maker's service is not possible here: only logged.</summary>
        public void SendInformation()
        {
            LogMfc.Debug("Points information: " + Points + " points, activated: " + IsActivated);
        }
    }

    public class PointsSummary
    {
        public ulong TotalPoints;
    }

    public static class Calculator
    {
        public static void GetTotalPoints(PointsSummary summary, object schema)
        {
            summary.TotalPoints = schema == null ? 0UL : 1UL;
        }
    }

    public abstract class PoolBase
    {
        public abstract long GetPoints();
    }

    public class Pool : PoolBase
    {
        public override long GetPoints()
        {
            return 0;
        }
    }

    public static class Pools
    {
        public static void MergeSdPoolWithTime(byte[] pool, TimeSpan validity)
        {
            throw new NotSupportedException("Point pools can't be verified here; no points merged.");
        }
    }
}
