using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.I2C
{
    /// <summary>
    /// An I2C bus device file (e.g. /dev/i2c-1) opened once through libnativei2c and shared by the
    /// ports connected to it; it is closed when its last port disconnects.
    /// </summary>
    public class I2CBus
    {
        /// <summary>
        /// One shared bus per device path. Connect and DisconnectPort both lock this dictionary, so
        /// a bus is never opened and closed at the same time.
        /// </summary>
        private static readonly Dictionary<string, I2CBus> buses = new Dictionary<string, I2CBus>();
        private readonly object transactionLock = new object();
        /// <summary>
        /// Counts the ports handed out by Connect and not yet disconnected. It is read and changed
        /// only under lock(buses).
        /// </summary>
        private int portCount;

        private I2CBus(string busPath, int busHandle)
        {
            BusPath = busPath;
            BusHandle = busHandle;
        }

        public string BusPath { get; private set; }

        public int BusHandle { get; private set; }

        public static II2CPort Connect(string busPath, int address)
        {
            lock (buses)
            {
                if (!buses.TryGetValue(busPath, out I2CBus bus))
                {
                    int handle = I2CNativeLib.OpenBus(busPath);
                    // On a negative handle nothing is stored, so the next Connect for this path
                    // tries to open the bus again.
                    if (handle < 0)
                    {
                        throw new IOException(string.Format("Error opening bus '{0}': {1}", busPath, Marshal.GetLastPInvokeError()));
                    }
                    bus = new I2CBus(busPath, handle);
                    buses[busPath] = bus;
                }
                bus.portCount++;
                return new I2CPort(bus, address);
            }
        }

        public void DisconnectPort()
        {
            lock (buses)
            {
                // For example, with two ports the first call leaves 1 and returns, and the second
                // removes the bus and closes its handle.
                if (--portCount > 0)
                {
                    return;
                }
                buses.Remove(BusPath);
                I2CNativeLib.CloseBus(BusHandle);
                BusHandle = 0;
            }
        }

        /// <summary>
        /// Keeps the bus to one port until EndTransaction.
        /// </summary>
        public void BeginTransaction()
        {
            // Monitor is reentrant for the owning thread. EndTransaction must run on the same
            // thread, or Monitor.Exit throws SynchronizationLockException.
            Monitor.Enter(transactionLock);
        }

        public void EndTransaction()
        {
            Monitor.Exit(transactionLock);
        }

        public unsafe int ReadBytes(int address, byte[] buffer, int pos, int length)
        {
            int count;
            // Pins the buffer for the native call. pos plus length must stay within the buffer,
            // since only a pointer is passed.
            fixed (byte* p = buffer)
            {
                count = I2CNativeLib.ReadBytes(BusHandle, address, p + pos, length);
            }
            if (count < 0)
            {
                throw new IOException(string.Format("Error reading from address '{0}': {1}", address, Marshal.GetLastPInvokeError()));
            }
            // Can be fewer than length. Only a negative count is an error.
            return count;
        }

        public unsafe void WriteBytes(int address, byte[] buffer, int pos, int length)
        {
            int count;
            fixed (byte* p = buffer)
            {
                count = I2CNativeLib.WriteBytes(BusHandle, address, p + pos, length);
            }
            if (count < 0)
            {
                throw new IOException(string.Format("Error writing to address '{0}': {1}", address, Marshal.GetLastPInvokeError()));
            }
        }
    }
}
