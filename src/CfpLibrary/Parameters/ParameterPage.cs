/*
 * Display pages for parameters, numbered from 0 upward; None is -1, outside that range.
 */
namespace CfpLibrary.Parameters
{
	public enum ParameterPage
	{
		General = 0,

		Receiver = 1,

		SignalStats = 2,

		SNRStats = 3,

		Decode = 4,

		Network = 5,

		CameraControl = 6,

		CameraNetwork = 7,

		Transmitter = 8,

		Fibre1 = 9,

		Fibre2 = 10,

		Buildup = 11,

		Advanced = 12,

		None = -1
	}
}
