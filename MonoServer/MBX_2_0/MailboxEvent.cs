namespace MBX_2_0
{
    /// <summary>
    /// Has no members, so an instance carries only its type.
    /// </summary>
    public class MailboxEvent
    {
    }
}
