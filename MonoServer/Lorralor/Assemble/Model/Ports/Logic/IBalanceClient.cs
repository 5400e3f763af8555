namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// A storage that a balance master of the same balancer ID gives a share of its setpoint.
    /// </summary>
    public interface IBalanceClient
    {
        int? BalancerId { get; }
        /// <summary>
        /// The balancer the schema has registered the client with; null while not registered.
        /// </summary>
        int? ActiveBalancerId { get; set; }
        double? SOC { get; }
        double? MAX { get; }
        double? Power { get; set; }
    }

    /// <summary>
    /// Splits its setpoint over the registered clients of its balancer ID.
    /// </summary>
    public interface IBalanceMaster
    {
        int BalancerId { get; }
        void ComputeResult();
    }
}
