/*
 * Declares interop types for native COM calls: a bitmap header laid out for native memory,
 * class-context flags, a counted GUID array and several tuner and pin enums. CreateDsInstance is
 * the only method. It calls ole32's CoCreateInstance for an in-process server, throws on a failing
 * HRESULT, and hands back a runtime-callable wrapper around the interface pointer it received.
 */
namespace DShow
{
	using System;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using System.Runtime.Remoting.Services;
	using System.Windows.Forms;


	/// <summary>
	/// Sequential with 2-byte packing. The nine ints and two shorts take 40 bytes, with Planes and
	/// BitCount sharing the fourth 4-byte slot, so the field order must match the native header
	/// exactly.
	/// </summary>
	[ComVisible(false), StructLayout(LayoutKind.Sequential, Pack=2)]
	public struct DsBITMAPINFOHEADER
	{
		public int Size;
		public int Width;
		public int Height;
		public short Planes;
		public short BitCount;
		public int Compression;
		public int ImageSize;
		public int XPelsPerMeter;
		public int YPelsPerMeter;
		public int ClrUsed;
		public int ClrImportant;
	}

	[Flags]
	public enum CLSCTX
	{
		Inproc = 3,
		Server = 0x15,
		All = 0x17
	}

	[ComVisible(false)]
	public struct DsCAUUID
	{
		public int cElems;
		public IntPtr pElems;
	}

	public enum AMPropertyPin
	{
		Category,
		Medium
	}

	[ComVisible(false)]
	public enum AMTunerEventType
	{
		Changed = 1
	}

	[ComVisible(false), Flags]
	public enum AMTunerModeType
	{
		Default = 0,
		AMRadio = 4,
		Dss = 8,
		FMRadio = 2,
		TV = 1
	}

	[ComVisible(false)]
	public enum AMTunerSignalStrength
	{
		NA = -1,
		NoSignal = 0,
		SignalPresent = 1
	}

	[ComVisible(false)]
	public enum AMTunerSubChannel
	{
		Default = -1,
		NoTune = -2
	}

	public class DsBugWO
	{
		[DllImport("ole32.dll")]
		private static extern int CoCreateInstance(ref Guid clsid, IntPtr pUnkOuter, CLSCTX dwClsContext, ref Guid iid, out IntPtr ptrIf);
		/// <summary>
		/// Creates an in-process COM object and returns it wrapped; the raw pointer and the one
		/// QueryInterface gave are released after wrapping, so the returned object is the one to keep.
		/// </summary>
		public static object CreateDsInstance(ref Guid clsid, ref Guid riid)
		{
			IntPtr ptrIf;
			int hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX.Inproc, ref riid, out ptrIf);
			if ((hr != 0) || (ptrIf == IntPtr.Zero))
			{
				Marshal.ThrowExceptionForHR(hr);
			}
			// IID of IUnknown. QueryInterface is asked for it before the returned pointer is
			// wrapped.
			Guid iid = new Guid("00000000-0000-0000-C000-000000000046");
			IntPtr ppv = IntPtr.Zero;
			hr = Marshal.QueryInterface(ptrIf, ref iid, out ppv);
			object obj = EnterpriseServicesHelper.WrapIUnknownWithComObject(ptrIf);
			if (ppv != IntPtr.Zero) Marshal.Release(ppv);
			Marshal.Release(ptrIf);
			return obj;
		}
	}
}
