/*
 * Keeps the type and body of the last response for callers to inspect. DecodeResponse fills both
 * from a received frame through the inherited DecryptData. ResponseOk and ResponseFailed set only
 * the type and reset the body to empty. ProcessResponseOk reports whether the stored type is
 * DataReceivedOk.
 */
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Compatibility
{
  public class CommBaseResponse : CommBase
  {
    public CommBaseResponse()
      : base()
    {

    }

    public CommBaseResponse(byte missingByte, byte missingBytePos)
      : base(missingByte, missingBytePos)
    {
    }

    public MessageType ResponseType
    {
      get
      {
        return mResponseType;
      }
    }

    public byte[] ResponseValue
    {
      get
      {
        return mResponseValue;
      }
    }

    public virtual void ResponseFailed()
    {
      mResponseType = MessageType.DataReceivedFailed;
      mResponseValue = new byte[0];
    }

    public virtual void ResponseOk()
    {
      mResponseType = MessageType.DataReceivedOk;
      mResponseValue = new byte[0];
    }

    /// <summary>
    /// Overwrites both stored values. The frame's first byte becomes ResponseType.
    /// </summary>
    protected void DecodeResponse(byte[] receivedDataBytes)
    {
      mResponseValue = DecryptData(receivedDataBytes,
                                              out mResponseType);
    }

    public virtual bool ProcessResponseOk()
    {
      return (mResponseType == MessageType.DataReceivedOk);
    }


    private MessageType mResponseType;
    private byte[] mResponseValue;
  }
}
