namespace Lorralor.Assemble.Model.Common
{
    /// <summary>Notifies a change; the sender carries the changed object or value.</summary>
    public delegate void RssEventHandler(object sender);
}
