/*
 * Exposes a set of named strings stored in the assembly's embedded resources as static properties
 * of GMResource. Every property passes its own name to one shared ResourceManager, which is built
 * on first use, along with an optional culture held in a static field. Callers need no setup or
 * instance: reading any string property creates the manager if needed. Setting Culture beforehand
 * changes which localized variant all later reads return.
 */
namespace DNAParse {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class GMResource {
        /// <summary>
        /// Cached manager shared by every string property; it stays null until ResourceManager is
        /// first read.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        /// <summary>
        /// Culture passed to every lookup; while it is null, ResourceManager.GetString falls back
        /// to the current thread's UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        /// <summary>
        /// The constructor is internal and empty, because all members are static and code outside
        /// the assembly has no reason to create an instance.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal GMResource() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is created only on the first read, so no resource setup happens
                // until a string is requested; later reads reuse the cached instance.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name "DNAParse.GMResource" together with this type's assembly tells
                    // the manager which embedded resource set to load. If that name does not match
                    // the embedded resource, lookups find nothing to read.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DNAParse.GMResource", typeof(GMResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        /// <summary>
        /// Setting Culture affects every later read of every property, because the value lives in
        /// one static field shared across the whole process.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        /// <summary>
        /// Each property below passes its own name as the lookup key, so renaming a property
        /// without renaming the resource entry breaks the match. A name that is absent from a
        /// resource set that does load yields null rather than an exception.
        /// </summary>
        public static string ICWJSON {
            get {
                return ResourceManager.GetString("ICWJSON", resourceCulture);
            }
        }
        public static string ICWStart {
            get {
                return ResourceManager.GetString("ICWStart", resourceCulture);
            }
        }
        public static string ICWStart2 {
            get {
                return ResourceManager.GetString("ICWStart2", resourceCulture);
            }
        }
        public static string ICWStart3 {
            get {
                return ResourceManager.GetString("ICWStart3", resourceCulture);
            }
        }
        public static string ICWStatus {
            get {
                return ResourceManager.GetString("ICWStatus", resourceCulture);
            }
        }
        public static string Login1Start {
            get {
                return ResourceManager.GetString("Login1Start", resourceCulture);
            }
        }
        public static string Login2Username {
            get {
                return ResourceManager.GetString("Login2Username", resourceCulture);
            }
        }
        public static string Login3Password {
            get {
                return ResourceManager.GetString("Login3Password", resourceCulture);
            }
        }
        public static string LoginBAD {
            get {
                return ResourceManager.GetString("LoginBAD", resourceCulture);
            }
        }
        public static string Match {
            get {
                return ResourceManager.GetString("Match", resourceCulture);
            }
        }
        public static string MatchJSON {
            get {
                return ResourceManager.GetString("MatchJSON", resourceCulture);
            }
        }
        /// <summary>
        /// The digits and the V2 suffix in names such as Segment1 and SegmentStartV2 are part of
        /// fixed keys, not values computed at run time.
        /// </summary>
        public static string Segment1 {
            get {
                return ResourceManager.GetString("Segment1", resourceCulture);
            }
        }
        public static string Segment2 {
            get {
                return ResourceManager.GetString("Segment2", resourceCulture);
            }
        }
        public static string SegmentCSV {
            get {
                return ResourceManager.GetString("SegmentCSV", resourceCulture);
            }
        }
        public static string SegmentJSON {
            get {
                return ResourceManager.GetString("SegmentJSON", resourceCulture);
            }
        }
        public static string SegmentJSONV2 {
            get {
                return ResourceManager.GetString("SegmentJSONV2", resourceCulture);
            }
        }
        public static string SegmentMatchJSON {
            get {
                return ResourceManager.GetString("SegmentMatchJSON", resourceCulture);
            }
        }
        public static string SegmentStart {
            get {
                return ResourceManager.GetString("SegmentStart", resourceCulture);
            }
        }
        public static string SegmentStart2V2 {
            get {
                return ResourceManager.GetString("SegmentStart2V2", resourceCulture);
            }
        }
        public static string SegmentStartV2 {
            get {
                return ResourceManager.GetString("SegmentStartV2", resourceCulture);
            }
        }
        public static string Select {
            get {
                return ResourceManager.GetString("Select", resourceCulture);
            }
        }
        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        public static string TriangulateCSV {
            get {
                return ResourceManager.GetString("TriangulateCSV", resourceCulture);
            }
        }
        public static string TriangulateJSONV2 {
            get {
                return ResourceManager.GetString("TriangulateJSONV2", resourceCulture);
            }
        }
        public static string TriangulateRun {
            get {
                return ResourceManager.GetString("TriangulateRun", resourceCulture);
            }
        }
        public static string TriangulateStart {
            get {
                return ResourceManager.GetString("TriangulateStart", resourceCulture);
            }
        }
        /// <summary>
        /// The last key follows the same pattern: it is looked up again on every read, and the
        /// returned string is not cached here.
        /// </summary>
        public static string TriangulateStep2V2 {
            get {
                return ResourceManager.GetString("TriangulateStep2V2", resourceCulture);
            }
        }
    }
}
