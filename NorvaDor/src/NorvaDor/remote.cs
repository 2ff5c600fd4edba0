/*
 * Accepts one remote TCP client at a time on the configured listen port and turns short ASCII text
 * commands into the same actions the main form's buttons perform. A background listener thread
 * polls for pending connections and hands the accepted socket to a connection thread only while no
 * socket is held. That thread checks the peer against the configured client address, reports
 * connection state to the form, and passes each received chunk to the command parser. The parser
 * replies with the command word plus "ACCEPTED." or "REJECTED." and refreshes a heartbeat
 * timestamp. A session ends on disconnect or six seconds without a command, and clearing the
 * shared socket lets the listener accept the next client.
 */
using System;
using System.Drawing; //220612 added
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorvaDor {
  class Remote {
    private main pForm;
    private TcpListener server;
    private IPAddress LocalIP;
    private Thread Listener;
    private Thread connction;
    /// <summary>
    /// The client socket, shared by both threads; null means the listener may accept a new client.
    /// </summary>
    private Socket sok;
    private IPEndPoint Me;
    private IPEndPoint You;
    /// <summary>
    /// Tick count of the last parsed command, compared by the connection loop against
    /// Environment.TickCount.
    /// </summary>
    private int timetick;
    private bool remote_connection;

    public Remote(main pForm) {
      this.pForm = pForm;
      server = new TcpListener(IPAddress.Any, pForm.S.current.listenport);
      // Keeps any other socket from binding the same port while this listener holds it.
      server.ExclusiveAddressUse = true;
      Listener = new Thread(Listener_worker);
      Listener.Name = "Listener";
      Listener.Start();
    }
    ~Remote() {
      abort();
    }
    internal void abort() {
      if (connction != null && connction.IsAlive) { connction.Abort(); }
      if (Listener != null && Listener.IsAlive) { Listener.Abort(); }
    }
    internal bool Remote_Connection {
      get { return remote_connection; }
      set { remote_connection = value; }
    }
    private void Listener_worker() {
      try {
        server.Start();
        while (true) {
          if (server == null) { break; }
          // The sok == null test limits the listener to one client; further pending connections
          // wait in the backlog until the current session clears sok.
          if (server.Pending() && sok == null) {
            sok = server.AcceptSocket();
            connction = new Thread(connction_worker);
            connction.Name = "connection";
            connction.Start();
          }
          // Polls every 100 ms rather than blocking in AcceptSocket, so the loop regains control
          // between checks.
          Thread.Sleep(100);
        }
      } catch (SocketException) {
      } finally {
        if (sok != null && sok.Connected) { sok.Close(); }
        server.Stop();
        server = null;
      }
    }
    private void connction_worker() {
      Byte[] bytes = new Byte[256];
      Int32 len = 0;
      Int32 i = 0;
      bool aplayble = false;
      if (sok.Connected) {
        You = (IPEndPoint)sok.RemoteEndPoint;
        // An empty client address admits any peer; otherwise the name is resolved through DNS and
        // the peer address must equal one of the results.
        if (pForm.S.current.clientaddress == "") {
          aplayble = true;
        } else {
          IPAddress[] IPs = Dns.GetHostAddresses(pForm.S.current.clientaddress);
          foreach (IPAddress C in IPs) {
            if (C.Equals(You.Address)) {
              aplayble = true;
              break;
            }
          }
        }
        if (aplayble) {
          remote_connection = true;
          pForm.remote_state(remote_connection);
          timetick = Environment.TickCount;
          while (sok.Connected) {
            // Receive takes at most 256 bytes, so longer input is read over several passes and
            // each chunk is parsed as a separate command.
            len = sok.Available;
            if (len > 0) {
              try { i = sok.Receive(bytes, 0, Math.Min(len, bytes.Length), SocketFlags.None); }
              catch { i = 0; }
              if (i > 0) {
                data_analize(bytes, i);
              }
            }
            Thread.Sleep(50);
            // Only data_analize refreshes timetick, so a client must send some command, for
            // example HEARTBEAT, at least every 6000 ms to stay connected.
            if (Environment.TickCount - timetick > 6000) { break; } //heartbeat timeout.
          }
          remote_connection = false;
          pForm.remote_state(remote_connection);
        }
        // Rejected peers arrive here directly and are disconnected without any reply.
        sok.Shutdown(SocketShutdown.Both);
        sok.Close();
      }
      // Clearing sok reopens the listener's accept condition.
      sok = null;
    }
    internal bool send(string text) {
      // True only when Send reports every byte written; empty text sends nothing and returns
      // false.
      if (sok.Connected && text.Length > 0) {
        Encoding encoding = Encoding.ASCII;
        byte[] bytes;
        bytes = encoding.GetBytes(text);
        if (bytes.Length == sok.Send(bytes, 0, bytes.Length, SocketFlags.None)) { return true; }
      }
      return false;
    }
    private void data_analize(byte[] bytes, int len) {
      Encoding encoding = Encoding.ASCII;
      // Upper-casing makes commands case-insensitive; "search 3" splits to {"SEARCH","3"}.
      // Line-end characters are not separators, so they stay in the last token, and consecutive
      // separators yield empty tokens.
      string given = encoding.GetString(bytes, 0, len).ToUpper();
      string[] com = given.Split(new char[] { ' ', ',', '\t' });
      // Synthetic right-button click handed to the move handlers as if a direction control were
      // pressed.
      MouseEventArgs e = new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0);
      bool retVal = true;
      string reply = "ACCEPTED.";
      // True only when the release group is enabled and its thread is running; gates PAUSE/RESUME
      // and the exposure part of WHAT'SUP.
      bool relinwork = (pForm.release_group.Enabled == true) && pForm.releaseThread != null && pForm.releaseThread.IsAlive == true;

      switch (com[0]) {
        case "SHOOT": if (pForm.release_group.Enabled == true) { pForm.release_Click(this, new EventArgs()); } else { retVal = false; } break;
        case "PAUSE":
        // PAUSE and RESUME reach the same pause handler.
        case "RESUME": if (relinwork) { pForm.pause_Click(this, new EventArgs()); } else { retVal = false; } break;
        // RA+ maps to West, RA- to East, DEC+ to North, DEC- to South; each DOWN calls the press
        // handler and each UP the release handler.
        case "RA+DOWN": if (pForm.switch_group.Enabled) { pForm.moveC_MouseDown(pForm.West, e); } else { retVal = false; } break;
        case "RA+UP": if (pForm.switch_group.Enabled) { pForm.moveC_MouseUp(pForm.West, e); } else { retVal = false; } break;
        case "RA-DOWN": if (pForm.switch_group.Enabled) { pForm.moveC_MouseDown(pForm.East, e); } else { retVal = false; } break;
        case "RA-UP": if (pForm.switch_group.Enabled) { pForm.moveC_MouseUp(pForm.East, e); } else { retVal = false; } break;
        case "DEC+DOWN": if (pForm.switch_group.Enabled) { pForm.moveC_MouseDown(pForm.North, e); } else { retVal = false; } break;
        case "DEC+UP": if (pForm.switch_group.Enabled) { pForm.moveC_MouseUp(pForm.North, e); } else { retVal = false; } break;
        case "DEC-DOWN": if (pForm.switch_group.Enabled) { pForm.moveC_MouseDown(pForm.South, e); } else { retVal = false; } break;
        case "DEC-UP": if (pForm.switch_group.Enabled) { pForm.moveC_MouseUp(pForm.South, e); } else { retVal = false; } break;
        case "ACC": if (pForm.switch_group.Enabled) { pForm.accel_Click(pForm.accel, new EventArgs()); } else { retVal = false; } break;
        case "MAN.GUIDE": if (pForm.manual.Enabled) { pForm.manual_Click(this, new EventArgs()); } else { retVal = false; } break;
        case "AUTO.GUIDE": if (pForm.autoguide_group.Enabled == true) { pForm.Lock_ON_Click(this, new EventArgs()); } else { retVal = false; } break;
        case "SEARCH": retVal = SEARCH(com); break;
        case "CENTERING": retVal = CENTERING(); break;
        case "CALIBRATE": if (pForm.autoguide_group.Enabled == true) { pForm.Leanning_Click(this, new EventArgs()); } else { retVal = false; } break;
        case "RESET": retVal = RESET(com); break;
        // Status words are appended to the reply, e.g. "WHAT'SUP ACCEPTED. TRACKING EXPOSE_PAUSE".
        case "WHAT'SUP": reply += WHATSUP(relinwork); break;
        // BYE and HEARTBEAT are always accepted; HEARTBEAT only serves to refresh the timer below.
        case "BYE": pForm.bye(); break;
        case "HEARTBEAT": break;
        default: retVal = false; break;
      }
      send(com[0] + " " + (retVal ? reply : "REJECTED."));
      timetick = Environment.TickCount; //heartbeat
    }
    /// <summary>
    /// Examines only the first address: returns it if its text form matches the requested family,
    /// judged by whether it contains a dot, otherwise null.
    /// </summary>
    private IPAddress select_IP(IPAddress[] IPs, bool ipv6) {
      IPAddress addr = null;
      foreach (IPAddress one in IPs) {
        if (ipv6) {
          if (one.ToString().IndexOf('.') > 0) { break; } //found IPv4
          addr = one;
          break;
        } else {
          if (one.ToString().IndexOf('.') <= 0) { break; } //not found IPv4
          addr = one;
          break;
        }
      }
      return (addr);
    }
    private bool CENTERING() {
      bool retVal = true;
      // Always reports accepted, whatever the capture handler does.
      pForm.video.CaptureForm_DoubleClick(this, new EventArgs());
      return (retVal);
    }
    private bool SEARCH(string[] com) {
      bool retVal = true;
      // "SEARCH" alone runs Centering_Click; "SEARCH n" passes n as magnitude (1 if it does not
      // parse) to get_Brightest; more arguments are rejected.
      if (pForm.Centering.Enabled == true) {
        if (com.Length == 1) {
          pForm.Centering_Click(this, new EventArgs());
        } else if (com.Length == 2) {
          int mag = 1;
          try { mag = int.Parse(com[1]); } catch { }
          pForm.video.get_Brightest(mag);
        } else { retVal = false; }
      } else { retVal = false; }
      return (retVal);
    }
    private bool RESET(string[] com) {
      bool retVal = true;
      // Refused while tracking; "RESET dec" keeps the stored east flag, "RESET dec east" sets
      // both.
      if (!pForm.tracking) {
        if (com.Length == 2) {
          retVal = reset_rates(com[1]);
        } else if (com.Length == 3) {
          retVal = reset_rates(com[1], com[2]);
        } else { retVal = false; }
      } else { retVal = false; }
      return (retVal);
    }
    private string WHATSUP(bool relinwork) {
      string retVal = "";
      if (pForm.lockon_wait) {
        retVal += " LOCKON_WAIT";
      } else if (pForm.lockon) {
        retVal += " LOCKON";
      } else if (pForm.tracking) {
        retVal += " TRACKING";
      } else {
        retVal += " IDLE";
      }
      if (relinwork) {
        if (pForm.REL.Pause) {
          retVal += " EXPOSE_PAUSE";
        } else {
          retVal += " EXPOSE_SEQUENCE";
        }
      } else {
        retVal += " EXPOSE_IDLE";
      }
      return (retVal);
    }
    /// <summary>
    /// tel_EAST.ToString() gives "True" or "False", which bool.Parse reads back, as it also reads
    /// the upper-cased "TRUE".
    /// </summary>
    private bool reset_rates(string sdec) { return (reset_rates(sdec, pForm.S.current.myrates.tel_EAST.ToString())); }
    private bool reset_rates(string sdec, string seast) {
      //ア軸のみリセット
      Settings set = pForm.S.current;
      double dec = set.myrates.CALDEC;
      bool east = set.myrates.tel_EAST;
      // Any parse failure sets dec to -360 so the range check rejects it.
      try { dec = double.Parse(sdec); east = bool.Parse(seast); } catch { dec = -360; }
      if (dec < -90 || 90 < dec) { return (false); }
      //ア軸のみ補正する
      rates newrates = new rates(set.myrates);
      // X speeds scale by cos(dec)/cos(calibration dec): calibrated at 0° and reset to 60° gives
      // 0.5, halving them; a changed east flag negates the ratio. Y speeds are copied unchanged.
      double ratio = Math.Cos(dec * Math.PI / 180d) / Math.Cos(set.myrates.CALDEC * Math.PI / 180d);
      if (set.myrates.tel_EAST != east) { ratio *= -1; }
      for (int i = 0; i < 4; i++) newrates.Xspeed[i] = set.myrates.Xspeed[i] * ratio;
      newrates.Xfreerun = set.myrates.Xfreerun * ratio;

      //register rates
      for (int i = 0; i <= 3; i++) {//軸毎に初期化
        // Entries 0 to 3 are created on demand; backlash[i / 2] gives indices 0,1 the first value
        // and 2,3 the second.
        if (pForm.LEAN[i] == null) {
          pForm.LEAN[i] = new Lean(pForm, i, set.leanningCount);
        }
        pForm.LEAN[i].B.Xspeed = newrates.Xspeed[i];
        pForm.LEAN[i].B.Yspeed = newrates.Yspeed[i];
        pForm.LEAN[i].B.backlash = newrates.backlash[i / 2];
        pForm.LEAN[i].B.Xfreerun = newrates.Xfreerun;
        pForm.LEAN[i].B.Yfreerun = newrates.Yfreerun;
        pForm.LEAN[i].B.scale = newrates.scale;
      }
      set.cur_tel_EAST = east;
      // Entry 4 takes the free-run speeds as its X and Y speeds.
      if (pForm.LEAN[4] == null) {
        pForm.LEAN[4] = new Lean(pForm, 4, set.leanningCount);
      }
      pForm.LEAN[4].B.Xspeed = newrates.Xfreerun;
      pForm.LEAN[4].B.Yspeed = newrates.Yfreerun;
      // Only when ctrl.adjust() returns true are the scope size updated and the calibration flag
      // cleared; the method returns true either way.
      if (pForm.ctrl.adjust()) {
        pForm.video.set_scopesize(newrates.scopeRange);
        pForm.leaned = false; pForm.SetBackColor("Leanning", System.Drawing.Color.DarkOrange);
      }
      return (true);
    }
  }
}
