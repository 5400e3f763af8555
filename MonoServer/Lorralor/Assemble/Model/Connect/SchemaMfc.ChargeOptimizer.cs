using System.Linq;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;

namespace Lorralor.Assemble.Model.Connect
{
	public partial class SchemaMfc
	{
		/// <summary>
		/// The schema's optimizer port of the charge point's optimizer ID, or null.
		/// </summary>
		public IChargeOptimizer GetChargePortOptimizer(IChargeOptimizerBase chargePoint)
		{
			if (FunctionBlock == null || chargePoint.OptimizerId <= 0)
			{
				return null;
			}
			return FunctionBlock.PortListMfc.Values.OfType<IChargeOptimizer>().FirstOrDefault(o => o.OptimizerId == chargePoint.OptimizerId);
		}

		/// <summary>
		/// Takes the charge point out of the optimizer groups; its optimizer ID may already be
		/// changed.
		/// </summary>
		public void RemoveChargePortOptimizer(IChargeOptimizerBase chargePoint)
		{
			if (FunctionBlock != null && chargePoint is IChargePoint point)
			{
				foreach (IChargeOptimizer optimizer in FunctionBlock.PortListMfc.Values.OfType<IChargeOptimizer>())
				{
					optimizer.Remove(point);
				}
			}
		}
	}
}
