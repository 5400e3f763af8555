namespace Lorralor.Assemble.Model.Modules
{
	/// <summary>
	/// Keys of a module's custom settings (AnyModulMfc.Settings).
	/// </summary>
	public enum CustomSettingsType : byte
	{
		Custom1 = 1,
		PhysicalQuantities2 = 2,
		PhysicalQuantities3 = 3,
		PhysicalQuantities4 = 4,
		None3 = 5,
		None4 = 6,
		None5 = 7,
		mPhysikBusrateID = 8,
		mPhysikReceiveTimeoutID = 9,
		mPhysikCollisionDetectionID = 10,
		PWM_Output_Period = 11
	}
}
