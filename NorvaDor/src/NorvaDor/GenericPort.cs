/*
 * Wraps one of three links to the device, a USB HID port, a USB serial port or an ASCOM telescope
 * bridge, picked once by the constructor's `which` argument, inside a form that is used for its
 * window handle and message loop. Each link gets four communicator pipes that share one lock
 * object and the settings; a caller borrows a pipe with alocate_pipe, sets a command, calls start,
 * reads the response and hands the pipe back with release_pipe. Device and serial events are moved
 * onto the form's thread with Invoke before they reach the receiver objects. open_port, close_port
 * and get_ports run the ACCEPT/REFUSE handshake through a borrowed pipe, and the `opened` flag
 * gates most public members.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Globalization;
using System.Threading;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;


namespace NorvaDor
{
	/// <summary>
	/// Being a Form gives the HID layer a window handle to register for device notifications
	/// (OnHandleCreated) and a WndProc through which every window message is first offered to it.
	/// </summary>
	public class GenericPort : System.Windows.Forms.Form
	{
		#region USB-HIDの宣言
		/// <summary>
		/// Both IDs are hex text, parsed with NumberStyles.HexNumber into ProductId and VendorId in
		/// open_port and get_ports before any device lookup.
		/// </summary>
		private const string p_ID = "0011";
		private const string v_ID = "20E1";
		#endregion

		#region USB-HIDの宣言
		USB_HID_port.UsbHidPort HID;
		HID_recieve HIDreciever;
		/// <summary>
		/// Four pipes share HIDreciever, which matches each incoming report to its pipe by sequence
		/// number, so up to four HID exchanges can be outstanding at once.
		/// </summary>
		HIDcomminucator[] HID_pipes;
        #endregion

		#region USB-COMの宣言
		Serial.USBSerialPort COM;
		COM_recieve COMreciever;
		COMcomminucator[] COM_pipes;
		/// <summary>
		/// Holds a PLEASE_LOOK reply that arrives as two serial frames: byte 0 is the control code,
		/// bytes 1–2 come from the first frame, bytes 3–4 from the second, and the last byte is
		/// 0x0d. temp[1] being 0 means the first half is still awaited.
		/// </summary>
		byte[] temp = new byte[6] { (byte)NUMERICS.CONTROL.PLEASE_LOOK, 0, 0, 0, 0, 0x0d };
		/// <summary>
		/// Serial receive accumulator; stackpointer is the count of valid bytes at its front and
		/// never exceeds the 256-byte length.
		/// </summary>
		byte[] stack = new byte[256];
		int stackpointer = 0;
		/// <summary>
		/// Although static, each constructor replaces it with a fresh object and passes that object
		/// to all four pipes it builds, so the pipes of one instance share it.
		/// </summary>
		static object lockking = new object();
		#endregion

		#region ASCOMの宣言
		b_SGR.Telescope ASCOM;
		ASCOMcomminucator[] ASCOM_pipes;
		#endregion


		/// <summary>
		/// The int `which` given to the constructor is compared against these values; any other
		/// value leaves every link null, so alocate_pipe returns null and the properties return
		/// their defaults.
		/// </summary>
		public enum Which
		{
			HID = 0,
			COM,
			ASCOM,
		};

		Settings CurS;
		int timeunit;

		private int which;
		/// <summary>
		/// Becomes true only through a successful handshake in open_port (or for the length of a
		/// HID scan in get_ports); HardRevision, SoftRevision, DevicePath, Get_response and start
		/// all check it first.
		/// </summary>
		private bool opened = false;
		/// <summary>
		/// True while open_port runs, so the HID arrival event does not start a second open on top
		/// of it.
		/// </summary>
		private bool checking = false;

		/// <summary>
		/// Builds only the objects for the chosen link and leaves the other two null, which is what
		/// the null checks in Dispose and elsewhere rely on.
		/// </summary>
		public GenericPort(int which, Settings CurS, int timeunit)
		{
			this.which = which;
			this.CurS = CurS;
			this.timeunit = timeunit;

			lockking = new object();
			switch( which )
			{
				case (int)Which.HID:
					#region USB-HIDの設定
					HID = new USB_HID_port.UsbHidPort();
					HIDreciever = new HID_recieve();
					HID_pipes = new HIDcomminucator[]{
														 new HIDcomminucator(HIDreciever, lockking, CurS, timeunit )
														,new HIDcomminucator(HIDreciever, lockking, CurS, timeunit )
														,new HIDcomminucator(HIDreciever, lockking, CurS, timeunit )
														,new HIDcomminucator(HIDreciever, lockking, CurS, timeunit )
													 };

					HID.OnSpecifiedDeviceArrived += new System.EventHandler(this.HID_OnSpecifiedDeviceArrived);
					HID.OnSpecifiedDeviceRemoved += new System.EventHandler(this.HID_OnSpecifiedDeviceRemoved);
					HID.OnDataSend += new USB_HID_port.DataSendEventHandler(this.HID_OnDataSend);
					HID.OnDataRecieved += new USB_HID_port.DataRecievedEventHandler(this.HID_OnDataRecieved);
					HID.OnDeviceloosed += new EventHandler(HID_OnDeviceLoosed);
					#endregion
					break;

				case (int)Which.COM:
					#region USB-COMの設定
					COM = new Serial.USBSerialPort();
					// Serial link is 9600 baud, 8 data bits, no parity, one stop bit, no
					// handshake, DTR and RTS off, with 500 ms read and write timeouts.
					COM.BaudRate = 9600;
					COM.Parity = Parity.None;
					COM.DataBits = 8;
					COM.StopBits = StopBits.One;
                    COM.WriteTimeout = 500;
                    COM.ReadTimeout = 500;
					COM.DiscardNull = false;
					COM.DtrEnable = false;
					COM.RtsEnable = false;
					COM.Handshake = Handshake.None;
					COM.Encoding = new ASCIIEncoding();

                    COMreciever = new COM_recieve();
					// Lets the serial receiver reset the half-built PLEASE_LOOK frame held in temp
					// through Clear_temp.
					COMreciever.temp_clear = new Temp_Clear(Clear_temp);
                    COM_pipes = new COMcomminucator[] {
														 new COMcomminucator(COMreciever, lockking, CurS )
														,new COMcomminucator(COMreciever, lockking, CurS )
														,new COMcomminucator(COMreciever, lockking, CurS )
														,new COMcomminucator(COMreciever, lockking, CurS )
													  };

					COM.DataReceived +=new SerialDataReceivedEventHandler(COM_OnDataReceived);
					COM.ErrorReceived += new SerialErrorReceivedEventHandler(COM_OnErrorReceived);
					COM.USBPortMissing += new Serial.USBSerialPort.PortMissing(USBPortmissing);
					#endregion
					break;

				case (int)Which.ASCOM:
					#region ASCOMの設定
					// With an empty COMport no bridge is created and ASCOM stays null; the four
					// pipes are still built with that null reference, and open_port, close_port
					// and get_ports skip the ASCOM branch.
					if (CurS.COMport != "")
					{
						string filepath = Setting.addin_path() + @"\ASCOMbridge.dll";
						// CurS.COMport is handed to the bridge and is also what DevicePath and
						// get_ports report for this link.
						ASCOM = new b_SGR.Telescope(filepath, CurS.COMport);
					}

					ASCOM_pipes = new ASCOMcomminucator[] {
														 new ASCOMcomminucator(ASCOM, lockking, CurS, timeunit )
														,new ASCOMcomminucator(ASCOM, lockking, CurS, timeunit )
														,new ASCOMcomminucator(ASCOM, lockking, CurS, timeunit )
														,new ASCOMcomminucator(ASCOM, lockking, CurS, timeunit )
													  };
					#endregion
					break;

				default:
					break;
			}
		}

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Receivers go first, which stops the HID purge thread, then the pipes, then the port
			// itself; the telescope is disconnected only when the bridge reports has_telescope.
			if (disposing)
			{
				#region HIDのTerminate
				if (HIDreciever != null)
				{ HIDreciever.Dispose(); }
				if (HID_pipes != null)
				{
					for (int i = 0; i < HID_pipes.Length; i++)
					{ if (HID_pipes[i] != null) { HID_pipes[i].Dispose(); } }
				}
				if (HID != null) { HID.Dispose(); }
				#endregion

				#region COMのTerminate
				if (COMreciever != null)
				{ COMreciever.Dispose(); }
				if (COM_pipes != null)
				{
					for (int i = 0; i < COM_pipes.Length; i++)
					{ if (COM_pipes[i] != null) { COM_pipes[i].Dispose(); } }
				}
				if (COM != null) { COM.Close(); COM.Dispose(); }
				#endregion

				#region ASCOMのTerminate
				if (ASCOM_pipes != null)
				{
					for (int i = 0; i < ASCOM_pipes.Length; i++)
					{ if (ASCOM_pipes[i] != null) { ASCOM_pipes[i].Dispose(); } }
				}
				if (ASCOM != null && ASCOM.has_telescope == true)
				{
					if (ASCOM.Connected == true)
					{ ASCOM.Connected = false; }
					ASCOM = null;
				}
				#endregion
			}
			base.Dispose(disposing);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			// The handle exists only once the base has created it, so registration with the HID
			// layer has to follow the base call.
			base.OnHandleCreated(e);
			if( HID != null )
			{ HID.RegisterHandle(Handle); }
		}

		protected override void WndProc(ref Message m)
		{
			// Every message is offered to the HID layer first so it can react to device arrival
			// and removal, then handled normally.
			if (HID != null)
			{ HID.ParseMessages(ref m); }
			base.WndProc(ref m);
		}

		/// <summary>
		/// Each byte becomes two uppercase hex digits plus a comma, e.g. {0x0A, 0xFF} gives
		/// "0A,FF,".
		/// </summary>
		private string tostring(byte[] b)
		{
			string rt = "";
			for (int i = 0; i < b.Length; i++)
			{ rt = rt + b[i].ToString("X2") + ","; }
			return rt;
		}

		//デバイスからのデータ報告
		private void HID_OnDataRecieved(object sender, USB_HID_port.DataRecievedEventArgs args)
		{
			// HID events come in on another thread; Invoke reruns the handler on the form's
			// thread, so receiver work is serialized with the rest of this class. The other
			// handlers below follow the same pattern.
			if (this.InvokeRequired == true)
			{
				this.Invoke(new USB_HID_port.DataRecievedEventHandler(HID_OnDataRecieved), new object[] { sender, args });
			}
			else
			{
				if (HIDreciever != null)
				{ HIDreciever.data_alival(args); }
			}
		}

		//送信イベント
		private void HID_OnDataSend(object sender, USB_HID_port.DataSendEventArgs args)
		{
			if (this.InvokeRequired == true)
			{
				this.Invoke(new USB_HID_port.DataSendEventHandler(HID_OnDataSend), new object[] { sender, args });
			}
			else
			{ }
		}

		//デバイスが認識された時のイベント
		private void HID_OnSpecifiedDeviceArrived(object sender, System.EventArgs e)
		{
			if (this.InvokeRequired == true)
			{
				this.Invoke(new EventHandler(HID_OnSpecifiedDeviceArrived), new object[] { sender, e });
			}
			else
			{
				// Opening needs all three conditions: not already open, a device path known to the
				// HID layer, and no open_port in progress.
				if( opened == false && HID.DevicePath != "" && checking == false )	//外部から指示された場合は、ここでは何もしない（再に開いているかもしれない）
				{
					open_port(HID.DevicePath);
				}
			}
		}

		//デバイスのオープンに失敗した時には、このイベントは発生しないのでハイロジックへの対処はない。

		//デバイスが外れた時のイベント
		private void HID_OnSpecifiedDeviceRemoved(object sender, System.EventArgs e)
		{
			if (this.InvokeRequired == true)
			{
				this.Invoke(new EventHandler(HID_OnSpecifiedDeviceRemoved), new object[] { sender, e });
			}
			else
			{
               	// Removal only clears the flag; the pipes, receiver and HID object are kept for
               	// the next arrival.
               	opened = false;
			}
		}

		//デバイスが何らかの理由でロストしたとき
		private void HID_OnDeviceLoosed(object sender, System.EventArgs e)
		{
			if (this.InvokeRequired == true)
			{
				this.Invoke(new EventHandler(HID_OnDeviceLoosed), new object[] { sender, e });
			}
			else
			{
			}
		}

		//デバイスが見つからなかったのでオープンできないときに呼ばれる
		private void USBPortmissing()
		{
			opened = false;
		}

		//COMポートからの報告
		//１バイトずつ読まれると遅いが、事故防止を優先する。
		private void COM_OnDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			if (this.InvokeRequired == true)
			{
				this.Invoke(new SerialDataReceivedEventHandler(COM_OnDataReceived), new object[] { sender, e });
			}
			else
			{
				// Serial frames are four bytes: control code, two data bytes and a 0x0d
				// terminator.
				byte[] b = new byte[4];
				if (COMreciever != null)
				{
					int number = COM.BytesToRead;
					// stack holds 256 bytes; what does not fit stays pending for the next read, and
					// only the bytes the read returned are counted.
					stackpointer += COM.Read(stack, stackpointer, Math.Min(number, stack.Length - stackpointer));
					// Loops as long as a whole frame could be in the accumulator, so several
					// frames read in one event are all handled.
					while (stackpointer >= 4)
					{
						for (int i = 0; i < b.Length; i++)
						{ b[i] = stack[i]; }
						// Resynchronizes on the terminator: if byte 3 is not 0x0d, one byte is
						// dropped and the test repeats. Example: stack X,C,a,b,0D with
						// stackpointer 5 fails, shifts to C,a,b,0D with stackpointer 4, then
						// passes as frame C,a,b and stackpointer becomes 0.
						if (b[3] == 0x0d )
						{
							if (b[0] == (int)NUMERICS.CONTROL.PLEASE_LOOK)
							{
								// temp[1] keeps its value after the full frame is delivered; it
								// returns to 0 only through Clear_temp, so until then every
								// PLEASE_LOOK frame is treated as a second half.
								if (temp[1] == 0)	//最初は待つ
								{
									temp[1] = b[1];
									temp[2] = b[2];
								}
								else
								{
									temp[3] = b[1];
									temp[4] = b[2];
									COMreciever.data_alival(temp);
								}
							}
							else
							{ COMreciever.data_alival(b); }
							// Consumes the frame by moving the remaining bytes to the front of the
							// accumulator.
							for (int i = 4; i < stackpointer; i++)
							{ stack[i - 4] = stack[i]; }
							stackpointer -= 4;
						}
						else
						{
							for (int i = 1; i < stackpointer; i++)
							{ stack[i - 1] = stack[i]; }
							stackpointer -= 1;
						}
					}
				}
				else
				{
					// Without a receiver the incoming bytes are thrown away so the port's input
					// buffer does not fill.
					COM.DiscardInBuffer();
				}
			}
		}

		//待ち行列の時間監視スレッドからリセット
		private void Clear_temp()
		{
			temp[1] = 0;
		}

		//COMポート受信異常時の穴埋め
		private void COM_OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			if (this.InvokeRequired == true)
			{
                this.Invoke(new SerialErrorReceivedEventHandler(COM_OnErrorReceived), new object[] { sender, e });
			}
			else
			{
				// On a serial error only the output buffer is discarded; received bytes and the
				// accumulator are kept.
				COM.DiscardOutBuffer();
			}
		}

		public bool isOpen
		{ get { return opened; } }


		/// <summary>
		/// 送受信の専用チャンネル確保
		/// </summary>
		public object alocate_pipe()
		{
			// lock(this) makes the check and the claim of the alocate flag one step, so two
			// threads cannot take the same pipe. Returns the first free pipe, or null when all
			// four are taken or `which` is unknown; each pipe taken must go back through
			// release_pipe.
			switch( which )
			{
				case (int)Which.HID:
					lock (this)
					{
						for (int i = 0; i < HID_pipes.Length; i++)
						{
							if (HID_pipes[i].alocate == false)
							{
								HID_pipes[i].alocate = true;
								return HID_pipes[i];
							}
						}
					}
					break;
				case (int)Which.COM:
					lock (this)
					{
						for (int i = 0; i < COM_pipes.Length; i++)
						{
							if (COM_pipes[i].alocate == false)
							{
								COM_pipes[i].alocate = true;
								return COM_pipes[i];
							}
						}
					}
					break;
				case (int)Which.ASCOM:
					lock (this)
					{
						for (int i = 0; i < ASCOM_pipes.Length; i++)
						{
							if (ASCOM_pipes[i].alocate == false)
							{
								ASCOM_pipes[i].alocate = true;
								return ASCOM_pipes[i];
							}
						}
					}
					break;
				default:
					break;
			}
			return null;
		}


		/// <summary>
		/// 送受信の専用チャンネル開放
		/// </summary>
		/// <param name="pipe"></param>
		public void release_pipe(object pipe)
		{
			// Finds the pipe by Equals after casting to the current link's communicator type; a
			// pipe of another type makes the cast throw InvalidCastException, and a pipe not in
			// the array, or null, leaves everything unchanged.
			switch (which)
			{
				case (int)Which.HID:
					#region 解放処理
					for (int i = 0; i < HID_pipes.Length; i++)
					{
						if (HID_pipes[i].Equals((HIDcomminucator)pipe) == true)
						{
							HID_pipes[i].alocate = false;
							return;
						}
					}
					#endregion
					break;
				case (int)Which.COM:
					#region 解放処理
					for (int i = 0; i < COM_pipes.Length; i++)
					{
						if (COM_pipes[i].Equals((COMcomminucator)pipe) == true)
						{
							COM_pipes[i].alocate = false;
							return;
						}
					}
					#endregion
					break;
				case (int)Which.ASCOM:
					#region 解放処理
					for (int i = 0; i < ASCOM_pipes.Length; i++)
					{
						if (ASCOM_pipes[i].Equals((ASCOMcomminucator)pipe) == true)
						{
							ASCOM_pipes[i].alocate = false;
							return;
						}
					}
					#endregion
					break;
				default:
					break;
			}

		}


		/// <summary>
		/// For HID the receiver's value is set by HIDcomminucator.send from an ACCEPT reply; 0 is
		/// returned when not open and always for ASCOM.
		/// </summary>
		public byte HardRevision
		{
			get
			{
				if( opened == false )
				{ return 0; }

				switch( which )
				{
					case (int)Which.HID:
						return HIDreciever.HardRevision;
					case (int)Which.COM:
						return COMreciever.HardRevision;
					case (int)Which.ASCOM:
						return 0;
					default:
						return 0;
				}
			}
		}

		public byte SoftRevision
		{
			get
			{
                if (opened == false)
				{ return 0; }

				switch (which)
				{
					case (int)Which.HID:
						return HIDreciever.SoftRevision;
					case (int)Which.COM:
						return COMreciever.SoftRevision;
					case (int)Which.ASCOM:
						return 0;
					default:
						return 0;
				}
			}
		}

		/// <summary>
		/// Reports the HID device path, the serial port name or the configured ASCOM setting, and
		/// an empty string while not open.
		/// </summary>
		public string DevicePath
		{
			get
			{
				if (opened == false)
				{ return ""; }

				switch (which)
				{
					case (int)Which.HID:
						return HID.DevicePath;
					case (int)Which.COM:
						return COM.PortName;
					case (int)Which.ASCOM:
						return CurS.COMport;
					default:
						return "";
				}
			}
		}

		/// <summary>
		/// Has no `opened` check, unlike Get_response and start; the pipe must be one handed out by
		/// alocate_pipe for the current link or the cast throws.
		/// </summary>
		public void Set_command(object pipe, COM_buffer value)
		{
			switch (which)
			{
				case (int)Which.HID:
					((HIDcomminucator)pipe).set_command = value;
					break;
				case (int)Which.COM:
					((COMcomminucator)pipe).set_command = value;
					break;
				case (int)Which.ASCOM:
					((ASCOMcomminucator)pipe).set_command = value;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// While closed, an empty COM_buffer is returned instead of whatever the pipe last held.
		/// </summary>
		public COM_buffer Get_response(object pipe)
		{
			if (opened == false)
			{ return new COM_buffer(); }

			switch (which)
			{
				case (int)Which.HID:
					return ((HIDcomminucator)pipe).get_response;
				case (int)Which.COM:
					return ((COMcomminucator)pipe).get_response;
				case (int)Which.ASCOM:
					return ((ASCOMcomminucator)pipe).get_response;
				default:
					break;
			}
			return new COM_buffer();
		}

		//通信開始
		public bool start(object pipe, System.Threading.ManualResetEvent wakeme)
		{
			// open_port, close_port and get_ports call the pipe's start directly, since opened is
			// still false during the handshake and this check would refuse it.
			if (opened == false)
				return false;
			switch (which)
			{
				case (int)Which.HID:
					return ((HIDcomminucator)pipe).start(wakeme);
				case (int)Which.COM:
					return ((COMcomminucator)pipe).start(wakeme);
				case (int)Which.ASCOM:
					return ((ASCOMcomminucator)pipe).start(wakeme);
				default:
					break;
			}
			return false;
		}
		//busy判定
		public bool busy(object pipe)
		{
			// An unknown link reports busy, so a caller that waits for not-busy never uses it.
			switch (which)
			{
				case (int)Which.HID:
					return ((HIDcomminucator)pipe).busy;
				case (int)Which.COM:
					return ((COMcomminucator)pipe).busy;
				case (int)Which.ASCOM:
					return ((ASCOMcomminucator)pipe).busy;
				default:
					break;
			}
			return true;
		}

		/// <summary>
		/// Returns whether the device answered ACCEPT with REG (and T_START with REG when
		/// TS_ST_mode is above 0). opened is cleared first, so a failed attempt leaves the port
		/// marked closed.
		/// </summary>
		public bool open_port(string devicepath)
		{

			// A fresh unsignalled event, passed as the wake handle to each start call made here
			// and disposed when the method ends.
			using (ManualResetEvent force = new ManualResetEvent(false))
			{
				opened = false;

				object pipe = null;

				checking = true;
				switch (which)
				{
					case (int)Which.HID:
						if (HID != null)
						{
							// A different path first drops the device the HID layer currently
							// holds, before the IDs and new path are set.
							if (HID.DevicePath != devicepath)
							{
								HID.remove_specified_device();
							}

							HID.ProductId = int.Parse(p_ID, NumberStyles.HexNumber);
							HID.VendorId = int.Parse(v_ID, NumberStyles.HexNumber);
							HID.DevicePath = devicepath;
							try
							{
								// Work starts only when a device with the IDs and path is present;
								// if no pipe is free the device is dropped again and opened stays
								// false.
								if (HID.CheckMatchedDevicePresent())
								{
									pipe = alocate_pipe();
									if (pipe != null)
									{
										HIDcomminucator hid = (HIDcomminucator)pipe;

										// The receiver must point at the device before start,
										// since the pipe sends through the receiver's device and
										// gets ILLEAGLE when it is null.
										HIDreciever.device = HID.SpecifiedDevice;

										hid.set_command = new COM_buffer((int)NUMERICS.USBCOM.ACCEPT, 0);
										hid.start(force);
										opened = (hid.get_response.control == (int)NUMERICS.CONTROL.REG );
										if (CurS.TS_ST_mode > 0 && opened == true)
										{
											hid.set_command = new COM_buffer((int)NUMERICS.USBCOM.T_START, 0);
											hid.start(force);
											opened &= (hid.get_response.control == (int)NUMERICS.CONTROL.REG );
										}
									}
									else
									{
										HID.remove_specified_device();
									}
								}
							}
							catch
							{ }
							finally
							{
								if (pipe != null)
								{ release_pipe(pipe); }
							}
						}
						break;
					case (int)Which.COM:
						if (COM != null)
						{
							// Any port left open is closed before the name changes, so the open
							// below always uses the new name.
							if (COM.IsOpen == true)
							{ COM.Close(); }
							COM.PortName = devicepath;
							try
							{
								// A missing or busy port throws here; the catch leaves opened
								// false.
								COM.Open();
								if (COM.IsOpen == true)
								{
									pipe = alocate_pipe();
									if (pipe != null)
									{
										COMcomminucator com = (COMcomminucator)pipe;

										COMreciever.device = COM;

										com.set_command = new COM_buffer((int)NUMERICS.USBCOM.ACCEPT, 0);
										com.start(force);
										opened = (com.get_response.control == (int)NUMERICS.CONTROL.REG );
										if (CurS.TS_ST_mode > 0 && opened == true)
										{
											com.set_command = new COM_buffer((int)NUMERICS.USBCOM.T_START, 0);
											com.start(force);
											opened &= (com.get_response.control == (int)NUMERICS.CONTROL.REG );
										}
									}
									else
									{
										COM.Close();
									}
								}
							}
							catch
							{ }
							finally
							{
								if (pipe != null)
								{ release_pipe(pipe); }
							}
						}
						break;
					case (int)Which.ASCOM:
						if (ASCOM != null && ASCOM.has_telescope == true)
						{
							// Reconnects from scratch: any existing connection is dropped, then a
							// failed connect is swallowed and read back through Connected.
							if (ASCOM.Connected)
							{ ASCOM.Connected = false; }

							try { ASCOM.Connected = true; }
							catch { }
							opened = ASCOM.Connected;
							// Here opened already comes from Connected, so an ACCEPT reply other
							// than REG does not clear it; it is cleared only when no pipe is free.
							if (opened)
							{

								pipe = alocate_pipe();
								if (pipe != null)
								{
									ASCOMcomminucator ascom = (ASCOMcomminucator)pipe;
									ascom.set_command = new COM_buffer((int)NUMERICS.USBCOM.ACCEPT, 0);
									ascom.start(force);
									if (ascom.get_response.control == (int)NUMERICS.CONTROL.REG)
									{ opened = true; }
								}
								else
								{
									ASCOM.Connected = false;
									opened = ASCOM.Connected;
								}
								// A parked telescope makes the method show a modal message again
								// and again until it is unparked or the connection drops, and the
								// result is whether it is still connected.
								if (opened && ASCOM.AtPark)
								{
									while( ASCOM.Connected && ASCOM.AtPark )
									{ MessageBox.Show("UNPARK please.", this.Text, MessageBoxButtons.OK); }
									opened = ASCOM.Connected;
								}
							}
						}
						break;
					default:
						break;
				}
				checking = false;
				force.Close();
				return opened;
			}
		}

		/// <summary>
		/// Returns whether the close went through; opened is cleared only in that case. Replies to
		/// T_FINISH and REFUSE are not checked, only that a pipe was free to send them.
		/// </summary>
		public bool close_port()
		{
			using (ManualResetEvent force = new ManualResetEvent(false))
			{
				bool req = false;

				object pipe = null;

				switch (which)
				{
					case (int)Which.HID:
						// Needs a known device path; T_FINISH goes out before REFUSE only when
						// TS_ST_mode is above 0 and the port is open, and the device is dropped
						// after both.
						if (HID != null && HID.DevicePath != "")
						{
							try
							{
								pipe = alocate_pipe();
								if (pipe != null)
								{
									HIDcomminucator hid = (HIDcomminucator)pipe;

									HIDreciever.device = HID.SpecifiedDevice;
									if (CurS.TS_ST_mode > 0 && opened == true)
									{
										hid.set_command = new COM_buffer((int)NUMERICS.USBCOM.T_FINISH, 0);
										hid.start(force);
									}
									hid.set_command = new COM_buffer((int)NUMERICS.USBCOM.REFUSE, 0);
									hid.start(force);

									HID.remove_specified_device();
									req = true;
								}
							}
							catch
							{ }
							finally
							{
								if (pipe != null)
								{ release_pipe(pipe); }
							}
						}
						break;

					case (int)Which.COM:
						// Mirrors the HID branch, ending with the port closed; with no free pipe
						// the port stays open and false is returned.
						if (COM != null && COM.IsOpen == true)
						{
							try
							{
								pipe = alocate_pipe();
								if (pipe != null)
								{
									COMcomminucator com = (COMcomminucator)pipe;

									COMreciever.device = COM;
									if (CurS.TS_ST_mode > 0 && opened == true)
									{
										com.set_command = new COM_buffer((int)NUMERICS.USBCOM.T_FINISH, 0);
										com.start(force);
									}
									com.set_command = new COM_buffer((int)NUMERICS.USBCOM.REFUSE, 0);
									com.start(force);

									COM.Close();
									req = true;
								}
							}
							catch
							{ }
							finally
							{
								if (pipe != null)
								{ release_pipe(pipe); }
							}
						}
						break;
					case (int)Which.ASCOM:
						if (ASCOM != null && ASCOM.has_telescope == true && ASCOM.Connected == true)
						{
							try
							{
								pipe = alocate_pipe();
								if (pipe != null)
								{
									ASCOMcomminucator ascom = (ASCOMcomminucator)pipe;
									ascom.set_command = new COM_buffer((int)NUMERICS.USBCOM.REFUSE, 0);
									ascom.start(force);

									ASCOM.Connected = false;
								}
							}
							catch
							{ }
							finally
							{
								if (pipe != null)
								{ release_pipe(pipe); }
							}
							// The result comes from Connected itself, so a disconnect that threw
							// inside the try is reported as failure.
							req = (ASCOM.Connected == false);
						}
						break;
					default:
						break;
				}
				force.Close();
				if (req == true)
				{ opened = false; }
				return req;
            }
        }

		/// <summary>
		/// The first two letters of the current culture's name pick Japanese or English text. Codes
		/// from several NUMERICS enums share one switch, so their values must all differ, since
		/// duplicate case labels do not compile; an unknown code yields an empty string.
		/// </summary>
		public static string error_message(byte code)
		{
            string error = "";

            if (Thread.CurrentThread.CurrentCulture.Name.Substring(0, 2) != "ja")
            {
                switch (code)
                {
                    case (int)NUMERICS.ERRORS.COMERR.ABORT: error = "Abort."; break;

                    case (int)NUMERICS.ERRORS.COMERR.COMMAND: error = "Transmission command error."; break;
                    case (int)NUMERICS.ERRORS.COMERR.FORMAT: error = "Transmission format error."; break;
                    case (int)NUMERICS.ERRORS.COMERR.TOUT: error = "Transmission Timeout."; break;
                    case (int)NUMERICS.ERRORS.COMERR.ERR: error = "Transmission error."; break;
                    case (int)NUMERICS.ERRORS.COMMERR.BUSY: error = "Port busy."; break;

                    case (int)NUMERICS.ERRORS.RES.NONE: error = "No response."; break;
                    case (int)NUMERICS.ERRORS.RES.NACK: error = "Negative response."; break;
                    case (int)NUMERICS.ERRORS.RES.TOUT: error = "Response timeout."; break;
                    case (int)NUMERICS.ERRORS.RES.COMMAND: error = "Invalid command."; break;
                    case (int)NUMERICS.ERRORS.RES.NODATA: error = "No data response."; break;
                    case (int)NUMERICS.ERRORS.RES.CRC: error = "CRC error."; break;

                    case (int)NUMERICS.ERRORS.COMMERR.ILLEAGLE: error = "Port not Open"; break;
                    case (int)NUMERICS.ERRORS.COMMERR.PIPE: error = "No Pipe"; break;
                    case (int)NUMERICS.ERRORS.COMMERR.EXCEPTION: error = "Communication error"; break;
                    case (int)NUMERICS.ERRORS.COMMERR.OTHER: error = "Port error"; break;

                    default: break;
                };
            }
            else
            {
                switch (code)
                {
                    case (int)NUMERICS.ERRORS.COMERR.ABORT: error = "中断"; break;

                    case (int)NUMERICS.ERRORS.COMERR.COMMAND: error = "コマンド エラー"; break;
                    case (int)NUMERICS.ERRORS.COMERR.FORMAT: error = "フォーマット エラー"; break;
                    case (int)NUMERICS.ERRORS.COMERR.TOUT: error = "タイムアウト"; break;
                    case (int)NUMERICS.ERRORS.COMERR.ERR: error = "送信エラー"; break;
                    case (int)NUMERICS.ERRORS.COMMERR.BUSY: error = "ビジー"; break;

                    case (int)NUMERICS.ERRORS.RES.NONE: error = "無応答"; break;
                    case (int)NUMERICS.ERRORS.RES.NACK: error = "否定応答"; break;
                    case (int)NUMERICS.ERRORS.RES.TOUT: error = "受信タイムアウト"; break;
                    case (int)NUMERICS.ERRORS.RES.COMMAND: error = "コマンド拒否"; break;
                    case (int)NUMERICS.ERRORS.RES.NODATA: error = "データ応答なし"; break;
                    case (int)NUMERICS.ERRORS.RES.CRC: error = "ＣＲＣ異常"; break;

                    case (int)NUMERICS.ERRORS.COMMERR.ILLEAGLE: error = "ポート未オープン"; break;
                    case (int)NUMERICS.ERRORS.COMMERR.PIPE: error = "パイプ取得失敗"; break;
                    case (int)NUMERICS.ERRORS.COMMERR.EXCEPTION: error = "通信失敗"; break;
                    case (int)NUMERICS.ERRORS.COMMERR.OTHER: error = "ポート異常"; break;

                    default: break;
                };
            }

			return error;
		}

		/// <summary>
		/// Probes every candidate with ACCEPT and returns the paths or names that answered REG,
		/// sending REFUSE to each one found. It ends with opened false, so a port that was open
		/// before reads as closed afterwards.
		/// </summary>
		public System.Collections.ArrayList get_ports(int count)
		{
			System.Collections.ArrayList ports = new System.Collections.ArrayList();

			using (ManualResetEvent force = new ManualResetEvent(false))
			{
				object pipe = null;

				COM_buffer accept = new COM_buffer((int)NUMERICS.USBCOM.ACCEPT,0);
				COM_buffer clear = new COM_buffer((int)NUMERICS.USBCOM.REFUSE, 0);

				switch (which)
				{
					case (int)Which.HID:
						if (HID != null)
						{
							// opened is held true for the whole scan so the HID arrival handler
							// does not call open_port while devices are being tried.
							opened = true;
							HID.ProductId = int.Parse(p_ID, NumberStyles.HexNumber);
							HID.VendorId = int.Parse(v_ID, NumberStyles.HexNumber);
							pipe = alocate_pipe();
							if (pipe != null)
							{
								HIDcomminucator hid = (HIDcomminucator)pipe;
								System.Collections.ArrayList allports = HID.getMatchedDevices();
								foreach (string port in allports)
								{
									bool get = false;
									HID.DevicePath = port;
									try
									{
										get = HID.CheckMatchedDevicePresent();
										if (get)
										{
											HIDreciever.device = HID.SpecifiedDevice;
											hid.set_command = accept;
											hid.start(force);
											if (hid.get_response.control == (int)NUMERICS.CONTROL.REG)
											{
												ports.Add(HID.DevicePath);
												hid.set_command = clear;
												hid.start(force);
											}
										}
									}
									catch
									{ }
									finally
									{
										// Each device that was found present is dropped again in
										// finally, whatever its reply.
										if (get)
											HID.remove_specified_device();
									}
									// Handles pending window messages between probes, including
									// events that receive threads have passed to this form with
									// Invoke.
									Application.DoEvents();
								}
								allports.Clear();
								allports = null;
							}
							if (pipe != null)
							{ release_pipe(pipe); }
							opened = false;
						}
						break;
					case (int)Which.COM:
						if (COM != null)
						{
							if (COM.IsOpen == true)
							{ COM.Close(); }
							opened = false;

							// Candidates are COM1 to COMcount, capped at 256; e.g. count 4 tries
							// COM1, COM2, COM3 and COM4, and count 0 or less tries none.
							if (count > 256)
								count = 256;
							pipe = alocate_pipe();
							if (pipe != null)
							{
								COMcomminucator com = (COMcomminucator)pipe;

								for( int i = 1; i <= count; i++ )
								{
									string port = "COM" + i;

									COM.PortName = port;
									try
									{
										COM.Open();

										com.set_command = accept;
										COMreciever.device = COM;
										com.start(force);

										if (com.get_response.control == (int)NUMERICS.CONTROL.REG)
										{
											ports.Add(COM.PortName);
											com.set_command = clear;
											com.start(force);
										}
									}
									catch
									{ }
									finally
									{
										// Every candidate port is closed in finally, whether it
										// answered or threw.
										if (COM.IsOpen == true)
										{ COM.Close(); }
                                    }
									Application.DoEvents();
								}
							}
							if (pipe != null)
							{ release_pipe(pipe); }
						}
						break;
					case (int)Which.ASCOM:
						// ASCOM is not probed; the configured setting is listed whenever a
						// telescope is present.
						if (ASCOM != null && ASCOM.has_telescope == true)
						{
							ports.Add(CurS.COMport);
						}
						break;
					default:
						break;
				}
				force.Close();
            }
			return ports;
		}



	}// classの外郭。いじらないでね！！！！

}//外郭
