namespace Lorralor.Assemble.Model.Communication.Raspberry.IO.Components.Controllers.Tlc59711
{
    /// <summary>
    /// PWM channel values by index.
    /// </summary>
    internal interface IPwmChannels
    {
        ushort this[int index] { get; set; }

        int Count { get; }
    }
}
