using System;
using System.Text;

namespace Lorralor.Assemble.Model.Common
{
  /// <summary>UTF-8 encoding helpers.</summary>
  public class EncodingExt
  {
    public EncodingExt()
    {
    }

    /// <summary>Converts the specified 8-bit unsigned integers into its equivalent Unicode String encoded representation.</summary>
    /// <param name="bytes">An array of 8-bit unsigned integers.</param>
    /// <returns>The Unicode String encoded result.</returns>
    public static String ToString(Byte[] bytes)
    {
      // Null input is rejected here rather than left to the decoder.
      if (bytes == null) throw new ArgumentNullException(cy.yq(-1704815872));
      return new String(ToCharArray(bytes));
    }

    /// <summary>Encodes the specified string into a buffer.</summary>
    /// <param name="sourceString">The string to encode into the buffer.</param>
    /// <returns>The buffer for target string.</returns>
    public static Byte[] ToByteArray(String sourceString)
    {
      // A null string throws from the encoder.
      return Encoding.UTF8.GetBytes(sourceString);
    }

    /// <summary>Decodes the specified bytes into unicode string array.</summary>
    /// <param name="byteArray">Array input of bytes you want to decode.</param>
    /// <returns>The char array(unicode string) for target string.</returns>
    public static Char[] ToCharArray(Byte[] byteArray)
    {
      // Invalid UTF-8 sequences become replacement characters rather than errors.
      return Encoding.UTF8.GetChars(byteArray);
    }
  }
}
