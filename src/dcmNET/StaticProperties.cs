using System;
using System.IO;

namespace dcmNET {

    /// <summary> settings shared by every connection, set from the command line </summary>
    public class StaticProperties {

        public const string IMPLEMENTATION_VERSION = "1.0";
        public const string IMPLEMENTATION_CLASS_UID = "2.25.160925410965211394727105608281869727670";

        public static bool VERBOSE = false;
        public static string AET = "JDCM";
        public static int MAXIMUN_LENGTH = 16384;
        public static string AssociateConf;
        public static string PrivateDictionary;
        public static TextWriter output = Console.Out;
    }
}
