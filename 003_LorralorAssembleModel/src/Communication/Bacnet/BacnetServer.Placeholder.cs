using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
	/// <summary>
	/// Stands for BacnetServer (in BacnetServer.cs) until that file builds; then this file goes.
	/// It serves nothing.
	/// </summary>
	public class BacnetServer
	{
		public void Start(SchemaMfc schema)
		{
		}

		public void Stop()
		{
		}
	}
}
