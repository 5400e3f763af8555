using System;

namespace MBX_2_0
{
    /// <summary>
    /// Adds no data to EventArgs.
    /// </summary>
    public class MailboxEventArgs : EventArgs
    {
    }
}
