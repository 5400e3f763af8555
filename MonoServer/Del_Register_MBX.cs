/*
 * Delegate type for a callback that takes a mailbox direction and a mailbox parameter object.
 */
using MBX_2_0;

internal delegate void   Del_Register_MBX(MbxEnumerations.enmDirection Dir, MailboxParameter MBx_Para_Obj);
