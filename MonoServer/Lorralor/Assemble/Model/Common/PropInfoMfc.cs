using System.Reflection;

namespace Lorralor.Assemble.Model.Common
{
	/// <summary>
	/// A public read/write property of a type, as its get and set methods.
	/// </summary>
	public class PropInfoMfc
	{
		public MethodInfo GetMethod;
		public MethodInfo SetMethod;

		public PropInfoMfc(MethodInfo getMethod, MethodInfo setMethod)
		{
			GetMethod = getMethod;
			SetMethod = setMethod;
		}
	}
}
