/*
 * Wraps a Tiny Encryption Algorithm cipher built from two resource strings and frames message
 * payloads as one type byte plus a body. The constructor decodes the key and a second byte array,
 * overwrites one byte of that array, then creates the cipher. Every encrypt and decrypt helper
 * shares the cipher and that array. Bodies longer than seven bytes go through the cipher, and
 * shorter ones are copied unchanged. A protocol version is tracked separately and kept within 1 to
 * _MaxVersion.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Compatibility
{
  public class CommBase
  {
    public CommBase()
        : this(21, 3)
    {
    }
    public CommBase(byte missingByte, byte missingBytePos)
    {
      string MISSINGfnk = GetStringFromNoneBase64String(MISSING);
      string KEYfnk = GetStringFromNoneBase64String(KEY);

      // IsValidBase64String returns true here, so the else branch decodes both resources with
      // FromBase64.
      if (!IsValidBase64String(mMissingValue))
      {
        mMissingValue = GetByteValue(MISSINGfnk);
        mTEAKey = GetByteValue(KEYfnk);
      }
      else
      {
        mMissingValue = MISSING.FromBase64();
        mTEAKey = KEY.FromBase64();
      }

      // missingBytePos is 1-based: with the defaults (21, 3), index 2 becomes 21, and a position
      // of 0 throws IndexOutOfRangeException.
      mMissingValue[missingBytePos - 1] = missingByte;
      myTEA1 = new Microsoft.SPOT.Cryptography.Key_TinyEncryptionAlgorithm(mTEAKey);
    }

    private static readonly string MISSING = Properties.Resources.BinaryResource1;

    private static readonly string KEY = Properties.Resources.BinaryResource2;

    protected uint mUseVersion;
    public uint UseVersion
    {
      get { return mUseVersion; }
    }

    protected const uint _MaxVersion = 2;

    protected bool mTrace = false;
    public bool Trace
    {
      get { return mTrace; }
      set { mTrace = value; }
    }

    protected void ClrUseVersion()
    {
      mUseVersion = 0;
    }

    /// <summary>
    /// Returns false and leaves mUseVersion unchanged for 0 or anything above 2, so 1 stores 1 and
    /// 2 stores _MaxVersion.
    /// </summary>
    protected bool SetUseVersion(uint reqVersion)
    {
      if ((reqVersion > _MaxVersion) ||
          (reqVersion < 1))
      {
        return false;
      }

      if (reqVersion < _MaxVersion)
      {
        mUseVersion = reqVersion;
      }
      else
      {
        mUseVersion = _MaxVersion;
      }

      return true;
    }
    #region Some dirty implementations
    private byte[] GetByteValue(string KEY)
    {
      return null;
    }

    private string GetStringFromNoneBase64String(string r)
    {
      return r;
    }


    private bool IsValidBase64String(byte[] mMissingValue)
    {
      return true;

    }
    #endregion Some dirty implementations
    #region Encryption and Decryption helpers

    /// <summary>
    /// Result is length + 1 bytes with the type at index 0. If data is null or empty, the body
    /// stays zero-filled. With a 5-byte body and length 5, the result is six bytes: the type, then
    /// the five raw bytes. length must cover whatever is copied, or CopyTo throws.
    /// </summary>
    protected byte[] EncryptDataToSend(MessageType type, byte[] data, int length)
    {
      var retVal = new byte[length + 1];

      retVal[0] = (byte)type;

      if ((data != null) && (data.Length > 0))
      {
        if (data.Length > 7)
        {
          myTEA1.Encrypt(data, 0, data.Length, mMissingValue).CopyTo(retVal, 1);
        }
        else
        {
          data.CopyTo(retVal, 1);
        }
      }

      return retVal;
    }

    /// <summary>
    /// Same framing as the MessageType overload, with a PaymentTerminalMessageType byte first.
    /// </summary>
    protected byte[] EncryptDataToSend(PaymentTerminalMessageType type, byte[] data, int length)
    {
      var retVal = new byte[length + 1];

      retVal[0] = (byte)type;

      if ((data != null) && (data.Length > 0))
      {
        if (data.Length > 7)
        {
          myTEA1.Encrypt(data, 0, data.Length, mMissingValue).CopyTo(retVal, 1);
        }
        else
        {
          data.CopyTo(retVal, 1);
        }
      }

      return retVal;
    }

    /// <summary>
    /// Null yields an empty array. Bodies of up to seven bytes come back as the same array
    /// instance.
    /// </summary>
    protected byte[] EncryptDataIfPossible(byte[] data)
    {
      if (data != null)
      {
        if (data.Length > 7)
        {
          return myTEA1.Encrypt(data, 0, data.Length, mMissingValue);
        }
        else
        {
          return data;
        }
      }
      else
      {
        return new byte[0];
      }
    }

    /// <summary>
    /// Uses the same seven-byte threshold as encryption, so short bodies round-trip as plain
    /// copies. A length of zero or less gives an empty array.
    /// </summary>
    protected byte[] DecryptData(byte[] buffer, int iPos, int iLen)
    {
      if (iLen > 7)
      {
        return myTEA1.Decrypt(buffer, iPos, iLen, mMissingValue);
      }
      else if (iLen > 0)
      {
        return buffer.CopyFromByteArray(iPos, iLen);
      }
      else
      {
        return new byte[0];
      }
    }


    /// <summary>
    /// Byte 0 is the type and the rest is the body, so a 1-byte frame gives an empty body. An empty
    /// array throws at index 0.
    /// </summary>
    protected byte[] DecryptData(byte[] receivedDataBytes,
                                      out MessageType type)
    {

      type = (MessageType)receivedDataBytes[0];

      return DecryptData(receivedDataBytes, 1, receivedDataBytes.Length - 1);
    }

    protected byte[] DecryptData(byte[] receivedDataBytes,
                                      out PaymentTerminalMessageType type)
    {

      type = (PaymentTerminalMessageType)receivedDataBytes[0];

      return DecryptData(receivedDataBytes, 1, receivedDataBytes.Length - 1);
    }

    #endregion

    /// <summary>
    /// Passed as the last argument to every Encrypt and Decrypt call.
    /// </summary>
    private byte[] mMissingValue;
    private byte[] mTEAKey;
    private Microsoft.SPOT.Cryptography.Key_TinyEncryptionAlgorithm myTEA1;
  }
}
