// Stand-in: the USB HID port library. There is no Windows HID API or USB unit here; this port
// lists and opens the simulated controller unit (Stubs.Unit), sends reports to it, raises
// OnDataRecieved with its replies and the arrival/removal events when the unit is plugged in or
// out (Unit.Plug). Only the members the program calls.
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

namespace USB_HID_port
{
	public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);
	public delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

	public class DataRecievedEventArgs : EventArgs
	{
		public readonly byte[] data;
		public DataRecievedEventArgs(byte[] data) { this.data = data; }
	}

	public class DataSendEventArgs : EventArgs
	{
		public readonly byte[] data;
		public DataSendEventArgs(byte[] data) { this.data = data; }
	}

	public abstract class HIDDevice : IDisposable
	{
		public virtual void Dispose() { }
	}

	/// <summary>A report read from the device; ProcessData takes what it needs from Buffer.</summary>
	public abstract class InputReport
	{
		private byte[] buffer;
		public InputReport(HIDDevice oDev) { }
		public byte[] Buffer { get { return buffer; } }
		public void SetData(byte[] data)
		{
			buffer = data;
			ProcessData();
		}
		public abstract void ProcessData();
	}

	public class SpecifiedDevice : HIDDevice
	{
		public event DataRecievedEventHandler DataRecieved;
		public event DataSendEventHandler DataSend;
		private bool open = true;

		public void SendData(byte[] report)
		{
			if (!open || !Stubs.Unit.HidPlugged) throw new HIDDeviceException("Device is gone.");
			if (DataSend != null) DataSend(this, new DataSendEventArgs(report));
			ThreadPool.QueueUserWorkItem(delegate { Stubs.Unit.Hid(report, recieved); });
		}

		private void recieved(byte[] report)
		{
			if (!open) return;
			SpecifiedInputReport r = new SpecifiedInputReport(this);
			r.SetData(report);
			if (DataRecieved != null) DataRecieved(this, new DataRecievedEventArgs(r.Data));
		}

		public override void Dispose() { open = false; }
	}

	public class UsbHidPort : IDisposable
	{
		public event EventHandler OnSpecifiedDeviceArrived;
		public event EventHandler OnSpecifiedDeviceRemoved;
		public event EventHandler OnDeviceloosed;
		public event DataSendEventHandler OnDataSend;
		public event DataRecievedEventHandler OnDataRecieved;

		public int VendorId, ProductId;
		public string DevicePath = "";
		private SpecifiedDevice device;

		public UsbHidPort()
		{
			Stubs.Unit.Plugged += plugged;
		}

		public SpecifiedDevice SpecifiedDevice { get { return device; } }

		public void RegisterHandle(IntPtr handle) { }
		public void ParseMessages(ref Message m) { }

		/// <summary>Paths of the plugged-in units with this VendorId and ProductId.</summary>
		public ArrayList getMatchedDevices()
		{
			ArrayList list = new ArrayList();
			if (Stubs.Unit.HidPlugged && VendorId == Stubs.Unit.VendorId && ProductId == Stubs.Unit.ProductId)
				list.Add(Stubs.Unit.HidPath);
			return list;
		}

		/// <summary>Opens DevicePath when it is one of the matched units.</summary>
		public bool CheckMatchedDevicePresent()
		{
			if (!getMatchedDevices().Contains(DevicePath)) return false;
			if (device == null)
			{
				device = new SpecifiedDevice();
				device.DataRecieved += delegate (object s, DataRecievedEventArgs a) { if (OnDataRecieved != null) OnDataRecieved(this, a); };
				device.DataSend += delegate (object s, DataSendEventArgs a) { if (OnDataSend != null) OnDataSend(this, a); };
			}
			return true;
		}

		public void remove_specified_device()
		{
			if (device != null) device.Dispose();
			device = null;
		}

		private void plugged(object sender, EventArgs e)
		{
			if (Stubs.Unit.HidPlugged)
			{
				if (OnSpecifiedDeviceArrived != null) OnSpecifiedDeviceArrived(this, e);
			}
			else
			{
				remove_specified_device();
				if (OnSpecifiedDeviceRemoved != null) OnSpecifiedDeviceRemoved(this, e);
			}
		}

		public void Dispose()
		{
			Stubs.Unit.Plugged -= plugged;
			remove_specified_device();
		}
	}
}
