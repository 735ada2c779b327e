/*
 * Declares blocks that Module1 reads and writes through pointers; several have no C# fields and
 * get their size only from StructLayout Size, so their bytes are reached by pointer casts.
 */
using System.Runtime.InteropServices;

// Native blocks that Module1 works on through pointers.
internal struct ControlPoint
{
}

internal struct MESH_NODE_TABLE
{
}

internal struct RasterImageInfoImpl
{
}

internal struct ImageRegistrationInfo
{
}

internal struct ImageInfoImpl
{
	internal int bandCount;

	internal int dataType;

	internal int pixelDepth;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct ImageRegistrationInfoImpl
{
}

// Each of these holds one GCHandle value in its 8 bytes.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct WMSMapDefinition
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct WmsClientHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ReceiverHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct WmsClientEventReceiverWrapper
{
}

internal struct WMSImageInfoImpl
{
	[StructLayout(LayoutKind.Sequential, Size = 592)]
	internal struct WMSInstanceInfo
	{
		/// <summary>
		/// Sequential layout puts this handle at offset 0 and the wrapper at offset 8; the rest of
		/// the 592 bytes has no field.
		/// </summary>
		internal WMSMapDefinition mapDefinition;

		internal WmsClientEventReceiverWrapper receiverWrapper;
	}
}
