namespace Lorralor.Assemble.Model.Communication.Raspberry.IO.Components.Controllers.Tlc59711
{
    /// <summary>
    /// A TLC59711 PWM LED driver with its channels.
    /// </summary>
    internal interface ITlc59711Device
    {
        IPwmChannels Channels { get; }
    }
}
