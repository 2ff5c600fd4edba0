/*
 * Loads an add-in assembly from a file path by reflection, finds a type implementing an interface
 * named IUtilities, and creates one instance of it with its parameterless constructor. The
 * constructor links at once, and Choose and DeviceType then forward through cached MethodInfo and
 * PropertyInfo entries indexed by the private enums. The assembly, instance and lookup arrays are
 * static, so every Utilities object shares one add-in instance, and linking again disposes the
 * previous one first.
 */
using System;
using System.IO;
using System.Reflection;

namespace b_SGR {
    public interface IUtilities {
        string DeviceType { get; set; }
        string Choose(string driver_ID);
    }


    public class Utilities : IUtilities {
        private static Assembly assembly = null;
        private static object instance = null;
        /// <summary>
        /// Indexed by the method enum, whose names must match the add-in's member names exactly
        /// because lookups use Enum.GetName; dispose sets it to null and link rebuilds it.
        /// </summary>
        private static MethodInfo[] Methods = new MethodInfo[2];
        private static PropertyInfo[] Propertys = new PropertyInfo[1];
        private ConstructorInfo constructor;
        private string path = "";
        /// <summary>
        /// The add-in instance this object's link made; only its owner disposes it.
        /// </summary>
        private object linked;

        enum method
        {
            Choose = 0,
            Dispose
        }
        enum property {
            DeviceType = 0
        }
        public Utilities(string path) {
            this.path = path;
            link();
        }
        ~Utilities() {
            if (instance == linked) dispose();
        }
        bool link() {
            FileInfo dllfile = new FileInfo(path);
            if (dllfile.Exists) {
                try {
                    //連携クラス読み込み
                    if (instance != null) dispose();
                    // dispose nulls both arrays, so they are rebuilt here and sized from the enum
                    // counts: two methods and one property.
                    if (Methods == null) Methods = new MethodInfo[Enum.GetNames(typeof(method)).Length];
                    if (Propertys == null) Propertys = new PropertyInfo[Enum.GetNames(typeof(property)).Length];
                    assembly = Assembly.LoadFrom(dllfile.FullName);
                    Type[] types = assembly.GetTypes();
                    foreach (Type t in types) {
                        // GetInterface matches by interface name only, so a type implementing any
                        // interface called IUtilities qualifies; the loop returns at the first
                        // match.
                        if (t.GetInterface("IUtilities") != null) {
                            Methods[(int)method.Choose] = t.GetMethod(Enum.GetName(typeof(method), method.Choose));
                            Methods[(int)method.Dispose] = t.GetMethod(Enum.GetName(typeof(method), method.Dispose));
                            Propertys[(int)property.DeviceType] = t.GetProperty(Enum.GetName(typeof(property), property.DeviceType));
                            constructor = t.GetConstructor(new Type[] { });
                            instance = constructor.Invoke(new object[] { });
                            linked = instance;

                            if (instance != null) return true;
                        }
                    }
                } catch (System.Exception) {
                    // A failure such as an unloadable assembly, a missing parameterless
                    // constructor or a throwing constructor resets the shared state, and link
                    // returns false.
                    dispose();
                }
            }
            return false;
        }
        void dispose() {
            try {
                if (instance != null) {
                    MethodInfo m = Methods[(int)method.Dispose];
                    // The add-in's own Dispose runs first and its errors are ignored, so the
                    // shared fields below are cleared even when it throws.
                    try { if (m != null) m.Invoke(instance, new object[] { }); } catch { }
                    instance = null;
                    constructor = null;
                    Methods = null;
                    Propertys = null;
                    assembly = null;
                }
            } catch { }
        }
        /// <summary>
        /// Throws "No Property" when nothing is linked or the add-in lacks the property; errors
        /// raised by the add-in's getter reach the caller wrapped by reflection.
        /// </summary>
        object Get(int Property) {
            if (instance != null && Propertys[Property] != null) {
                return Propertys[Property].GetValue(instance, null);
            } else throw new Exception("No Property");
        }
        void Set(int Property, object value) {
            if (instance != null && Propertys[Property] != null) {
                Propertys[Property].SetValue(instance, value, null);
            } else throw new Exception("No Property");
        }
        public string DeviceType {
            get { return (string)Get((int)property.DeviceType);}
            set { Set((int)property.DeviceType,value); }
        }
        public string Choose(string driver_ID) {
            if (instance != null && Methods[(int)method.Choose] != null) {
                return (string)Methods[(int)method.Choose].Invoke(instance,new object[]{driver_ID});
            } else throw new Exception("No Method");
        }
    }
}
