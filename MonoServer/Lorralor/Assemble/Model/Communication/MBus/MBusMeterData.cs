namespace Lorralor.Assemble.Model.Communication.MBus {
    /// <summary>
    /// Values read from one meter, in the order of the port's field ids.
    /// </summary>
    public class MBusMeterData {
        public string MeterAdress;
        public string MeterID;
        public string MeterMedium;
        public double[] MeterValues;
    }
}
