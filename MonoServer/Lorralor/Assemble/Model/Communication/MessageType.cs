namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Type byte of a frame between the runtime and the engineering tool or the online server.
	/// </summary>
	public enum MessageType : byte
	{
		Ok,
		Fail,
		NotReady,
		Idle,
		IdleResponse,
		DataReceivedOk,
		DataReceivedFailed,
		PingRequest,
		PingAnswer,
		Ping10,
		DisconnectRequest,
		ComVersionAnswer,
		ComVersionResponse,
		SetComVersion,
		NetSnd,
		SchemaAnswer,
		GetSchemaRequest,
		LdnResponse,
		SaveRssSchemaToFileRequest,
		SaveRssSchemaToFileAnswer,
		GetRssSchemaRequest,
		ResetFlashRequest,
		ResetFlashAnswer,
		SetWatchdogIntervalRequest,
		SetWatchdogIntervalAnswer,
		IsOfflineVisuAvailableRequest,
		IsOfflineVisuAvailableAnswer,
		FullOfflineDataRequest,
		OfflineVisualizationRequest,
		OnlineVisualizationDataRequest,
		ConfigRequest,
		ConfigResponse,
		OtherMessagesRequest,
		MessageWithParameterRequest,
		MultiMessageRequest,
		GetAllFlashDataRequest,
		LicenseRequest,
		LicenseAnswer,
		LicenseKeyRequest,
		GetNetworkConfigurationRequest,
		SetNetworkConfigurationRequest,
		NetworkConfigurationRequest,
		SetSystemToD,
		FunctionBlockPackRequest,
		FunctionBlockPackResponse,
		HardwareConfigurationFileRequest,
		HardwareConfigurationFileResponse,
		RemoteDataRequest,
		SendOnlineHistoryDataRequest
	}

	/// <summary>
	/// Type byte of a frame between the runtime and a payment terminal.
	/// </summary>
	public enum PaymentTerminalMessageType : byte
	{
		Ok,
		Fail,
		ComVersionAnswer
	}
}
