/*
 * Defines the IRelease add-in contract for a shutter release and a filter wheel, and a Form-based
 * base class that keeps settings as XML under the user's Documents folder. actualrelease loads an
 * add-in DLL by reflection and forwards each IRelease call to it. sreach_DLLs lists the DLLs in a
 * folder that hold a type implementing a named interface, and check reports the installed ASCOM
 * platform version through COM. actualrelease links lazily: set path, then set connect to true to
 * load the add-in; setting connect to false or changing path disposes it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace b_SGR
{
    /// <summary>
    /// Add-in I/F for release shutter; Version2
    /// </summary>
    public interface IRelease {
        /// <summary>
        /// access for release shutter
        /// </summary>
        /// <param name="sec">release period. when less than 0, connection is object as "shutter-release"</param>
        bool release(int sec);

        /// <summary>
        /// connect with telescope
        /// </summary>
        bool connect { get; set; }

        /// <summary>
        /// setup window
        /// </summary>
        bool setup();

        /// <summary>
        /// release memory and stop setup window
        /// </summary>
        void dispose();

        /// <summary>
        /// filter number
        /// when set, move filter wheel.
        /// </summary>
        int filter { get; set; }
    }

    /// <summary>
    /// prototype class for IRelease driver
    /// </summary>
    public class protoRelease : System.Windows.Forms.Form, IRelease{
        /// <summary>
        /// get_root appends this subfolder to the Documents folder, and inifile is the XML file
        /// name inside it.
        /// </summary>
        protected string dll_folder= "\\b-SGR\\addinXMLs";
        protected string inifile = "";
        protected int filter_no = -1;
        /// <summary>
        /// These two fields are static, so connected and setting are shared by every
        /// protoRelease-derived object in the process.
        /// </summary>
        protected static bool connected = false;
        protected static settings setting = null;
        protected System.ComponentModel.IContainer components;

        protected System.Drawing.Point location = new System.Drawing.Point(0, 0);

        public virtual bool release(int sec) { return false; }
        public virtual bool connect { get; set; }
        public virtual bool setup() { return false; }
        public virtual void dispose() { }
        public virtual int filter { get; set; }
        public System.Drawing.Point mylocation { 
            get { return location;  }
            set { location = value; }
        }
        /// <summary>
        /// Overwrites the settings file by deleting any existing copy, creating it anew and
        /// serializing obj as the given type; any error goes to a message box rather than to the
        /// caller.
        /// </summary>
        protected void SaveAsXML(Object obj, Type type) {
            string filename = get_root() + inifile;

            try {
                File.Delete(filename);
                using (Stream s = new FileStream(
                    filename,
                    System.IO.FileMode.Create)) {

                    System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(type);
                    //シリアル化して書き込む
                    xs.Serialize(s, obj);
                    s.Close();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }
        }

        /// <summary>
        /// Returns the deserialized settings, or a fresh object from the type's parameterless
        /// constructor when the file is missing or cannot be read as that type.
        /// </summary>
        protected Object LoadFromXML(Type type) {
            Object obj;
            string filename = get_root() + inifile;
            try {
                using (Stream s = new FileStream(
                    filename,
                    System.IO.FileMode.Open)) {

                    System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(type);
                    //逆シリアル化してオブジェクトを取得する
                    obj = Convert.ChangeType(xs.Deserialize(s), type);
                    s.Close();
                }
            } catch {
                ConstructorInfo constructor = type.GetConstructor(System.Type.EmptyTypes);
                obj = constructor.Invoke(new object[] { });
            }
            return obj;
        }
        /// <summary>
        /// With the default dll_folder this gives Documents\b-SGR\addinXMLs\ and creates the folder
        /// if it is absent; the trailing backslash lets a file name be appended directly.
        /// </summary>
        protected string get_root() {
            string path = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + dll_folder;

            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);
            if (!(di.Exists)) { di.Create(); }
            return path + "\\";
        }
        private void InitializeComponent() {
            this.SuspendLayout();
            // 
            // protoRelease
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(116, 10);
            this.ControlBox = false;
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F,
                System.Drawing.FontStyle.Regular,
                System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "protoRelease";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        protected class settings {
            public settings() {
            }
        }
    }

    public class actualrelease : IRelease
    {
        /// <summary>
        /// This field and the others beside it are static, so all actualrelease objects share one
        /// loaded add-in, and linking from any of them disposes the previous instance.
        /// </summary>
        static Assembly assembly;
        static object instance;
        static MethodInfo[] Methods;
        static PropertyInfo[] Propertys;

        /// <summary>
        /// Names must equal the add-in's member names because link looks each one up with
        /// Enum.GetName; each value is the array index.
        /// </summary>
        private enum method
        {
            release = 0,
            setup,
            dispose
        }

        private enum property
        {
            connect = 0,
            filter,
            xmlpath,
            mylocation
        }

        ConstructorInfo constructor;
        string DLLfullpath = "";
        string dll_folder = "";
        /// <summary>
        /// Passed, together with dll_folder, to the add-in's (string, bool) constructor.
        /// </summary>
        bool make_inst = true;

        /// <summary>
        /// For parent b-SGR, dll_folder becomes \b-SGR\addinXMLs; for an empty parent it is just
        /// \addinXMLs.
        /// </summary>
        public actualrelease(string parent) {
            if (parent != "") dll_folder = "\\" + parent;
            dll_folder += "\\addinXMLs";
        }
        public actualrelease(string parent, bool make_inst) {
            this.make_inst = make_inst;
            if (parent != "") dll_folder = "\\" + parent;
            dll_folder += "\\addinXMLs";
        }

        /// <summary>
        /// Counts the enum's values; dispose uses the count to size fresh empty lookup arrays.
        /// </summary>
        int amount(Type t) {
            int i = 0;
            foreach (object value in Enum.GetValues(t))
                i++;
            return i;
        }
        /// <summary>
        /// Loads the DLL, takes the first type implementing an interface named IRelease, caches its
        /// members by enum name and constructs it. Returns false when the file is absent or no type
        /// matches; when anything throws, the error is written to the console and the state is
        /// reset.
        /// </summary>
        bool link(string dll_path) {
            FileInfo dllfile = new FileInfo(dll_path);
            if (dllfile.Exists) {
                try {
                    //連携クラス読み込み
                    if (instance != null) dispose();
                    assembly = Assembly.LoadFrom(dll_path);
                    Type[] types = assembly.GetTypes();
                    foreach (Type t in types) {
                        if (t.GetInterface("IRelease") != null) {
                            Methods = new MethodInfo[Enum.GetNames(typeof(method)).Length];
                            foreach (method m in Enum.GetValues(typeof(method))) {
                                // A missing member leaves null. An overloaded name makes GetMethod
                                // throw, and the catch keeps that slot null so linking goes on.
                                try { Methods[(int)m] = t.GetMethod(Enum.GetName(typeof(method), m)); }
                                catch { }
                            }
                            Propertys = new PropertyInfo[Enum.GetNames(typeof(property)).Length];
                            foreach (property p in Enum.GetValues(typeof(property))) {
                                try { Propertys[(int)p] = t.GetProperty(Enum.GetName(typeof(property), p)); }
                                catch { }
                            }
                            // The add-in type needs a public (string, bool) constructor; without
                            // one, constructor is null, Invoke throws, and the catch below resets
                            // the state.
                            constructor = t.GetConstructor(new Type[] { typeof(string), typeof(bool) });
                            instance = constructor.Invoke(new object[] { dll_folder, make_inst });

                            if (instance != null) return true;
                        }
                    }
                } catch (System.Exception ex) {
                    Console.WriteLine(ex.ToString());
                    dispose();
                }
            }
            return false;
        }
        public string path {
            get { return DLLfullpath; }
            set {
                // Changing the path unlinks the current add-in; the new DLL loads only on the next
                // connect = true.
                if(instance != null && DLLfullpath != value) dispose();
                DLLfullpath = value;
            }
        }

        public bool release(int sec) {
            if (instance != null) {
                return (bool)Methods[(int)method.release].Invoke(instance, new object[] { sec });
            }
            return false;
        }
        public bool connect { 
            get {
                // False when nothing is linked, when the add-in has no connect property, or when
                // the add-in reports false.
                return (instance != null && Propertys[(int)property.connect] != null &&
                    (bool)Propertys[(int)property.connect].GetValue(instance, null));
            }
            set {
                // True links the add-in if needed, and false disposes it. The add-in's connect is
                // set only while an instance exists, which after false it no longer does, so only
                // true reaches the add-in.
                if (value)
                {
                    if(instance == null && DLLfullpath != "")link(DLLfullpath);
                }
                else if (instance != null) dispose();

                if (instance != null) Propertys[(int)property.connect].SetValue(instance, value, null);
            }
        }
        public bool setup() {
            return (instance != null && (bool)Methods[(int)method.setup].Invoke(instance, new object[] { }));
        }
        public void dispose() {
            try {
                if (instance != null) {
                    MethodInfo m = Methods[(int)method.dispose];
                    try { if (m != null) m.Invoke(instance, new object[] { }); } catch { }
                    instance = null;
                    constructor = null;
                    // Replaced with empty arrays of full size rather than null, so index lookups
                    // after dispose find null entries instead of a null array.
                    Methods = new MethodInfo[amount(typeof(method))];
                    Propertys = new PropertyInfo[amount(typeof(property))];
                    assembly = null;
                }
            } catch { }
        }
        /// <summary>
        /// Returns -1 when there is no add-in or no filter property.
        /// </summary>
        public int filter { 
            get {
                if (instance != null && Propertys[(int)property.filter] != null) {
                    return (int)Propertys[(int)property.filter].GetValue(instance, null);
                }
                return -1;
            }
            set {
                if (instance != null) Propertys[(int)property.filter].SetValue(instance, value, null);
            }
        }
        public System.Drawing.Point mylocation {
            get {
                if (instance != null && Propertys[(int)property.mylocation] != null) {
                    return  (System.Drawing.Point)Propertys[(int)property.mylocation].GetValue(instance, null);
                }
                return new System.Drawing.Point(0,0);
            }
            set { if (instance != null && Propertys[(int)property.mylocation] != null) 
                Propertys[(int)property.mylocation].SetValue(instance, value, null); }
        }
    }
    /// <summary>
    /// serch add-ins(DLL) which contains class inherited from IRelease.cs interface.
    /// </summary>
    public class sreach_DLLs {
        /// <summary>
        /// Returns bare file names, not paths, of the DLLs in folder that hold a type implementing
        /// the named interface, or IRelease when the name is empty. IRelease.dll and IRelease2.dll
        /// are skipped, files that fail to load or reflect are ignored, and a missing folder makes
        /// GetFiles throw.
        /// </summary>
        public static List<string> get_list(string folder, string interfacename) {
            Assembly assembly = null;
            if (interfacename == "") interfacename = "IRelease";
            List<string> dll_list = new List<string>();

            DirectoryInfo di = new DirectoryInfo(folder);
            FileInfo[] fi = di.GetFiles("*.dll");
            foreach (FileInfo f in fi) {
                if (f.Name != "IRelease.dll" && f.Name != "IRelease2.dll") {
                    try {
                        // Each candidate is loaded into the process, and it stays loaded after the
                        // reference is dropped.
                        assembly = Assembly.LoadFile(f.FullName);
                        Type[] types = assembly.GetTypes();
                        foreach (Type t in types) {
                            if (t.GetInterface(interfacename) != null) {
                                dll_list.Add(f.Name);
                                break;
                            }
                        }
                    } catch (Exception) {
                    }
                }
            }
            assembly = null;
            return dll_list;
        }
    }
    public class check {
        private object COM = null;
        private const string progID = "ASCOM.Utilities.Util";
        private const string progID_old = "DriverHelper2.Util";
        private Type type;
        /// <summary>
        /// Tries the current ASCOM utilities ProgID first, then the older one. An unregistered
        /// ProgID gives a null type, so CreateInstance throws; the exception is swallowed and COM
        /// stays null.
        /// </summary>
        public check() {
            try {
                type = System.Type.GetTypeFromProgID(progID);
                COM = System.Activator.CreateInstance(type);
            } catch { }
            if (COM == null) {
                try {
                    type = System.Type.GetTypeFromProgID(progID_old);
                    COM = System.Activator.CreateInstance(type);
                } catch { }
            }
        }
        ~check() {
            dispose();
        }
        void dispose() {
            if (COM != null) {
                try {
                    Marshal.ReleaseComObject(COM);
                } catch { }
                COM = null;
            }
        }
        /// <summary>
        /// Reads PlatformVersion by late binding and returns "0.0" when neither COM object could be
        /// created.
        /// </summary>
        public string Version {
            get {
                if (type != null && COM != null) {
                    return (string)type.InvokeMember("PlatformVersion",
                        BindingFlags.GetProperty, null, COM, null);
                }
                return "0.0";
            }
        }
    }
}
