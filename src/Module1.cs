/*
 * Bridges native raster and WMS structures to managed code through static helpers. Native memory
 * comes from libstdc++ operator new/delete and from hostcore's allocators, which are passed
 * through with typed wrappers. A managed WmsClient or WmsClientEventReceiver is kept alive by a
 * GCHandle whose IntPtr is written into the first 8 bytes of a native struct (WMSMapDefinition,
 * WmsClientEventReceiverWrapper). Getters rebuild the handle from those bytes and cast its Target,
 * Free methods release it and zero the slot, and Destroy methods do the same before deleting the
 * block when bit 0 of flags is set. A receiver wrapper reads the client from a map definition, so
 * CreateMapDefinition must run first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using TeltaTro.CoreTypes;
using TeltaTro.Wms;
using Ixbemex;

internal partial class Module1
{
	/// <summary>
	/// C++ global operator new(unsigned long), bound by its Itanium-mangled name;
	/// CreateImageRegistrationInfo pairs it with the sized delete below.
	/// </summary>
	[DllImport("libstdc++.so.6", EntryPoint = "_Znwm", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void *@new(ulong size);

	/// <summary>
	/// Sized operator delete; every caller passes sizeof of the same struct type that was
	/// allocated, so the size matches the allocation.
	/// </summary>
	[DllImport("libstdc++.so.6", EntryPoint = "_ZdlPvm", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(void *ptr, ulong size);

	/// <summary>
	/// Takes the address of the pointer variable rather than the block itself, so typed wrappers
	/// cast their T** to void**.
	/// </summary>
	[DllImport("hostcore", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ffree_(void **ptr);

	[DllImport("hostcore", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe char *wcstok(char *_String, char *_Delimiter, char **_Context);

	/// <summary>
	/// Reports success as a one-byte bool; Pool and zeroMem are forwarded unchanged by
	/// AllocControlPoints and AllocChars.
	/// </summary>
	[DllImport("hostcore", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool falloc_(ulong size, void **pPtr, [MarshalAs(UnmanagedType.U1)] bool Pool, [MarshalAs(UnmanagedType.U1)] bool zeroMem);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("hostcore", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool frealloc_(ulong size, void **pPtrInOut);

	[DllImport("hostcore", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ReportError(eErrorLevel iErrorLevel, int iResourceID, char *pText, _GUID *ComponentGUID, int iErrorID, char *pMsg0, char *pMsg1);

	[DllImport("hostcore", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool GetMem_(ulong size, void **pPtrInOut, [MarshalAs(UnmanagedType.U1)] bool bOnlyGrow);

	[DllImport("hostcore", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool RectsEqual(DRECT *lhs, DRECT *rhs);

	/// <summary>
	/// Ignores all three arguments and always returns true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsChangeAccepted(RasterImageInfoImpl *info, MIChangeManager *changeManager, MIWMSEventSink *eventSink)
	{
		return true;
	}

	internal unsafe static void NotifyChange(RasterImageInfoImpl *info, MIChangeManager *changeManager, MIWMSEventSink *eventSink)
	{
	}

	/// <summary>
	/// Returns 1 for tab, newline, carriage return, form feed or space and 0 for anything else,
	/// including '\v'. The char return marshals as 16 bits, e.g. ' ' gives 1 and 'a' gives 0.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U2)]
	internal static char IsWhitespace([MarshalAs(UnmanagedType.U2)] char ch)
	{
		checked
		{
			switch (ch)
			{
			case '\t':
			case '\n':
			case '\r':
			case '\f':
			case ' ':
				return (char)1;
			default:
				return (char)0;
			}
		}
	}

	internal unsafe static void FreeControlPoints(ControlPoint **ptr)
	{
		ffree_((void **)ptr);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool AllocControlPoints(ulong size, ControlPoint **pPtr, [MarshalAs(UnmanagedType.U1)] bool Pool, [MarshalAs(UnmanagedType.U1)] bool zeroMem)
	{
		return falloc_(size, (void **)pPtr, Pool, zeroMem);
	}

	internal unsafe static char *NextToken(char *_String, char *_Delimiter)
	{
		return wcstok(_String, _Delimiter, null);
	}

	internal static void Noop()
	{
	}

	/// <summary>
	/// Example: 180 gives Math.PI, and 90 gives about 1.5708.
	/// </summary>
	internal static double ToRadians(double degrees)
	{
		return degrees * Math.PI / 180.0;
	}

	internal unsafe static int GetBandCount(ImageInfoImpl *info)
	{
		return info->bandCount;
	}

	internal unsafe static int GetDataType(ImageInfoImpl *info)
	{
		return info->dataType;
	}

	internal unsafe static int GetPixelDepth(ImageInfoImpl *info)
	{
		return info->pixelDepth;
	}

	internal unsafe static void SetBandCount(ImageInfoImpl *info, int value)
	{
		info->bandCount = value;
	}

	internal unsafe static void SetDataType(ImageInfoImpl *info, int value)
	{
		info->dataType = value;
	}

	internal unsafe static void SetPixelDepth(ImageInfoImpl *info, int value)
	{
		info->pixelDepth = value;
	}

	/// <summary>
	/// Zeroes every byte of the struct in place and returns the same pointer, so allocation and
	/// initialisation can be chained.
	/// </summary>
	internal unsafe static ImageRegistrationInfoImpl *InitImageRegistrationInfo(ImageRegistrationInfoImpl *info)
	{
		NativeMemory.Clear(info, (nuint)sizeof(ImageRegistrationInfoImpl));
		return info;
	}

	internal unsafe static ImageRegistrationInfo *CreateImageRegistrationInfo()
	{
		// The 56-byte block is released in the finally only if initialisation throws before
		// initialized is set. On a null allocation the method returns null, with nothing to free.
		ImageRegistrationInfoImpl *ptrImageRegistrationInfoImpl = (ImageRegistrationInfoImpl *)@new((ulong)sizeof(ImageRegistrationInfoImpl));
		bool initialized;
		checked
		{
			initialized = false;
			ImageRegistrationInfoImpl *result;
			try
			{
				if (ptrImageRegistrationInfoImpl != null)
				{
					result = InitImageRegistrationInfo(ptrImageRegistrationInfoImpl);
					// Setting the flag right after initialisation stops the finally block from
					// deleting the block, and ownership passes to the caller.
					initialized = true;
				}
				else
				{
					result = null;
					initialized = true;
				}
			}
			finally
			{
				if (!initialized)
				{
					delete(ptrImageRegistrationInfoImpl, (ulong)sizeof(ImageRegistrationInfoImpl));
				}
			}
			// Reinterprets the Impl pointer as ImageRegistrationInfo without any conversion.
			return (ImageRegistrationInfo *)result;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ReallocControlPoints(ulong size, ControlPoint **pPtrInOut)
	{
		return frealloc_(size, (void **)pPtrInOut);
	}

	/// <summary>
	/// Reorders arguments for the native ReportError and passes null for pText.
	/// </summary>
	internal unsafe static void ReportError(eErrorLevel iErrorLevel, _GUID *ComponentGUID, int iErrorID, int iResourceID, char *pMsg0, char *pMsg1)
	{
		ReportError(iErrorLevel, iResourceID, null, ComponentGUID, iErrorID, pMsg0, pMsg1);
	}

	internal static void Noop2()
	{
	}

	internal unsafe static void Raster_SetError(int iErrorNum, int iResID, char *pchErrorString)
	{
		// Always reports at eError level with no component GUID; iErrorNum becomes the error ID
		// and the string becomes pMsg0.
		ReportError(eErrorLevel.eError, null, iErrorNum, iResID, pchErrorString, null);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool GetMemBounded(ulong size, DPNT **pPtrInOut, [MarshalAs(UnmanagedType.U1)] bool bOnlyGrow)
	{
		return GetMem_(size, (void **)pPtrInOut, bOnlyGrow);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool GetMemBoundedTable(ulong size, MESH_NODE_TABLE **pPtrInOut, [MarshalAs(UnmanagedType.U1)] bool bOnlyGrow)
	{
		return GetMem_(size, (void **)pPtrInOut, bOnlyGrow);
	}

	internal static void DllEnsureInit()
	{
	}

	internal static void DllForceTerm()
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool AllocChars(ulong size, char **pPtr, [MarshalAs(UnmanagedType.U1)] bool Pool, [MarshalAs(UnmanagedType.U1)] bool zeroMem)
	{
		return falloc_(size, (void **)pPtr, Pool, zeroMem);
	}

	internal unsafe static void FreeChars(char **ptr)
	{
		ffree_((void **)ptr);
	}

	internal unsafe static WmsClientEventReceiverWrapper *CreateWmsReceiverWrapper(WmsClientEventReceiverWrapper *wrapper, WMSMapDefinition *pWMSMapDefinition, MIWMSEventSink *pClientID)
	{
		// Reads the WmsClient from the map definition's handle slot and wraps it with pClientID in
		// a new receiver held by a normal GCHandle. The handle is written into the wrapper's first
		// 8 bytes and stays allocated until ReleaseReceiverWrapper or DestroyReceiverWrapper frees
		// it.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(new WmsClientEventReceiver(GetWmsClient((WmsClientHandle *)pWMSMapDefinition), pClientID));
		*(long *)wrapper = (long)intPtr.ToPointer();
		return wrapper;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool GetNeedNewImage(WmsClientEventReceiverWrapper *wrapper)
	{
		// Each flag getter and setter recovers the receiver from the wrapper's handle slot and
		// forwards the call.
		return GetReceiver((ReceiverHandle *)wrapper).NeedNewImage();
	}

	internal unsafe static void SetNeedNewImage(WmsClientEventReceiverWrapper *wrapper, [MarshalAs(UnmanagedType.U1)] bool bNeedNewImage)
	{
		GetReceiver((ReceiverHandle *)wrapper).NeedNewImage(bNeedNewImage);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool GetNeedNewCSys(WmsClientEventReceiverWrapper *wrapper)
	{
		return GetReceiver((ReceiverHandle *)wrapper).NeedNewCSys();
	}

	internal unsafe static void SetNeedNewCSys(WmsClientEventReceiverWrapper *wrapper, [MarshalAs(UnmanagedType.U1)] bool bNeedNewCSys)
	{
		GetReceiver((ReceiverHandle *)wrapper).NeedNewCSys(bNeedNewCSys);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool GetNeedNewBounds(WmsClientEventReceiverWrapper *wrapper)
	{
		return GetReceiver((ReceiverHandle *)wrapper).NeedNewBounds();
	}

	internal unsafe static void SetNeedNewBounds(WmsClientEventReceiverWrapper *wrapper, [MarshalAs(UnmanagedType.U1)] bool bNeedNewBounds)
	{
		GetReceiver((ReceiverHandle *)wrapper).NeedNewBounds(bNeedNewBounds);
	}

	[SecuritySafeCritical]
	internal unsafe static WmsClient GetWmsClient(WmsClientHandle *handle)
	{
		// Treats the first 8 bytes of the struct as the GCHandle IntPtr. A slot zeroed by
		// FreeWmsClientHandle makes the conversion throw InvalidOperationException.
		IntPtr intPtr = new IntPtr(*(long *)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (WmsClient)gCHandle.Target;
	}

	[SpecialName]
	internal unsafe static WmsClientHandle *AssignWmsClientHandle(WmsClientHandle *handle, WmsClientHandle *source)
	{
		IntPtr intPtr = new IntPtr(*(long *)source);
		GCHandle gCHandle = (GCHandle)intPtr;
		// Allocates a second GCHandle to the same WmsClient instead of copying the handle value.
		// Each struct then owns a handle it can free independently.
		IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(gCHandle.Target);
		*(long *)handle = (long)intPtr2.ToPointer();
		return handle;
	}

	[SecuritySafeCritical]
	internal unsafe static WmsClientEventReceiver GetReceiver(ReceiverHandle *handle)
	{
		IntPtr intPtr = new IntPtr(*(long *)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (WmsClientEventReceiver)gCHandle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static WmsClientEventReceiver GetReceiverAlt(ReceiverHandle *handle)
	{
		IntPtr intPtr = new IntPtr(*(long *)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (WmsClientEventReceiver)gCHandle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeReceiverHandle(ReceiverHandle *handle)
	{
		IntPtr intPtr = new IntPtr(*(long *)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		// After Free the slot is set to zero, so a second call on the same struct hits the
		// zero-handle conversion and throws.
		gCHandle.Free();
		*(long *)handle = 0L;
	}

	internal unsafe static ReceiverHandle *SetReceiverHandle(ReceiverHandle *handle, WmsClientEventReceiver receiver)
	{
		// Stores a new GCHandle for the receiver, overwriting whatever value the slot held.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(receiver);
		*(long *)handle = (long)intPtr.ToPointer();
		return handle;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsRectDifferent(DRECT *lhs, DRECT *rhs)
	{
		// True exactly when the native RectsEqual reports the rectangles differ.
		return !RectsEqual(lhs, rhs);
	}

	internal unsafe static void ReleaseReceiverWrapper(WmsClientEventReceiverWrapper *wrapper)
	{
		FreeReceiverHandle((ReceiverHandle *)wrapper);
	}

	internal unsafe static void *DestroyReceiverWrapper(WmsClientEventReceiverWrapper *wrapper, uint flags)
	{
		// The handle is released whatever the flags are. Bit 0 then decides whether the block
		// itself is deleted, e.g. flags 1 releases and deletes, while flags 0 only releases. The
		// pointer is returned in both cases.
		ReleaseReceiverWrapper(wrapper);
		checked
		{
			if ((flags & 1) != 0)
			{
				delete(wrapper, (ulong)sizeof(WmsClientEventReceiverWrapper));
			}
			return wrapper;
		}
	}

	[SpecialName]
	internal unsafe static WMSMapDefinition *AssignMapDefinition(WMSMapDefinition *definition, WMSMapDefinition *other)
	{
		// Copy-assignment semantics: the definition gets its own handle to the client held by
		// other.
		AssignWmsClientHandle((WmsClientHandle *)definition, (WmsClientHandle *)other);
		return definition;
	}

	internal unsafe static void *DestroyMapDefinition(WMSMapDefinition *definition, uint flags)
	{
		// Same flag rule as DestroyReceiverWrapper: free the client handle, then delete the block
		// only if bit 0 is set.
		FreeWmsClientHandle((WmsClientHandle *)definition);
		checked
		{
			if ((flags & 1) != 0)
			{
				delete(definition, (ulong)sizeof(WMSMapDefinition));
			}
			return definition;
		}
	}

	internal unsafe static void ReleaseMapDefinition(WMSMapDefinition *definition)
	{
		FreeWmsClientHandle((WmsClientHandle *)definition);
	}

	internal unsafe static void ReleaseWmsInstanceInfo(WMSImageInfoImpl.WMSInstanceInfo *info)
	{
		// The receiver was built with a direct reference to the WmsClient, so freeing the map
		// definition's handle second does not leave the receiver without its client.
		ReleaseReceiverWrapper(&info->receiverWrapper);
		ReleaseMapDefinition(&info->mapDefinition);
	}

	internal unsafe static void *DestroyWmsInstanceInfo(WMSImageInfoImpl.WMSInstanceInfo *info, uint flags)
	{
		ReleaseWmsInstanceInfo(info);
		checked
		{
			if ((flags & 1) != 0)
			{
				// Deletes with sizeof(WMSInstanceInfo), after both embedded handles are released.
				delete(info, (ulong)sizeof(WMSImageInfoImpl.WMSInstanceInfo));
			}
			return info;
		}
	}

	[SecuritySafeCritical]
	internal unsafe static WmsClient GetWmsClientAlt(WmsClientHandle *handle)
	{
		IntPtr intPtr = new IntPtr(*(long *)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (WmsClient)gCHandle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeWmsClientHandle(WmsClientHandle *handle)
	{
		IntPtr intPtr = new IntPtr(*(long *)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long *)handle = 0L;
	}

	internal unsafe static WMSMapDefinition *CreateMapDefinition(WMSMapDefinition *definition, char *pchMapDefinitionFileName)
	{
		// new string(char*) copies the UTF-16 text up to its first null, which becomes the
		// FileInfo path for the WmsClient. The client's handle occupies the definition's first 8
		// bytes until FreeWmsClientHandle runs.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(new WmsClient(new FileInfo(new string(pchMapDefinitionFileName))));
		*(long *)definition = (long)intPtr.ToPointer();
		return definition;
	}

	internal unsafe static WmsClientHandle *SetWmsClientHandle(WmsClientHandle *handle, WmsClient client)
	{
		// Like SetReceiverHandle, this overwrites the slot without freeing any handle already
		// stored there.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(client);
		*(long *)handle = (long)intPtr.ToPointer();
		return handle;
	}
}
