using System.ServiceModel;

namespace AnlagenGeneratorWSClient.OrderService
{
    /// <summary>
    /// SOAP contract of the order service that hands a controller its first schema or builds one
    /// from a function code.
    /// </summary>
    [ServiceContract]
    public interface IOrderService
    {
        [OperationContract]
        string[] GetSchemaForController(string encryptedId);

        [OperationContract]
        bool CreateSystemFromFunctionCode(string encryptedId, string functionCode, string productVersion, string controlSystemGuid, string functionBlockName);

        [OperationContract]
        void LogError(string message, string stackTrace);
    }
}
