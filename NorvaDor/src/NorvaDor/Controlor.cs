/*
 * Turns the guide star's position in the video into timed guide pulses for a mount's four
 * directions, sent through the form's serial control unit. LeanningWorker calibrates first: it
 * measures free drift, then drives each direction with latch-on and latch-off commands, and adjust
 * turns the measured speed vectors into angles and opposite pairs. Once calibrated, moveTOpoint
 * splits the star's offset along two calibrated directions and takes off the backlash drift. It
 * then starts one worker thread per axis, each sending a pulse through send, and can retune
 * Vfactor or the backlash rates from the remaining error. send builds a command byte with
 * getCommand, passes it to the form, colors the buttons and handles errors, reopening the port on
 * a background thread. The calibration thread, the per-axis workers and the UI share state through
 * XDP/YDP, XMP/YMP and the form's LEAN array.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.Remoting.Messaging;

namespace NorvaDor {
    public class Controlor {
        /// <summary>
        /// A time unit equal to SW_ON latches the motor on until an SW_OFF is sent. Any value in
        /// between is a timed pulse, so the drive workers cap pulses at SW_ON - 1.
        /// </summary>
        public static readonly int SW_ON = 100;
        /// <summary>
        /// Latch-off value. send also treats any timeunit of zero or below as ending a latch.
        /// </summary>
        public static readonly int SW_OFF = 0;
        /// <summary>
        /// Still null when the constructor passes them into drive_params and move_params. The drive
        /// threads actually used are created later in moveTOpoint and stored on XDP/YDP.
        /// </summary>
        private Thread XcontrolThread = null;
        private Thread YcontrolThread = null;
        /// <summary>
        /// XMP serves East and West and YMP serves South and North, as chosen by getMP. Each
        /// records the control being sent and whether a latch-on is still active.
        /// </summary>
        public move_params XMP, YMP;

        private main pForm;
        /// <summary>
        /// Per-axis drive job: Lean, time, Bypass flag, log, thread and result. moveTOpoint writes
        /// it before starting the worker thread, which reads it. X starts on LEAN[0] and Y on
        /// LEAN[2].
        /// </summary>
        private drive_params XDP, YDP;
        /// <summary>
        /// Multipliers on each Lean's backlash. They start from the settings value and are rescaled
        /// by the residual error in moveTOpoint.
        /// </summary>
        public double XBLreductrate = 0;
        public double YBLreductrate = 0;
        /// <summary>
        /// Counts consecutive out-of-tolerance moves. A rate is adjusted only once its counter
        /// reaches DRtolerance; it then resets to zero, and an in-tolerance result also resets it.
        /// </summary>
        private int Xlastcal = 0;
        private int Ylastcal = 0;
        private int XBLlastcal = 0;
        private int YBLlastcal = 0;

        /// <summary>
        /// When true, moveTOpoint skips the post-move retuning block.
        /// </summary>
        private bool insttest = false;
        private Settings CurS = null;
        private Video video = null;
        /// <summary>
        /// Scope position recorded when calibration starts; evaluation warps back to it before
        /// testing.
        /// </summary>
        private Point scope_start_center;
        /// <summary>
        /// Angle in radians of each calibrated direction's speed vector, indexed by LEAN index 0 to
        /// 3. adjust fills it and moveTOpoint reads it.
        /// </summary>
        private double[] omega = new double[4];
        /// <summary>
        /// Counts consecutive SERVER_ERROR replies. send tolerates the first nine and fails from
        /// the tenth on; any success resets it.
        /// </summary>
        private int error_count = 0;
        /// <summary>
        /// Holds the port-reopen thread, so a new one is started only when none is alive.
        /// </summary>
        private Thread remaking = null;

        /// <summary>
        /// Takes the current settings and video from the form. Both axes start with the backlash
        /// reduction rate from settings.
        /// </summary>
        public Controlor(main form) {
            pForm = form;
            CurS = form.S.current;
            video = form.video;
            XDP = new drive_params(XcontrolThread, pForm.LEAN[0], 0, false, null);
            YDP = new drive_params(YcontrolThread, pForm.LEAN[2], 0, false, null);
            XBLreductrate = CurS.BLreductrate;
            YBLreductrate = CurS.BLreductrate;
            XMP = new move_params(XcontrolThread, null, 0, false);
            YMP = new move_params(YcontrolThread, null, 0, false);
        }

        /// <summary>
        /// Aborts any control thread still referenced when the object is finalized.
        /// </summary>
        ~Controlor() {
            if (XcontrolThread != null) XcontrolThread.Abort();
            if (YcontrolThread != null) YcontrolThread.Abort();
            XcontrolThread = null;
            YcontrolThread = null;
        }

        /// <summary>
        /// Finds a move control by name, ignoring case, and returns null when none matches.
        /// </summary>
        private Control get_target(string name) {
            foreach (Control c in pForm.moveC) {
                if (c.Name.ToUpper() == name.ToUpper()) {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns every move button to the idle DimGray color.
        /// </summary>
        private void BTclear() {
            foreach (Control c in pForm.moveC) pForm.SetBackColor(c.Name, System.Drawing.Color.DimGray);
        }

        /// <summary>
        /// Runs on its own background thread. Any error from closing the port is ignored, then the
        /// user is told and the port is opened again with an empty argument.
        /// </summary>
        private void remake_port(object e) {
            try {
                pForm.port.close_port();

            }
            catch {
            }
            MSGBOX.Show(pForm.LC.get_massage("制御装置が見つかりません。"), pForm.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
            pForm.port_open("");
        }

        /// <summary>
        /// Matches the exact, case-sensitive control name to its axis and returns null for anything
        /// else. send(Control, int) dereferences the result, so it must be given one of the four
        /// direction controls.
        /// </summary>
        internal move_params getMP(Control c) {
            switch (c.Name) {
                case "East":
                    return XMP;
                case "West":
                    return XMP;
                case "South":
                    return YMP;
                case "North":
                    return YMP;
            }
            return null;
        }

        /// <summary>
        /// Stores the control and interval on the axis params first. The string overload reads the
        /// button name back from mp.send_control.
        /// </summary>
        public bool send(Control c, int timeunit) {
            move_params mp = getMP(c);
            mp.send_control = c;
            mp.command_interval = timeunit;
            mp.th = null;
            return send(c.Name, timeunit);
        }

        /// <summary>
        /// Sends one command and updates the button color and the axis latch state. It returns true
        /// on success, or on a tolerated SERVER_ERROR.
        /// </summary>
        public bool send(string command, int timeunit) {
            bool returncode = false;
            Control c = null;
            move_params mp = null;
            string name = "";
            // Built before anything else, because for CHECK getCommand also clears all buttons and
            // both axes' latch state.
            byte[] buffering = getCommand(command, timeunit);
            c = get_target(command);
            if (c != null) {
                mp = getMP(c);
                if (mp != null) {
                    // A latch-on marks the axis as still moving, so its button stays red after the
                    // reply.
                    if (timeunit >= SW_ON) mp.still = true;
                    // Relies on send_control having been set, which send(Control, int) does before
                    // calling this overload.
                    name = mp.send_control.Name;
                    pForm.SetBackColor(name, System.Drawing.Color.DarkRed);
                }
            }
            // Only the first command byte travels with the time unit.
            COM_buffer buf = new COM_buffer(buffering[0], timeunit);
            COM_buffer rbuf = pForm.send_command(buf);
            // The unit is gone: re-open it on a thread of its own, one at a time.
            if ((rbuf.control == (byte)NUMERICS.ERRORS.COMMERR.ILLEAGLE || rbuf.control == (byte)NUMERICS.ERRORS.COMMERR.EXCEPTION) && (remaking == null || !remaking.IsAlive)) {
                remaking = new Thread(remake_port);
                remaking.IsBackground = true;
                remaking.Start();
            }
            // Success means the low seven bits of the reply are zero, whatever the top bit is; a
            // reply of 0x80 counts as success.
            returncode = (rbuf.control & 0x7F) == 0;
            if (mp != null) {
                // An off command ends the latch, and the button returns to gray unless a latch is
                // still active.
                if (timeunit <= 0) mp.still = false;
                if (mp.still == false) pForm.SetBackColor(name, System.Drawing.Color.DimGray);
            } else if (command.ToUpper() == "CHECK") BTclear();

            if (returncode == false) {
                string message = GenericPort.error_message(rbuf.control);
                if (message != "") {
                    // SERVER_ERROR is tolerated for a while. Counts 1 to 9 still return true, and
                    // from the tenth consecutive one send returns false and shows the message.
                    if ((rbuf.control & 0x7F) == (byte)ports.resulte_code.SERVER_ERROR) {
                        error_count++;
                        returncode = true;
                        if (error_count >= 10) returncode = false;
                    } else {
                        returncode = false;
                    }
                    if (returncode == false) MSGBOX.Show(message, pForm.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
                }
            } else {
                // Success clears the error streak and logs the command to the monitor window, if
                // one is open.
                error_count = 0;
                if (pForm.CMDMON != null && !pForm.CMDMON.IsDisposed) pForm.CMDMON.ADD(command + "(" + timeunit + ") " + returncode);
            }
            if (mp != null) {
                // The outcome is left on the axis params and send_control is cleared, so every
                // later send must set it again.
                mp.controlThreadinfo = returncode;
                mp.send_control = null;
            }
            return returncode;
        }

        /// <summary>
        /// Calibration routine, run on a worker thread. pForm.lean tells the form which Lean to
        /// feed with samples; it is set to 5 between phases.
        /// </summary>
        internal void LeanningWorker() {
            // Labels for LEAN indices 0 to 3 and for the free-run slot 4.
            string[] ws = new string[] { "RA-", "RA+", "DEC-", "DEC+", "FreeRun" };
            bool returncode = false;
            // Margin in pixels that OnTheLine uses to detect the star nearing an image edge.
            int xh = CurS.LineWidth;
            int last_ontheline = 0;
            int ontheline = 0;

            // Only the first five move controls are reset here.
            pForm.pseudo_lockon();
            for (int i = 0; i <= 4; i++) pForm.moveC[i].BackColor = System.Drawing.Color.DimGray;
            scope_start_center = video.ScopeCenter;

            // With a loaded calibration, measuring is skipped and the code goes straight to adjust
            // and evaluation.
            if (pForm.load_CAL) {
                returncode = true;
            } else {

                int dirf = 4;
                // Samples free drift until the buffer is half full and aborts if the star drifts
                // onto an edge first. A remote client gets "OUTBOUND" instead of a message box.
                if (CurS.useFreerun) {
                    pForm.SetText("Leanning", ws[dirf]);
                    pForm.LEAN[dirf].B.scale = video.scale;
                    pForm.lean = dirf;
                    while (pForm.LEAN[dirf].B.P.count < pForm.LEAN[dirf].B.P.length / 2) {
                        if (OnTheLine(xh, 0) > 0) {
                            returncode = false;
                            if (pForm.remote != null && pForm.remote.Remote_Connection) {
                                pForm.remote.send("OUTBOUND");
                            } else {
                                MSGBOX.Show(pForm.LC.get_massage("スコープの内側にガイド星を入れてください。"), pForm.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
                            }
                            goto out_cancel;
                        }
                        Thread.Sleep(100);
                    }
                    pForm.lean = 5;
                }
                // freerun is called whether or not useFreerun sampled anything; a false result
                // cancels calibration.
                returncode = pForm.LEAN[dirf].freerun();
                if (returncode == false) goto out_cancel;

                // LC is the last direction index measured. ignore_dec limits the loop to 0 and 1
                // and replaces LEAN[2] and LEAN[3] with fresh Lean objects.
                int LC = 3;
                if (CurS.ignore_dec) {
                    LC = 1;
                    for (int ii = 2; ii <= 3; ii++) pForm.LEAN[ii] = new Lean(pForm, ii, CurS.leanningCount);
                }
                // Every direction gets the same free-drift rates, which moveTOpoint later uses to
                // correct for backlash time.
                for (int ii = 0; ii <= LC; ii++) {
                    pForm.LEAN[ii].B.Xfreerun = pForm.LEAN[dirf].B.Xfreerun;
                    pForm.LEAN[ii].B.Yfreerun = pForm.LEAN[dirf].B.Yfreerun;
                }

                // For each direction: recenter the scope, settle, latch on and sample until the
                // buffer is full, the star reaches an edge, or time runs out. Then latch off,
                // analyze, and recenter again.
                for (int direction = 0; direction <= LC; direction++) {
                    warp(video.P.getnew().p);
                    Thread.Sleep(CurS.AverageSpan * 1000);
                    pForm.LEAN[direction].B.scale = video.scale;
                    // Timeout in milliseconds. For example, CuptureInterval 200 and a buffer
                    // length of 30 give 2*200*30 = 12000 ms.
                    int limit = 2 * CurS.CuptureInterval * pForm.LEAN[direction].B.P.length;
                    int timeout = Environment.TickCount + limit;

                    pForm.SetText("Leanning", ws[direction]);
                    returncode = send(pForm.moveC[direction], SW_ON);
                    if (returncode == false) break;
                    pForm.lean = direction;
                    while (pForm.LEAN[direction].B.P.count < pForm.LEAN[direction].B.P.length) {
                        // The edge reached by the previous direction is ignored, so a star still
                        // lying there does not end this run at once.
                        ontheline = OnTheLine(xh, last_ontheline);
                        // Comparing the difference rather than the two ticks keeps the timeout
                        // working when TickCount wraps.
                        if (ontheline > 0 || Environment.TickCount - timeout > 0) break;
                        Thread.Sleep(100);
                    }
                    last_ontheline = ontheline;
                    pForm.lean = 5;
                    returncode = send(pForm.moveC[direction], SW_OFF);
                    if (returncode == false) break;
                    returncode = pForm.LEAN[direction].analyze();
                    if (returncode == false) break;
                    warp(video.P.getnew().p);
                    Thread.Sleep(CurS.AverageSpan * 1000);
                }
            }
            // Runs after measuring or loading. adjust must pass before the wait of one control
            // period and the lock-on evaluation.
            if (returncode == true) {
                returncode = adjust();
                if (returncode == true) {
                    pForm.SetText("Leanning", pForm.LC.get_massage("評価中"));
                    pForm.leaned = true;
                    Thread.Sleep((int)(CurS.ControlPeriod * 1000));
                    returncode = evaluation(CurS.avg_retry_limit, false);
                    if (returncode == false) {
                        if (pForm.remote == null || !pForm.remote.Remote_Connection)
                            MSGBOX.Show(pForm.LC.get_massage("ロックオン評価に失敗しました。") + (pForm.load_CAL ? "" : ("\r\n" + pForm.LC.get_massage("キャリブレーションは破棄されます。"))) + "\r\n" + pForm.LC.get_massage("再試行してください。"), pForm.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
                    }

                }
            }
        // Shared exit for every outcome. Success saves the calibration, records the star's
        // brightness and locks on; failure clears the calibration.
        out_cancel:
            ;
            pForm.leaned = returncode;
            if (pForm.leaned == true) {
                pForm.SetText("Leanning", pForm.LC.get_massage("ｷｬﾘﾌﾞﾚｰｼｮﾝ"));
                pForm.save_lean();
                pForm.lockon_dB = pForm.video.P.getaverage(pForm.S, 1, 0).dB;
                pForm.No_wait = true;
                pForm.Lock_on(true);
            } else pForm.LeanningClear();

            if (pForm.remote != null && pForm.remote.Remote_Connection) {
                if (pForm.leaned) pForm.remote.send("LOCKON SUCCESS."); else pForm.remote.send("LOCKON FAILURE.");
            }
            // Reset so the next calibration measures again unless a load sets it.
            pForm.load_CAL = false;
        }

        /// <summary>
        /// Moves the scope window by the star's offset from CenterPoint, scaled, then sets
        /// Old_track to the middle of the window in unscaled units. With cp (100,100), pp (110,95),
        /// scale 2 and the scope at (300,300), the scope goes to (320,290).
        /// </summary>
        private void warp(point pp) {
            point cp = pForm.CenterPoint;
            Point st = video.ScopeCenter;
            int x = st.X + (int)((pp.x - cp.x) * video.scale);
            int y = st.Y + (int)((pp.y - cp.y) * video.scale);
            video.move_scope(x, y);
            System.Drawing.Size size = video.ScopeSize;
            x = (int)(size.Width / video.scale / 2);
            y = (int)(size.Height / video.scale / 2);
            video.Old_track = new System.Drawing.Point(x, y);
        }

        /// <summary>
        /// Moves the scope to p and shifts Old_track from pp by the scope's displacement divided by
        /// scale. With the scope at (320,290), p at (300,300) and scale 2, Old_track becomes pp
        /// plus (10,-5).
        /// </summary>
        private void warp(point pp, Point p) {
            Point st = video.ScopeCenter;
            int dx = st.X - p.X;
            int dy = st.Y - p.Y;
            video.move_scope(p.X, p.Y);
            int x = (int)(pp.x + dx / video.scale);
            int y = (int)(pp.y + dy / video.scale);
            video.Old_track = new System.Drawing.Point(x, y);
        }

        /// <summary>
        /// Returns 1 when x is below the margin, 2 when y is below it, 3 when x is past
        /// width-1-margin and 4 when y is past height-1-margin, checked in that order. A code equal
        /// to omit is skipped, and 0 means the star is clear of all four edges. A 640-wide box with
        /// margin 20 flags x &gt; 619.
        /// </summary>
        private int OnTheLine(int margin, int omit) {
            int xx = (pForm.CapturedPicBox.Width - 1) - margin;
            int yy = (pForm.CapturedPicBox.Height - 1) - margin;
            point pp = video.P.getnew().p;
            if (pp.x < margin && omit != 1) return 1;
            if (pp.y < margin && omit != 2) return 2;
            if (pp.x > xx && omit != 3) return 3;
            if (pp.y > yy && omit != 4) return 4;
            return 0;
        }

        /// <summary>
        /// Returns true as soon as OKcount consecutive samples lie within the dot thresholds of
        /// CenterPoint; a miss or a negative coordinate resets the run. Unless check_only is set,
        /// it first warps back to the start center and drives a correction before each sample. If
        /// OKcount exceeds test_count it cannot succeed.
        /// </summary>
        public bool evaluation(int test_count, bool check_only) {
            if (test_count <= 0) test_count = CurS.avg_retry_limit;
            int OKcount = 0;
            int OKmax = CurS.OKcount;
            int period = (int)(CurS.ControlPeriod * 1000);
            point cp = pForm.CenterPoint;
            position pos;
            double outs = 0.0;
            if (check_only == false) {
                pos = video.P.getaverage(pForm.S, 1, outs);
                warp(pos.p, scope_start_center);
                Thread.Sleep(CurS.AverageSpan * 1000);
            }
            pos = video.P.getaverage(pForm.S, 1, outs);
            // The first average uses no brightness cutoff. Later ones use the measured brightness
            // times Contrast_rate.
            outs = pos.dB * CurS.Contrast_rate;

            for (int i = 0; i < test_count; i++) {
                if (check_only == false) moveTOpoint(cp, pos.p);
                Thread.Sleep(period);
                pos = video.P.getaverage(pForm.S, 1, outs);
                if (pos.p.x >= 0 && pos.p.y >= 0 && near_check(cp, pos.p)) OKcount++;
                else OKcount = 0;
                if (OKcount == OKmax) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds each direction's angle and 4-way sector from its measured speed, then checks that
        /// the mount can move both ways on each used axis and that opposite directions pair up. For
        /// X speeds 3, -3, 0.2 and -0.1, max*min = -9 &lt; 0, so X passes.
        /// </summary>
        internal bool adjust() {
            double maxXx = double.MinValue;
            double minXx = double.MaxValue;
            double maxYy = double.MinValue;
            double minYy = double.MaxValue;

            bool returncode = true;
            for (int i = 0; i <= 3; i++) {
                double xx, yy;
                xx = pForm.LEAN[i].B.Xspeed;
                yy = pForm.LEAN[i].B.Yspeed;
                if (xx > maxXx) maxXx = xx;
                if (xx < minXx) minXx = xx;
                if (yy > maxYy) maxYy = yy;
                if (yy < minYy) minYy = yy;
                omega[i] = arcTan(xx, yy);
                pForm.LEAN[i].B.actualdirection = get_4D(omega[i]);
            }
            // Normalizes the sector-1 direction's angle into the positive range when it is
            // negative.
            if (omega[pForm.LEAN[get_direction(1)].B.direction] < 0) omega[pForm.LEAN[get_direction(1)].B.direction] += (2 * Math.PI);

            pForm.LEAN[4].B.scale = video.scale;

            returncode = (maxXx * minXx) < 0 && ((pForm.S.current.ignore_dec) || (maxYy * minYy) < 0);
            if (returncode == false) {
                if (pForm.remote != null && pForm.remote.Remote_Connection) {
                    pForm.remote.send("UNCONTROLABLE");
                } else {
                    MSGBOX.Show(pForm.LC.get_massage("移動出来ない方向があります。コントロール不能です。"), pForm.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
                }
                return returncode;
            }

            // Direction 0 takes direction 1's backlash. backlashEnd marks the direction whose next
            // move must first take up gear slack, and it starts on directions 1 and 3.
            pForm.LEAN[0].B.backlash = pForm.LEAN[1].B.backlash;
            pForm.LEAN[0].B.backlashEnd = false;
            pForm.LEAN[1].B.backlashEnd = true;
            if (!pForm.S.current.ignore_dec) {
                pForm.LEAN[2].B.backlash = pForm.LEAN[3].B.backlash;
                pForm.LEAN[2].B.backlashEnd = false;
                pForm.LEAN[3].B.backlashEnd = true;
            }

            // Each button is labelled by its measured sector, not by its index.
            pForm.SetText(pForm.moveC[get_direction(0)].Name, pForm.LC.get_massage("→"));
            pForm.SetText(pForm.moveC[get_direction(1)].Name, pForm.LC.get_massage("←"));
            pForm.SetText(pForm.moveC[get_direction(2)].Name, pForm.LC.get_massage("↓"));
            pForm.SetText(pForm.moveC[get_direction(3)].Name, pForm.LC.get_massage("↑"));

            // Opposite directions must land in paired sectors, 0 and 1 or 2 and 3, which differ
            // only in the lowest bit.
            returncode = (pForm.LEAN[0].B.actualdirection ^ pForm.LEAN[1].B.actualdirection) == 1 && ((pForm.S.current.ignore_dec) || (pForm.LEAN[2].B.actualdirection ^ pForm.LEAN[3].B.actualdirection) == 1);
            if (returncode == false) {
                if (pForm.remote != null && pForm.remote.Remote_Connection) {
                    pForm.remote.send("INVALIED");
                } else {
                    MSGBOX.Show(pForm.LC.get_massage("移動方向がペアになっていません。コントロール不能です。"), pForm.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
                }
                return returncode;
            }
            return returncode;
        }

        /// <summary>
        /// Full-circle angle of (X,Y) in the range -π/2 to 3π/2. For X=-1, Y=-1, atan(1) + π =
        /// 5π/4.
        /// </summary>
        private double arcTan(double X, double Y) {
            if (X == 0) return Y >= 0 ? Math.PI / 2 : -(Math.PI / 2);
            if (X > 0) return Math.Atan(Y / X);
            return Math.Atan(Y / X) + Math.PI;
        }

        /// <summary>
        /// Sector 0 is around 0, 2 around π/2, 1 around π and 3 otherwise, so opposite sectors
        /// differ only in the lowest bit. 5π/4 falls in sector 1 because upper bounds are
        /// inclusive, and -π/2 gives 3.
        /// </summary>
        private int get_4D(double angle) {
            if (-Math.PI / 4 < angle && angle <= Math.PI / 4) return 0;
            if (Math.PI / 4 < angle && angle <= Math.PI * 3 / 4) return 2;
            if (Math.PI * 3 / 4 < angle && angle <= Math.PI * 5 / 4) return 1;
            return 3;
        }

        /// <summary>
        /// Scaled Euclidean distance, or the X difference alone when declination is ignored.
        /// </summary>
        internal double distance(point p1, point p2) {
            if (pForm.S.current.ignore_dec) return Math.Abs(p1.x - p2.x) * video.scale;
            double xx = p1.x - p2.x;
            double yy = p1.y - p2.y;
            return Math.Sqrt(xx * xx + yy * yy) * video.scale;
        }

        /// <summary>
        /// Checks each axis against its own threshold in scaled units; Y is skipped when
        /// declination is ignored.
        /// </summary>
        internal bool near_check(point p1, point p2) {
            double xd = Math.Abs(p1.x - p2.x) * video.scale;
            if (pForm.S.current.ignore_dec) return xd <= CurS.Xdotthreshold;
            double yd = Math.Abs(p1.y - p2.y) * video.scale;
            return xd <= CurS.Xdotthreshold && yd <= CurS.Ydotthreshold;
        }
        
        /// <summary>
        /// Returns false without moving until calibration has succeeded.
        /// </summary>
        internal bool moveTOpoint(point center, point p) {
            bool returncode = false;

            /// <summary>
            /// 制御の出力されるべき方向をD0～D3
            /// ガイド星の必要な変位量について、
            /// 制御ターゲットから見て
            /// +X→sX, -X→nX, +Y→eY, -Y→wY 
            /// 制御キャパシティから見て、
            /// 移動可能な方向はPP0,PP1,PP2,PP3
            /// 移動可能な動径方向はPR1（XプラスDマイナス）,PR2,PR3,PR4の4つ
            /// シータは0,     π/2,    π, 3/2π
            /// 制御Threadの操作ターゲットに対して
            /// 各D０～D３が(sX,eY)(nX,eY)(nX,wY)(sX,wY)のどの象限の
            /// 関係にあるか調べなければならない。
            /// 
            /// GetMPが呼び出されたときは、scope中心からガイド星への
            /// 方向補正が命じられていて、BLキャパシティデータの確定は済んでいる。
            /// 同時に制御ターゲットからscope中心への距離と方向は確定している。
            /// 
            /// この状態で何もしない場合、反射誤差と座標の関係は次のようになる。
            /// BLは、必ず０～Ｄ０から始まる経路と考えるので、
            /// このためにわずかな移動が必要だが、それは予め移動量に反映させて計算する。
            /// 象限ごとの移動はまず、PP0が手前にあるか判断する
            /// 象限             1（+X+Y）            2（-X+Y）           3（-X-Y）           4（+X-Y）
            /// 制御ｷｬﾊﾟ.       +BL_1                -BL_2               -BL_3               +BL_4             (誤差の符合反転)
            /// 座標状態         +X+Y->-X+Y          +X+Y->-X-Y          +X+Y->+X-Y          +X-Y->-X-Y        (誤差のないとき)
            /// 補正指示         X-(-BL_Ox)->X-BLOx  X-(-BL_Ox)->X-BLox  X-(-BL_Ox)->X-BLox  X-(+BL_Ox)->X-BLox  Y-(+BL_Oy)->Y-BLOy  Y-(+BL_Oy)->Y-BLOy  Y-(+BL_Oy)->Y-BLOy  Y-(-BL_Oy)->Y-BLOy  （縦横の距離は算出の上、ベクトル分解する）
            /// 
            /// </summary>


            if (pForm.leaned == false) return false;

            controllog ctrllog = null;
            // A log entry is built only when control logging is on, starting from the star's
            // offset from the target.
            if (pForm.S.ControlLog == true) {
                ctrllog = new controllog();
                ctrllog.from = new point(p.x - center.x, p.y - center.y);
            }

            // A zero or negative coordinate means no star was found, so no pulse is sent and false
            // is returned.
            returncode = p.x > 0 && p.y > 0;
            if (returncode == true) {
                Lean Lx = null, Ly = null;
                double index_i = 0, index_j = 0;
                // Pixel offset that the star must travel to reach the center.
                double oX = (center.x - p.x);
                double oY = (center.y - p.y);
                double sX = oX, eY = oY;
                if (pForm.S.current.ignore_dec == false) {
                    double theta, top;
                    theta = arcTan(oX, oY);
                    // The sector-3 direction's angle, shifted positive, closes the last bracket.
                    top = omega[pForm.LEAN[get_direction(3)].B.direction];
                    if (top < 0) top += (2 * Math.PI);


                    // Picks the two calibrated directions whose angles bracket theta: sectors 0
                    // and 2, 2 and 1, 1 and 3, or else 0 and 3.
                    if ((omega[pForm.LEAN[get_direction(0)].B.direction] < theta) && (theta <= omega[pForm.LEAN[get_direction(2)].B.direction])) {
                        Lx = pForm.LEAN[get_direction(0)];
                        Ly = pForm.LEAN[get_direction(2)];
                    } else if ((omega[pForm.LEAN[get_direction(2)].B.direction] < theta) && (theta <= omega[pForm.LEAN[get_direction(1)].B.direction])) {
                        Lx = pForm.LEAN[get_direction(1)];
                        Ly = pForm.LEAN[get_direction(2)];
                    } else if ((omega[pForm.LEAN[get_direction(1)].B.direction] < theta) && (theta <= top)) {
                        Lx = pForm.LEAN[get_direction(1)];
                        Ly = pForm.LEAN[get_direction(3)];
                    } else {
                        Lx = pForm.LEAN[get_direction(0)];
                        Ly = pForm.LEAN[get_direction(3)];
                    }

                    /// 直交座標の交点を求める
                    if (Lx.B.Xspeed != 0) {
                        index_i = Lx.B.Yspeed / Lx.B.Xspeed;
                        if (Ly.B.Xspeed != 0) {
                            index_j = Ly.B.Yspeed / Ly.B.Xspeed;
                            double h = p.y - index_i * p.x;
                            double k = center.y - index_j * center.x;
                            double sx = (h - k) / (index_j - index_i);
                            double ey = index_j * sx + k;
                            sX = sx - p.x;
                            eY = center.y - ey;
                        } else {
                            // Ly is purely vertical here, so X takes the whole horizontal gap and
                            // Y the rest after sliding along Lx.
                            sX = center.x - p.x;
                            eY = center.y - (index_i * (center.x - p.x) + p.y);
                        }
                    }
                }else {
                    
                    /// 直交合成では接続方向が定められている。
                    if (oX > 0) {
                        // The sign of oX picks the X direction. Y is never driven here, and Ly is
                        // set only so later code has a Lean to read.
                        Lx = pForm.LEAN[get_direction(0)];
                        Ly = pForm.LEAN[get_direction(2)];
                    } else {
                        Lx = pForm.LEAN[get_direction(1)];
                        Ly = pForm.LEAN[get_direction(2)];
                    }
                    sX = center.x - p.x;
                    eY = 0;
                }
                // From here on, distances are in scaled units.
                sX *= video.scale;
                eY *= video.scale;
                double bl_x = 0, bl_y = 0;
                // Backlash counts only when the chosen direction is flagged, scaled by that axis's
                // reduction rate.
                if (Lx.B.backlashEnd) bl_x = Lx.B.backlash * XBLreductrate;
                if ((!pForm.S.current.ignore_dec) && Ly.B.backlashEnd) bl_y = Ly.B.backlash * YBLreductrate;
                // Both axes use the larger of the two take-up amounts. The drift over that time,
                // Xfreerun for X and Yfreerun for Y, is subtracted from the wanted displacement.
                if (bl_x < bl_y) bl_x = bl_y;
                sX = sX - (Lx.B.Xfreerun * bl_x);
                eY = eY - (Ly.B.Yfreerun * bl_x);

                bool Xdonothing = false;
                bool Ydonothing = pForm.S.current.ignore_dec;
                {
                    // Drive time is Vfactor times distance over speed times the static rate. For
                    // example, 1 * 10 / 0.02 * 0.8 = 400; with a 5 ms unit that is 80 units,
                    // checked against the threshold. Anything below it bypasses the axis.
                    index_i = Xdonothing ? 0 : Lx.B.Vfactor * sX / Lx.B.Xspeed * CurS.Xstaticrate;
                    index_j = Ydonothing ? 0 : Ly.B.Vfactor * eY / Ly.B.Yspeed * CurS.Ystaticrate;
                    Xdonothing |= (int)(index_i / pForm.minimumcontrolunit) < CurS.Xthreshold;
                    Ydonothing |= (int)(index_j / pForm.minimumcontrolunit) < CurS.Ythreshold;
                }
                if (ctrllog != null) {
                    ctrllog.Xaxis.direction = Lx.B.direction;
                    ctrllog.Yaxis.direction = Ly.B.direction;
                    ctrllog.Xaxis.distance = sX;
                    ctrllog.Yaxis.distance = eY;
                    ctrllog.Xaxis.time = index_i;
                    ctrllog.Yaxis.time = index_j;
                    ctrllog.Xaxis.vfactor = Lx.B.Vfactor;
                    ctrllog.Yaxis.vfactor = Ly.B.Vfactor;
                }
                /// 制御スレッドの生成
                /// 制御装置に向けて細部に分解されたMpulse(-15～15)を送出する制御は単に方向制御を行う制御とは独立して
                /// 独立して並列に動作するスレッドで行われる。従ってD[i]とP[prev]および結果の分解ベクトルDiff[orthogonal i,j]を
                /// スレッド起動時に引数に持ち、制御スレッドの起動を行わなければならない。
                {
                    // Any earlier worker on the axis is aborted before the new one starts. If the
                    // thread fails to start, the axis records false.
                    ThreadCancel(XDP);
                    XDP.th = new Thread(new ThreadStart(XdriveWorker));
                    XDP.L = Lx;
                    XDP.time = index_i;
                    XDP.Bypass = Xdonothing;
                    XDP.ctrllog = ctrllog;
                    try {
                        XDP.th.Start();
                    } catch {
                        XDP.returncode = false;
                    }
                }
                {
                    ThreadCancel(YDP);
                    YDP.th = new Thread(new ThreadStart(YdriveWorker));
                    YDP.L = Ly;
                    YDP.time = index_j;
                    YDP.Bypass = Ydonothing;
                    YDP.ctrllog = ctrllog;
                    try {
                        YDP.th.Start();
                    } catch {
                        YDP.returncode = false;
                    }
                }
                // Waits for both axes to finish; the move succeeds only if both do.
                while (XDP.th.IsAlive || YDP.th.IsAlive) {
                    Thread.Sleep(25);
                }
                returncode = XDP.returncode && YDP.returncode;

                if (ctrllog != null) {
                    ctrllog.Xaxis.resulte = XDP.returncode;
                    ctrllog.Yaxis.resulte = YDP.returncode;
                }
                if (returncode) {
                    position p2;
                    DateTime endtime = DateTime.Now;
                    // Waits for a frame time-stamped after the move ended.
                    do {
                        Thread.Sleep(25);
                        p2 = video.P.getnew();
                    } while (p2.t < endtime);
                    if (!insttest) {
                        // Retuning runs only for an axis that moved and has a nonzero dynamic
                        // rate. For example, AverageSpan 2 s at 200 ms frames is 10 frames; with
                        // estimaterate 2, that gives 5 frames, or 1000 ms of waiting before
                        // averaging.
                        if (!XDP.Bypass && CurS.Xdynamicrate != 0 || !YDP.Bypass && CurS.Ydynamicrate != 0) {
                            int localcount = CurS.AverageSpan * 1000 / CurS.CuptureInterval;
                            localcount = (int)(localcount / CurS.estimaterate);
                            endtime = p2.t.AddMilliseconds(CurS.CuptureInterval * localcount);
                            do {
                                Thread.Sleep(25);
                                p2 = video.P.getnew();
                            } while (p2.t < endtime);
                            p2 = video.P.getaverage(pForm.S, CurS.estimaterate, 0);

                            if (p2.p.x > 0 && p2.p.y > 0) {
                                double Dx, Dy;
                                Dx = (center.x - p2.p.x) * video.scale;
                                Dy = pForm.S.current.ignore_dec ? 0 : (center.y - p2.p.y) * video.scale;
                                oX *= video.scale;
                                oY *= video.scale;
                                // rate is the residual as a fraction of the original offset. For
                                // example, 4 of 20 gives 0.2, and with Xdynamicrate 0.5 Vfactor
                                // grows by 10%. If the move included a take-up above BLtolerance,
                                // the backlash rate is tuned instead.
                                if (!XDP.Bypass && Math.Abs(Dx) > CurS.Xdotthreshold) {
                                    double rate = (oX == 0) ? 0 : Dx / oX;
                                    if (XDP.lastBLend && Lx.B.backlash > CurS.BLtolerance) {
                                        if (XBLlastcal >= CurS.DRtolerance) {
                                            XBLreductrate *= 1 + rate * CurS.Xdynamicrate * CurS.BLreductrate;
                                            XBLlastcal = 0;
                                        } else XBLlastcal++;

                                    } else {
                                        if (Xlastcal >= CurS.DRtolerance) {
                                            Lx.B.Vfactor *= 1 + rate * CurS.Xdynamicrate;
                                            Xlastcal = 0;
                                        } else Xlastcal++;
                                    }
                                } else if (XDP.lastBLend && Lx.B.backlash > CurS.BLtolerance) XBLlastcal = 0; else Xlastcal = 0;

                                if (!YDP.Bypass && Math.Abs(Dy) > CurS.Ydotthreshold) {
                                    double rate = (oY == 0) ? 0 : Dy / oY;
                                    if (YDP.lastBLend && Ly.B.backlash > CurS.BLtolerance) {
                                        if (YBLlastcal >= CurS.DRtolerance) {
                                            YBLreductrate *= 1 + rate * CurS.Ydynamicrate * CurS.BLreductrate;
                                            YBLlastcal = 0;
                                        } else YBLlastcal++;
                                    } else {
                                        if (Ylastcal >= CurS.DRtolerance) {
                                            Ly.B.Vfactor *= 1 + rate * CurS.Ydynamicrate;
                                            Ylastcal = 0;
                                        } else Ylastcal++;
                                    }
                                } else if (YDP.lastBLend && Ly.B.backlash > CurS.BLtolerance) YBLlastcal = 0; else Ylastcal = 0;
                            }
                        }
                        // After the retuning stage a successful move reports true, whatever was
                        // adjusted.
                        returncode = true;
                    }
                    if (ctrllog != null) {
                        ctrllog.to = new point(p2.p.x - center.x, p2.p.y - center.y);
                    }
                }
            }
            // The log entry is kept even when the move failed.
            if (ctrllog != null && pForm.Control != null) pForm.Control.Add(ctrllog);
            return returncode;
        }

        /// <summary>
        /// Aborts the axis thread if it is still running and drops the reference.
        /// </summary>
        private void ThreadCancel(drive_params DP) {
            if (DP.th != null) {
                if (DP.th.IsAlive) DP.th.Abort();
                DP.th = null;
            }
        }

        /// <summary>
        /// Bypassed or zero-length moves report success without sending anything. backlashCheck can
        /// lengthen XDP.time, so the unit count is worked out again afterwards.
        /// </summary>
        private void XdriveWorker() {
            bool returncode = true;
            int time = (int)(XDP.time / pForm.minimumcontrolunit);
            if (XDP.Bypass == false && time > 0) {
                returncode = backlashCheck(XDP);
                if (returncode == true) {
                    time = (int)(XDP.time / pForm.minimumcontrolunit);
                    // The pulse is capped at SW_ON - 1 because exactly SW_ON is the latch-on code
                    // in getCommand. For example, 600 ms over a 5 ms unit gives 120, which is
                    // sent as 99.
                    if (time >= SW_ON) time = SW_ON - 1;
                    if (XDP.ctrllog != null) XDP.ctrllog.Xaxis.commandtime = time;
                    if (time > 0) returncode = send(pForm.moveC[XDP.L.B.direction], time);
                }
            }
            XDP.returncode = returncode;
        }

        private void YdriveWorker() {
            bool returncode = true;
            int time = (int)(YDP.time / pForm.minimumcontrolunit);
            if (YDP.Bypass == false && time > 0) {
                // With IOtype 2, Y waits for the X worker to finish, so the two pulses go out one
                // after the other.
                if (pForm.S.current.IOtype == 2) {
                    while (XDP.th != null && XDP.th.IsAlive) Thread.Sleep(50);
                }
                returncode = backlashCheck(YDP);
                if (returncode == true) {
                    time = (int)(YDP.time / pForm.minimumcontrolunit);
                    if (time >= SW_ON) time = SW_ON - 1;
                    if (YDP.ctrllog != null) YDP.ctrllog.Yaxis.commandtime = time;
                    if (time > 0) returncode = send(pForm.moveC[YDP.L.B.direction], time);
                }
            }
            YDP.returncode = returncode;
        }

        /// <summary>
        /// If the direction is flagged for take-up, the backlash in milliseconds is either folded
        /// into the pulse or sent as its own latch-on and latch-off. It is sent separately when the
        /// total would exceed the longest pulse; with a 5 ms unit the limit is 495, so 300 + 150
        /// fits and becomes 450. lastBLend records whether this move began with a take-up.
        /// </summary>
        private bool backlashCheck(drive_params DP) {
            bool xc = true;

            DP.lastBLend = DP.L.B.backlashEnd;
            if (DP.L.B.backlashEnd) {
                double backlash = 0;
                if (DP.Equals(XDP)) backlash = DP.L.B.backlash * XBLreductrate; else backlash = DP.L.B.backlash * YBLreductrate;

                if ((DP.time + backlash) > pForm.minimumcontrolunit * (SW_ON - 1)) {
                    if (DP.ctrllog != null) {
                        if (DP.Equals(XDP)) DP.ctrllog.Xaxis.backlash = backlash; else DP.ctrllog.Yaxis.backlash = backlash;
                    }
                    xc = send(pForm.moveC[DP.L.B.direction], SW_ON);
                    if (xc) {
                        // The backlash value is used directly as milliseconds against
                        // Environment.TickCount here; the difference survives the tick's wrap.
                        int waittimer = (int)backlash + Environment.TickCount;
                        while (waittimer - Environment.TickCount > 0) Thread.Sleep(25);
                        xc = send(pForm.moveC[DP.L.B.direction], SW_OFF);
                    }
                } else {
                    DP.time = DP.time + backlash;
                }
                // The flag moves to the opposite direction only if the take-up commands succeeded.
                if (xc) backlashChange(DP);
            }
            return xc;
        }

        /// <summary>
        /// Clears this direction's flag and sets the one in the opposite sector, pairing 0 with 1
        /// and 2 with 3.
        /// </summary>
        private void backlashChange(drive_params DP) {
            DP.L.B.backlashEnd = false;
            int direction;
            switch (DP.L.B.actualdirection) {
                case 0:
                    direction = 1;
                    break;
                case 1:
                    direction = 0;
                    break;
                case 2:
                    direction = 3;
                    break;
                default:
                    direction = 2;
                    break;
            }
            pForm.LEAN[get_direction(direction)].B.backlashEnd = true;
        }

        /// <summary>
        /// Finds the LEAN index whose measured sector is d, falling back to 0 when none matches.
        /// </summary>
        internal int get_direction(int d) {
            for (int i = 0; i <= 3; i++) {
                if (pForm.LEAN[i].B.actualdirection == d) return i;
            }
            return 0;
        }

        /// <summary>
        /// Matches the command name ignoring case; an unknown command gives all-zero bytes. For a
        /// direction command the first byte depends on whether dSec is SW_ON, SW_OFF or a timed
        /// pulse.
        /// </summary>
        private byte[] getCommand(string Command, int dSec) {
            byte[] command_c = new byte[2];
            switch (Command.ToUpper()) {
                // CHECK also clears every button and both axes' latch state before it is sent.
                case "CHECK":
                    command_c[0] = 0;
                    BTclear();
                    if (XMP != null) {
                        XMP.still = false;
                        XMP.send_control = null;
                    }
                    if (YMP != null) {
                        YMP.still = false;
                        YMP.send_control = null;
                    }
                    break;
                case "WEST":
                    if (dSec == SW_ON) {
                        command_c[0] = 0b_0010_0001;
                    } else if (dSec == SW_OFF){
                        command_c[0] = 0b_0010_0010;
                    } else {
                        command_c[0] = 0b_0010_0000;
                    }
                    command_c[1] = 0b_0000_0001;
                    break;
                case "EAST":
                    if (dSec == SW_ON) {
                        command_c[0] = 0b_0001_0001;
                    } else if (dSec == SW_OFF) {
                        command_c[0] = 0b_0001_0010;
                    } else {
                        command_c[0] = 0b_0001_0000;
                    }
                    command_c[1] = 0b_0000_0001;
                    break;
                case "NORTH":
                    if (dSec == SW_ON) {
                        command_c[0] = 0b_0100_0001;
                    } else if (dSec == SW_OFF) {
                        command_c[0] = 0b_0100_0010;
                    } else {
                        command_c[0] = 0b_0100_0000;
                    }
                    command_c[1] = 0b_0000_0010;
                    break;
                case "SOUTH":
                    if (dSec == SW_ON) {
                        command_c[0] = 0b_0011_0001;
                    } else if (dSec == SW_OFF) {
                        command_c[0] = 0b_0011_0010;
                    } else {
                        command_c[0] = 0b_0011_0000;
                    }
                    command_c[1] = 0b_0000_0010;
                    break;
                case "ACCELERATION ON":
                    command_c[0] = 0b0101_0001;
                    break;
                case "ACCELERATION OFF":
                    command_c[0] = 0b0101_0010;
                    break;
                case "RELEASE ON":
                    command_c[0] = 0b0110_0001;
                    break;
                case "RELEASE OFF":
                    command_c[0] = 0b0110_0010;
                    break;
                case "LOCKON":
                    command_c[0] = 0b0000_0001;
                    break;
                case "UNLOCK":
                    command_c[0] = 0b0000_0010;
                    break;
                case "CUSTOM":
                    command_c[0] = 0b0111_0001;
                    break;
                case "BYE":
                    command_c[0] = 0b0000_0100;
                    break;
                case "TEMPERLATURE":
                    command_c[0] = 0b0000_0110;
                    command_c[1] = 0b0000_0011;
                    break;
                case "VERSION":
                    command_c[0] = 0b0000_0101;
                    break;
            }
            return command_c;
        }
    }
}
