namespace Lorralor.Assemble.Model.Communication.I2C
{
    /// <summary>
    /// One device address on an I2C bus.
    /// </summary>
    public interface II2CPort
    {
        int Address { get; }

        bool IsOpen { get; }

        int ReadTimeout { get; set; }

        /// <summary>
        /// Pair each call with EndTransaction. The bus stays held by this port in between.
        /// </summary>
        void BeginTransaction();

        void EndTransaction();

        void Write(byte[] sendBuffer, int pos, int length);

        int Read(byte[] buffer, int pos, int size);

        void DiscardInBuffer();

        void Disconnect();
    }
}
