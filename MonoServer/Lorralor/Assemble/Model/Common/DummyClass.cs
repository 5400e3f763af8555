/*
 * Type with only a private constructor, used by DoubleN's ValueIsEmpty conversion.
 */
namespace Lorralor.Assemble.Model.Common
{
  public sealed class DummyClass
  {
    private DummyClass()
    {
    }
  }
}
