/*
 * Binds one device address to an I2CBus so callers can read and write that device through the
 * II2CPort interface. Each transfer method first checks IsOpen and throws IOException when the bus
 * is gone, then passes its own address along with the call to the bus. Disconnect and Dispose both
 * call DisconnectPort and drop the bus reference. After that, IsOpen is false and every transfer
 * throws, so the port cannot be reused and a new one must come from Connect.
 */
using System;

namespace Lorralor.Assemble.Model.Communication.I2C
{
    public class I2CPort : II2CPort, IDisposable
    {
        private I2CBus _i2cBus;
        private int _address;
        /// <summary>
        /// Starts at 0, in which case Read makes only its first bus read and no retries.
        /// </summary>
        private int _readTimeout;

        /// <summary>
        /// Scratch space for DiscardInBuffer, sized to match its 16-byte chunks; the bytes read
        /// into it are never looked at.
        /// </summary>
        private byte[] dummyBuffer = new byte[16];

        public I2CPort(I2CBus i2cBus, int address)
        {
            this._i2cBus = i2cBus;
            this._address = address;
        }

        public string BusPath
        {
            get
            {
                if (this._i2cBus != null)
                    return this._i2cBus.BusPath;

                return string.Empty;
            }
        }

        public int Address
        {
            get
            {
                return _address;
            }
        }
        public int ReadTimeout
        {
            get
            {
                return _readTimeout;
            }

            set
            {
                this._readTimeout = value;
            }
        }

        public static II2CPort Connect(string busPath, int address)
        {
            return I2CBus.Connect(busPath, address);
        }

        public bool IsOpen
        {
            get
            {
                // A bus handle of 0 or below counts as closed, as does a bus already released by
                // Disconnect or Dispose.
                return (this._i2cBus != null && this._i2cBus.BusHandle > 0);
            }
        }
        public void BeginTransaction()
        {
            if (!this.IsOpen)
                throw new System.IO.IOException(string.Format("{0} Port not open.", this.Address));

            Console.WriteLine(string.Format("{0} Port BeginTransaction", this.Address));
            this._i2cBus.BeginTransaction();
        }

        public void EndTransaction()
        {
            if (!this.IsOpen)
                throw new System.IO.IOException(string.Format("{0} Port not open.", this.Address));

            Console.WriteLine(string.Format("{0} Port EndTransaction", this.Address));
            this._i2cBus.EndTransaction();
        }

        public void Write(byte[] sendBuffer, int pos, int length)
        {
            if (!this.IsOpen)
                throw new System.IO.IOException(string.Format("{0} Port not open.", this.Address));


            this._i2cBus.WriteBytes(this.Address, sendBuffer, pos, length);
        }

        public void DiscardInBuffer()
        {
            if (!this.IsOpen)
                throw new System.IO.IOException(string.Format("{0} Port not open.", this.Address));

            int countRead = 1;
            int countMax = 0;

            // Drains in 16-byte chunks until a read returns nothing or 10 reads have run, so at
            // most 160 bytes are dropped per call.
            while (this.IsOpen && countRead > 0 && countMax < 10)
            {
                countRead = this._i2cBus.ReadBytes(this.Address, this.dummyBuffer, 0, 16);
                countMax++;
            }

        }

        public int Read(byte[] buffer, int pos, int size)
        {
            if (!this.IsOpen)
                throw new System.IO.IOException(string.Format("{0} Port not open.", this.Address));

            DateTime readEnd = DateTime.Now.AddMilliseconds(this.ReadTimeout);

            int countRead = this._i2cBus.ReadBytes(this.Address, buffer, pos, size);

            // Each retry appends after the bytes already read: for size 8 with 3 bytes on the
            // first read, the next call asks for 5 bytes at pos + 3. It sleeps 10 ms between
            // tries, and the returned count can stay below size once the deadline passes.
            while (countRead < size && DateTime.Now < readEnd)
            {
                Console.WriteLine(string.Format("Device: {0} - Range: {0} - Missing {1} - Read {2} - Found {2}", this.Address, pos + countRead, size - countRead, countRead, readEnd));
                System.Threading.Thread.Sleep(10);
                countRead += this._i2cBus.ReadBytes(this.Address, buffer, pos + countRead, size - countRead);
            }

            return countRead;
        }

        public void Disconnect()
        {
            if (this.IsOpen)
            {
                Console.WriteLine(string.Format("{0} Port disconnect", this.Address));
                this._i2cBus.DisconnectPort();
                this._i2cBus = null;
            }
        }

        public void Finalyze()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Console.WriteLine(string.Format("{0} Port dispose", this.Address));
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the port and all managed resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Unlike Disconnect, this releases the bus even when its handle is not positive, and
            // the disposing flag does not change what happens.
            if (this._i2cBus != null)
            {
                Console.WriteLine(string.Format("{0} Port disconnect", this.Address));
                this._i2cBus.DisconnectPort();
                this._i2cBus = null;
            }
        }
    }
}
