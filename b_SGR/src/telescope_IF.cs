/*
 * Defines the ITelescope contract an add-in uses to drive a telescope (tracking and guide
 * directions, pulse guiding, axis moves, guide rates and status flags). It also defines Telescope,
 * which loads such an add-in DLL by reflection and forwards each member to it. The constructor
 * links immediately and passes the COM string to the add-in's single-string constructor.
 * Properties go through Get and Set, which look up cached PropertyInfo entries by enum index,
 * while methods call cached MethodInfo entries. The assembly, instance and lookup arrays are
 * static, so every Telescope object uses the most recently linked add-in instance.
 */
using System;
using System.IO;
using System.Reflection;


namespace b_SGR
{
    /// <summary>
    /// Telescope control interface for Add-in
    /// </summary>
    public interface ITelescope {
        /// <summary>
        /// control for tracking mode
        /// </summary>
        int Direction { get; set; }
        /// <summary>
        /// control for autoguide mode
        /// </summary>
        int GDirection { get; set; }
        /// <summary>
        /// connection with telescope
        /// </summary>
        bool Connected { get; set; }
        /// <summary>
        /// availful for telescope control vie COM
        /// </summary>
        bool has_telescope { get; }
        /// <summary>
        /// availful for 'autoguide control'
        /// </summary>
        bool CanPulseGuide { get; }
        /// <summary>
        /// check 'telescope is parking'
        /// </summary>
        bool AtPark { get; }
        /// <summary>
        /// check 'telescope is autoguidind'
        /// </summary>
        bool IsPulseGuiding { get; }
        /// <summary>
        /// get/set calibration data for Ra direction
        /// </summary>
        double GuideRateRightAscension { get; set; }
        /// <summary>
        /// get/set calibration data for Dec direction
        /// </summary>
        double GuideRateDeclination { get; set; }
        /// <summary>
        /// get calibration data about maximun/minimum guide speed
        /// </summary>
        double[] Axisrate { get; }
        /// <summary>
        /// check 'move-telescope by using MoveAxis method'
        /// </summary>
        bool CanMoveAxis { get; }
        /// <summary>
        /// move telescope
        /// </summary>
        /// <param name="name">command is North/South/West/East</param>
        void GuideDirections(string name);
        /// <summary>
        /// telescope axes
        /// </summary>
        /// <param name="name">name=primary|secondary|tertiary</param>
        void TelescopeAxes(string name);
        /// <summary>
        /// move telescope with ASCOM.PulseGuide method
        /// </summary>
        /// <param name="interval">post mili second</param>
        void PulseGuide(int interval);
        /// <summary>
        /// move telescope with ASCOM.MoveAxis method
        /// </summary>
        /// <param name="rate">post rate;if minus, move to South or west</param>
        void MoveAxis(double rate);
    }

    public class Telescope : ITelescope {
        static Assembly assembly;
        static object instance;
        static MethodInfo[] Methods;
        static PropertyInfo[] Propertys;
        private ConstructorInfo constructor;
        private string path = "";
        private string COM = "";
        /// <summary>
        /// The add-in instance this object's link made; only its owner disposes it.
        /// </summary>
        private object linked;
        /// <summary>
        /// Names must match the add-in's public member names exactly, since link resolves each one
        /// with Enum.GetName; the values index Methods.
        /// </summary>
        enum method
        {
            GuideDirections = 0,
            TelescopeAxes,
            PulseGuide,
            MoveAxis,
            Dispose
        }
        /// <summary>
        /// Also lists CanSetDeclinationRate, CanSetGuideRates and CanSetRightAscensionRate, which
        /// Telescope exposes beyond ITelescope.
        /// </summary>
        enum property
        {
            Direction = 0,
            GDirection,
            Connected,
            has_telescope,
            CanPulseGuide,
            CanSetDeclinationRate,
            CanSetGuideRates,
            CanSetRightAscensionRate,
            AtPark,
            IsPulseGuiding,
            GuideRateRightAscension,
            GuideRateDeclination,
            Axisrate,
            CanMoveAxis
        }
        /// <summary>
        /// Linking happens here. If it fails, the boolean flags read false, Axisrate reads {0, 0}
        /// and CanMoveAxis reads false; other members throw.
        /// </summary>
        public Telescope(string path,string COM) {
            this.path = path;
            this.COM = COM;
            link();
        }
        /// <summary>
        /// The finalizer disposes the shared static instance only while it is the one this object
        /// made, so a newer Telescope object keeps its own.
        /// </summary>
        ~Telescope() {
            if (instance == linked) dispose();
        }
        /// <summary>
        /// Returns true once an instance exists, and false when the file is missing or no type
        /// implements an interface named ITelescope. Any exception, including one from a missing
        /// (string) constructor, resets the shared state and returns false.
        /// </summary>
        bool link() {
            FileInfo dllfile = new FileInfo(this.path);
            if (dllfile.Exists) {
                try {
                    //連携クラス読み込み
                    if (instance != null) dispose();
                    assembly = Assembly.LoadFrom(dllfile.FullName);
                    Type[] types = assembly.GetTypes();
                    foreach (Type t in types) {
                        if (t.GetInterface("ITelescope") != null) {
                            Methods = new MethodInfo[Enum.GetNames(typeof(method)).Length]; 
                            foreach (method m in Enum.GetValues(typeof(method)))
                            {
                                // Missing members stay null. GetMethod throws on overloaded names,
                                // and the catch keeps that slot null so one bad entry does not
                                // stop linking.
                                try { Methods[(int)m] = t.GetMethod(Enum.GetName(typeof(method), m)); }
                                catch { }
                            }
                            Propertys = new PropertyInfo[Enum.GetNames(typeof(property)).Length];
                            foreach (property p in Enum.GetValues(typeof(property))) {
                                try { Propertys[(int)p] = t.GetProperty(Enum.GetName(typeof(property), p)); }
                                catch { }
                            }
                            constructor = t.GetConstructor(new Type[] { typeof(string) });
                            instance = constructor.Invoke(new object[] { COM });
                            linked = instance;

                            if (instance != null) return true;
                        }
                    }
                } catch (System.Exception) {
                    dispose();
                }
            }
            return false;
        }
        /// <summary>
        /// Calls the add-in's Dispose, ignoring its errors, and then nulls all shared state; link
        /// must run again before any member works.
        /// </summary>
        void dispose() {
            try {
                if (instance != null) {
                    MethodInfo m = Methods[(int)method.Dispose];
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
        /// Returns the add-in's value, or null when its getter throws. When nothing is linked or
        /// the property is missing, it returns false for the boolean flags listed below and throws
        /// "No Property" for the rest. For example, AtPark with no add-in gives false, while
        /// GuideRateDeclination throws.
        /// </summary>
        object Get(int Property) {
            object obj = null;
            if (instance != null && Propertys[Property] != null) {
                try {
                    obj = Propertys[Property].GetValue(instance, null);
                } catch (System.Exception) {
                    obj = null;
                }
            } else {
                if (Property == (int)property.CanPulseGuide ||
                    Property == (int)property.CanSetDeclinationRate ||
                    Property == (int)property.CanSetGuideRates ||
                    Property == (int)property.CanSetRightAscensionRate ||
                    Property == (int)property.has_telescope ||
                    Property == (int)property.Connected ||
                    Property == (int)property.AtPark ||
                    Property == (int)property.IsPulseGuiding) {
                    return false;
                } else throw new Exception("No Property");
            }
            return obj;
        }
        /// <summary>
        /// Errors from the add-in's setter are swallowed, but a missing instance or property throws
        /// "No Property".
        /// </summary>
        void Set(int Property, object value) {
            if (instance != null && Propertys[Property] != null) {
                try {
                    Propertys[Property].SetValue(instance, value, null);
                } catch (System.Exception) { }
            } else throw new Exception("No Property");
        }

        public int Direction {
            get { return (int)Get((int)property.Direction);}
            set { Set((int)property.Direction,value); }
        }
        public int GDirection {
            get { return (int)Get((int)property.GDirection); }
            set { Set((int)property.GDirection, value); }
        }
        public bool Connected {
            get { 
                object obj = Get((int)property.Connected);
                // Get gives null when the add-in's getter threw, and that is reported as not
                // connected.
                if (obj == null) return false;
                else return (bool)obj; }
            set { Set((int)property.Connected,value); }
        }
        public bool has_telescope {
            get { return (bool)Get((int)property.has_telescope); }
        }
        public bool CanPulseGuide {
            get { return (bool)Get((int)property.CanPulseGuide); }
        }
        public bool CanSetDeclinationRate {
            get { return (bool)Get((int)property.CanSetDeclinationRate); }
        }
        public bool CanSetGuideRates {
            get { return (bool)Get((int)property.CanSetGuideRates); }
        }
        public bool CanSetRightAscensionRate {
            get { return (bool)Get((int)property.CanSetRightAscensionRate); }
        }
        /// <summary>
        /// Availability is checked first, so an unlinked telescope yields {0, 0} instead of the "No
        /// Property" exception Get would throw.
        /// </summary>
        public double[] Axisrate {
            get {
                if (instance != null && Propertys[(int)property.Axisrate] != null) {
                    return (double[])Get((int)property.Axisrate);
                }
                double[] rate = new double[2];
                return rate;
            }
        }
        public bool AtPark {
            get { return (bool)Get((int)property.AtPark); }
        }
        public bool IsPulseGuiding {
            get { return (bool)Get((int)property.IsPulseGuiding); }
        }
        public double GuideRateRightAscension {
            get { return (double)Get((int)property.GuideRateRightAscension); }
            set { Set((int)property.GuideRateRightAscension,value); }
        }
        public double GuideRateDeclination {
            get { return (double)Get((int)property.GuideRateDeclination); }
            set { Set((int)property.GuideRateDeclination,value); }
        }
        /// <summary>
        /// Throws "No Method" when nothing is linked or the add-in lacks the method; exceptions
        /// thrown inside the add-in reach the caller wrapped in TargetInvocationException.
        /// </summary>
        public void GuideDirections(string name) {
            if (instance != null && Methods[(int)method.GuideDirections] != null) {
                Methods[(int)method.GuideDirections].Invoke(instance,new object[]{name});
            } else throw new Exception("No Method");
        }
        public void TelescopeAxes(string name) {
            if (instance != null && Methods[(int)method.TelescopeAxes] != null) {
                Methods[(int)method.TelescopeAxes].Invoke(instance, new object[] { name });
            } else throw new Exception("No Method");
        }
        public void PulseGuide(int interval) {
            if (instance != null && Methods[(int)method.PulseGuide] != null) {
                Methods[(int)method.PulseGuide].Invoke(instance, new object[] {interval});
            } else throw new Exception("No Method");
        }
        public bool CanMoveAxis {
            get {
                // Returns false before calling Get when nothing is linked or the property is
                // absent, because CanMoveAxis is not among Get's boolean fallbacks.
                return (instance != null && Propertys[(int)property.CanMoveAxis] != null &&
                    (bool)Get((int)property.CanMoveAxis));
            }
        }
        /// <summary>
        /// Unlike the other forwarded methods, this one swallows errors raised by the add-in's
        /// MoveAxis; only a missing instance or method throws.
        /// </summary>
        public void MoveAxis(double rate) {
            if (instance != null && Methods[(int)method.MoveAxis] != null) {
                try {
                    Methods[(int)method.MoveAxis].Invoke(instance, new object[] { rate });
                } catch (System.Exception) { }
            } else throw new Exception("No Method");
        }
    }
}
