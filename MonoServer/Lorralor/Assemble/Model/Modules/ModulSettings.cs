using System;

namespace Lorralor.Assemble.Model.Modules
{
	/// <summary>
	/// What a module is and how its driver reaches it (AnyModulMfc.Options).
	/// </summary>
	[Flags]
	public enum ModulSettings : uint
	{
		None = 0,
		IsDigital = 1,
		IsAnalog = 2,
		IsImpuls = 4,
		IsPhase = 8,
		IsRTD = 16,
		UseInputProcessImage = 32,
		UseOutputProcessImage = 64
	}
}
