namespace Lorralor.Assemble.Model.Serializer
{
	/// <summary>
	/// Schema format versions in release order, so that they compare with &lt; and &lt;=.
	/// </summary>
	public enum SerializeVersion
	{
		V312 = 0,
		V320 = 1,
		V32x = 2,
		V33x = 3,
		V400 = 4,
		V410 = 5,
		V420 = 6,
		V425 = 7,
		V429 = 8,
		V431 = 9,
		V433 = 10,
		V441 = 11,
		V450 = 12,
		V455 = 13,
		V461 = 14,
		V465 = 15,
		V473 = 16,
		V477 = 17,
		V483 = 18,
		V490 = 19,
		V500 = 20,
		V501 = 21,
		V502 = 22,
		V510 = 23,
		V511 = 24,
		V520 = 25,
		V521 = 26,
		V530 = 27,
		V531 = 28,
		V532 = 29,
		V533 = 30,
		V534 = 31,
		V540 = 32,
		V540Nightly = 33,
		V541 = 34,
		V542 = 35,
		AddConnectorsVersion2 = 36,
	}
}
