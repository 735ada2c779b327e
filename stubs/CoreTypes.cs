// Stand-in for the host program's managed library TeltaTro.CoreTypes: only the types that Program uses.
namespace TeltaTro.CoreTypes
{
	public struct DRECT
	{
		public double x1;
		public double y1;
		public double x2;
		public double y2;
	}

	public struct DPNT
	{
	}

	public enum eErrorLevel
	{
		eError
	}

	public struct MIChangeManager
	{
	}

	public struct MIWMSEventSink
	{
	}
}
