using System.IO;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>Applies a received config pack; returns whether it was applied.</summary>
	public delegate bool ConfigLoadedFunctionDelegate(Stream configPack);
}
