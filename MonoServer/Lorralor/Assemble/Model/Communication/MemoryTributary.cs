using System.IO;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>A stream in memory that serialized packs are written to.</summary>
	public class MemoryTributary : MemoryStream
	{
	}
}
