using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorvaDor.Tests
{
	/// <summary>
	/// The program as it runs: main on a UI thread of its own with its message loop, over the
	/// stand-ins, with quick settings. The user's settings file is put back afterwards.
	/// </summary>
	public sealed class ProgramFixture : IDisposable
	{
		public main Main;
		/// <summary>The texts of the message boxes the program showed (each is closed at once).</summary>
		public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();
		public readonly int Port = 50000 + Environment.TickCount % 5000;
		readonly string file = Setting.xml_path() + "NorvaDor.xml";
		readonly string kept;
		Thread ui;

		public ProgramFixture()
		{
			kept = file + ".kept";
			if (File.Exists(file)) File.Copy(file, kept, true);
			File.Delete(file);
			Setting set = new Setting();
			set.current.CuptureInterval = 100;
			set.current.leanningCount = 30;
			set.current.ControlPeriod = 1;
			set.current.listenport = Port;
			set.save();
			Start();
		}

		public void Start()
		{
			ManualResetEvent ready = new ManualResetEvent(false);
			ui = new Thread(delegate ()
			{
				Main = new main();
				Main.Load += delegate { ready.Set(); };
				Application.Run(Main);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			Assert.True(ready.WaitOne(60000));
			Thread closer = new Thread(close_messages);
			closer.IsBackground = true;
			closer.Start(Main);
		}

		void close_messages(object program)
		{
			main m = (main)program;
			while (!m.IsDisposed)
			{
				Thread.Sleep(100);
				try
				{
					m.Invoke(new Action(delegate
					{
						foreach (Form f in Application.OpenForms)
						{
							if (f.GetType().Name != "MessageBoxForm") continue;
							lock (Messages) Messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
							f.Close();
							break;
						}
					}));
				}
				catch { }
			}
		}

		public bool Said(string message, int ms)
		{
			return Wait(() => { lock (Messages) return Messages.Contains(message); }, ms);
		}

		/// <summary>Closes the program (it saves its settings) and starts it again.</summary>
		public void Restart()
		{
			Do(delegate { Main.Close(); });
			Assert.True(ui.Join(30000));
			Start();
		}

		public void Do(Action action)
		{
			Main.Invoke(action);
		}

		public T Get<T>(Func<T> read)
		{
			return (T)Main.Invoke(read);
		}

		/// <summary>Calls a private member of the program's object (a handler the user reaches).</summary>
		public object Call(object target, string name, params object[] args)
		{
			object result = null;
			Do(delegate { result = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args); });
			return result;
		}

		public static bool Wait(Func<bool> until, int ms)
		{
			for (int end = Environment.TickCount + ms; Environment.TickCount < end; Thread.Sleep(50))
				if (until()) return true;
			return until();
		}

		/// <summary>
		/// Back to rest between tests: no calibration, lock-on, manual guide or sequence running,
		/// the link open, and no client session.
		/// </summary>
		public void Idle()
		{
			Func<string, System.Threading.Thread> thread = name => (System.Threading.Thread)typeof(main).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Main);
			Func<string, bool> alive = name => thread(name) != null && thread(name).IsAlive;
			Do(delegate
			{
				if (alive("leanThread")) Main.Leanning_Click(this, EventArgs.Empty);
				Main.Lock_on(false);
				if (Main.GetBackColor("manual") != System.Drawing.Color.DimGray) Main.manual_Click(this, EventArgs.Empty);
			});
			Main.REL.Stop = true;
			Assert.True(Wait(() => !alive("leanThread") && !alive("lockonThread") && !alive("releaseThread") && !Main.remote.Remote_Connection, 15000));
			if (!Main.port.isOpen) Do(delegate { Main.port_open(""); });
		}

		/// <summary>The stand-in camera picked and a star in the scope image.</summary>
		public void Camera()
		{
			if (Get(() => Main.video.DScap) == null)
				Do(delegate { Main.cmVideo.DropDownItems[0].PerformClick(); });
			Assert.True(Wait(() => Main.video.P != null && Main.video.P.getnew().p.x >= 0, 10000));
		}

		public void Dispose()
		{
			try { Do(delegate { Main.Close(); }); ui.Join(30000); } catch { }
			File.Delete(file);
			if (File.Exists(kept)) File.Move(kept, file);
		}
	}

	[CollectionDefinition("program")]
	public class ProgramCollection : ICollectionFixture<ProgramFixture>
	{
	}
}
