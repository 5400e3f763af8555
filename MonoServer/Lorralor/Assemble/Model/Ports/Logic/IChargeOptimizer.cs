namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// A member of a charge optimizer group: the group is chosen by its optimizer ID (0 = none).
	/// </summary>
	public interface IChargeOptimizerBase
	{
		int OptimizerId { get; }
	}

	/// <summary>
	/// A charge point an optimizer shares the power among.
	/// </summary>
	public interface IChargePoint : IChargeOptimizerBase
	{
		bool ChargeWithPriority { get; }

		double CurrentPower { get; }

		bool OptimizerRelease { get; set; }
	}

	/// <summary>
	/// An optimizer that releases the charge points of its group: a plugged-in point starts,
	/// an unplugged or suspended one is removed.
	/// </summary>
	public interface IChargeOptimizer : IChargeOptimizerBase
	{
		void Start(IChargePoint chargePoint);

		void Remove(IChargePoint chargePoint);

		void PriorityChanged(IChargePoint chargePoint);
	}
}
