namespace Lorralor.Assemble.Model.Ports.Oblerio
{
    /// <summary>
    /// Role of a device on the lighting bus.
    /// </summary>
    public enum DaliPortType
    {
        Actor
    }
}
