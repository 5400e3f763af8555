
/*
 * Pairs a storage name with an integer message index, both public fields set by the constructor.
 */
namespace Lorralor.Assemble.Model.Communication.CustomProtocol.SmsDefinitions;

internal class MessageLocation  
{
    public string StorageName;
    public int MessageIndex;

    internal MessageLocation(string storageName, int messageIndex)
    {
        StorageName = storageName;
        MessageIndex = messageIndex;
    }    
}
