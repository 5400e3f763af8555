using System;

namespace Lorralor.Assemble.Model.Common
{
  /// <summary>
  /// This class is used  for x/y values (for scale / user interface)
  /// </summary>
  [Serializable()]
  public class ScaleValue
  {
    public double X;
    public double Y;
    /// <summary>
    /// Plain value pair with no range check; X and Y take any double, including NaN.
    /// </summary>
    public ScaleValue(double x, double y)
    {
      X = x;
      Y = y;
    }
  }
}
