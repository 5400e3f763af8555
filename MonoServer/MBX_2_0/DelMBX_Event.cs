/*
 * Delegate type for handlers that receive one mailbox event object.
 */
namespace MBX_2_0
{
    public delegate void DLGMBX_EVT(MailboxEvent MBX_Evt_Obj);
}
