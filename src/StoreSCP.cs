/*
 * Runs a DICOM storage service: Main parses the command-line options into the shared
 * StaticProperties settings, then listens on a TCP port and hands each accepted client to
 * CreateNewThread. That method builds a fresh StoreSCP and a DCMServer for the socket, subscribes
 * the instance's handlers to the server's association, release, abort, echo and store events, and
 * runs the server on its own thread. C_Store writes each received object into the repository
 * directory under a name prefixed with the instance's connection number. Options must therefore be
 * parsed before the first connection is accepted.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using dcmNET;


namespace StoreSCP {

    public class StoreSCP {

        /// <summary>
        /// Counts created instances; it is only incremented from CreateNewThread, which runs on the
        /// accepting thread in Main.
        /// </summary>
        private static int countThreads = 0;

        /// <summary>
        /// Sequence number of this connection, used as the prefix of stored file names so equal SOP
        /// instance UIDs from different connections do not overwrite each other.
        /// </summary>
        private int idThread;

        /// <summary>
        /// Set once by Main from the second positional argument, ending in a separator; an empty
        /// value means the current directory.
        /// </summary>
        private static string repositoryDirectory = "";

        /// <summary>
        /// create a StoreSCP
        /// </summary>
        public StoreSCP() {
            // The first connection gets 1, the second 2, and so on.
            countThreads++;
            idThread = countThreads;
        }

        /// <summary> method to an incoming association request <summary>
        public void A_Associate(A_Associate associate)
        {
            // The request is read and printed before the response is written, so verbose output
            // shows the request and then the negotiated response.
            associate.ReadRQ();
            if (StaticProperties.VERBOSE)
                Console.Out.WriteLine(associate);
            associate.WriteRPS();
            if (StaticProperties.VERBOSE)
                Console.Out.WriteLine(associate);
        }

        /// <summary> method to process an incoming release request <summary>
        public void A_Release(A_Release release) {
            try {
                // Any failure while reading or answering is swallowed, so the handler always
                // returns normally.
                release.ReadRQ();
                release.WriteRPS();
                if (StaticProperties.VERBOSE)
                    Console.Out.WriteLine(release);
            } catch (Exception) { } // no Release requst
        }

        /// <summary> method to process an incoming abort request <summary>
        public void A_Abort(A_Abort abort) {
            try {
                // Only the request is read; an abort gets no response, and read errors are
                // ignored.
                abort.ReadRQ();
                if (StaticProperties.VERBOSE)
                    Console.Out.WriteLine(abort);
            } catch { }
        }
        
        /// <summary> method to process an incoming C_Echo request <summary>
        public void C_Echo(DimseService dimseService) {
            // The cast assumes DCMServer raises this handler only for echo requests; any other
            // service type throws InvalidCastException here.
            C_Echo cecho = (C_Echo)dimseService;
            cecho.ReadRQ();
            if (StaticProperties.VERBOSE)
                Console.Out.WriteLine(cecho);
            // An echo carries no dataset, so the response is written with null.
            cecho.WriteRPS(null);
            if (StaticProperties.VERBOSE)
                Console.Out.WriteLine(cecho);
        }
        
        /// <summary> method to process an incoming C_Store request <summary>
        public void C_Store(DimseService dimseService) {

            C_Store cstore = (C_Store)dimseService;
            cstore.ReadRQ();
            if (StaticProperties.VERBOSE) {
                Console.Out.WriteLine(cstore);
            }
            cstore.WriteFile(repositoryFile(idThread + "-" + cstore.AffectedSOPInstanceUID + ".dcm"));
            cstore.WriteRPS(null);
            if (StaticProperties.VERBOSE) {
                Console.Out.WriteLine(cstore);
            }
        }

        /// <summary> full path of a file directly inside the repository directory <summary>
        private static string repositoryFile(string fileName) {
            // Both separator forms are trimmed so "data/" and "data\" compare equal to "data".
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // With repositoryDirectory "data/" and working directory /srv, baseDir becomes
            // "/srv/data".
            string baseDir = Path.GetFullPath(repositoryDirectory.Length == 0 ? "." : repositoryDirectory).TrimEnd(separators);
            // The separator is appended before combining, and GetFullPath resolves any "." or ".."
            // parts, so the parent check below sees the real target directory.
            string fullPath = Path.GetFullPath(Path.Combine(baseDir + Path.DirectorySeparatorChar, fileName));
            string parent = Path.GetDirectoryName(fullPath);
            // Only names that land directly in baseDir pass. "3-1.2.dcm" gives parent "/srv/data"
            // and is accepted; "3-../x.dcm" gives parent "/srv/data/3-.." and "a/b.dcm" gives
            // "/srv/data/a", so both throw IOException.
            if (parent == null || !string.Equals(parent.TrimEnd(separators), baseDir, StringComparison.Ordinal)) {
                throw new IOException("Invalid file name: " + fileName);
            }
            return fullPath;
        }

        /// <summary> method to create a new thread for each connection <summary>
        public static void CreateNewThread(TcpClient socket) {
            StoreSCP storeSCP = new StoreSCP();
            DCMServer dcmServer = new DCMServer(socket);
            // Each connection gets its own StoreSCP, so idThread differs per connection while
            // repositoryDirectory is shared.
            dcmServer.A_AssociateEvent += new A_AssociateEventHandler(storeSCP.A_Associate);
            dcmServer.A_ReleaseEvent += new A_ReleaseEventHandler(storeSCP.A_Release);
            dcmServer.A_AbortEvent += new A_AbortEventHandler(storeSCP.A_Abort);
            dcmServer.C_EchoEvent += new DimseEventHandler(storeSCP.C_Echo);
            dcmServer.C_StoreEvent += new DimseEventHandler(storeSCP.C_Store);
            // Run executes on a new thread, so the accept loop in Main returns at once for the
            // next client.
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(dcmServer.Run));
            thread.Start();
        }
        
        /// <summary> help message <summary>
        private static void helpMessage() {
            Console.Out.WriteLine("dcmNET: storescp " + StaticProperties.IMPLEMENTATION_VERSION);
            Console.Out.WriteLine();
            Console.Out.WriteLine("usage: storescp [options] [port] [directory]");
            Console.Out.WriteLine();
            Console.Out.WriteLine("parameters:");
            Console.Out.WriteLine("    port                tcp/ip port number to listen on (default: 5555)");
            Console.Out.WriteLine("    directory           repository directory (default: current directory)");
            Console.Out.WriteLine();
            Console.Out.WriteLine("general options:");
            Console.Out.WriteLine("    -h                  print this help text and exit");
            Console.Out.WriteLine("    --version           print version information and exit");
            Console.Out.WriteLine("    -v                  debug mode, print debug information");
            Console.Out.WriteLine();
            Console.Out.WriteLine("anonymous:");
            Console.Out.WriteLine("    -i                  print info patient in files (default anonymous)");
            Console.Out.WriteLine();
            Console.Out.WriteLine("network options:");
            Console.Out.WriteLine("    -xf                 filename: string");
            Console.Out.WriteLine("                        use presentation Context from config file ");
            Console.Out.WriteLine("    -pd                 filename: string");
            Console.Out.WriteLine("                        use private dictionary from file");
            Console.Out.WriteLine("    -out                filename: string");
            Console.Out.WriteLine("                        write vervose information to external file");
            Console.Out.WriteLine("    -aet                aetitle: string");
            Console.Out.WriteLine("                        set my AE title (default: JDCM)");
            Console.Out.WriteLine("    -pdu                number of bytes: integer [4096..131072]");
            Console.Out.WriteLine("                        set max receive pdu to n bytes (default: 16384)");
            Console.Out.WriteLine();
        }

        /// <summary> Main method </summary>
        public static void Main(string[] args) {
            bool stop = false;
            int port = 5555;
            string configFile = null;
            string privateDictionary = null;
            string outFile = null;
            try {
                int i = 0;
                if (args.Length != 0) {
                    // Options are consumed until the first argument that is not a known option;
                    // that argument and the next are then read as port and directory.
                    for (; i != args.Length && !stop;) {
                        if (args[i].Equals("-h")) {
                            helpMessage();
                            Environment.Exit(0);
                        } else if (args[i].Equals("--version")) {
                            Console.Out.WriteLine(StaticProperties.IMPLEMENTATION_VERSION);
                            Environment.Exit(0);
                        } else if (args[i].Equals("-v")) {
                            StaticProperties.VERBOSE = true;
                            i++;
                        } else if (args[i].Equals("-i")) {
                            StaticProperties.ANONYMOUS = false;
                            i++;
                        } else if (args[i].Equals("-aet")) {
                            // An option given without a value makes args[i+1] throw
                            // IndexOutOfRangeException, which the outer catch prints before Main
                            // ends.
                            StaticProperties.AET = args[i+1];
                            i += 2;
                        } else if (args[i].Equals("-pdu")) {
                            // A non-numeric value throws FormatException, which the general catch
                            // reports.
                            StaticProperties.MAXIMUN_LENGTH = Convert.ToInt32(args[i+1]);
                            i += 2;
                        } else if (args[i].Equals("-xf")) {
                            configFile = args[i+1];
                            i += 2;
                        } else if (args[i].Equals("-pd")) {
                            privateDictionary = args[i+1];
                            i += 2;
                        } else if (args[i].Equals("-out")) {
                            outFile = args[i+1];
                            i += 2;
                        } else {
                            stop = true;
                        }
                    }
                    // The range check runs only when arguments were given, so with no arguments
                    // the default in StaticProperties is not checked here.
                    if (StaticProperties.MAXIMUN_LENGTH > 131072 || StaticProperties.MAXIMUN_LENGTH < 4096) {
                        Console.WriteLine("Invalid value for option -pdu");
                        Environment.Exit(0);
                    }
                    if (i < args.Length) {
                        // The first non-option argument is the port, e.g. "storescp -v 104 /data"
                        // listens on 104.
                        port = Convert.ToInt32(args[i]);
                        i++;
                    }
                    if (i < args.Length) {
                        repositoryDirectory = args[i];
                        // A separator is appended so later code can treat the value as a directory
                        // path.
                        if (!repositoryDirectory.EndsWith("/") && !repositoryDirectory.EndsWith("\\")) {
                            repositoryDirectory += "/";
                        }
                        if (!Directory.Exists(repositoryDirectory)) {
                            Console.WriteLine(repositoryDirectory + " Is not a directory!, use current directory");
                            // A missing directory falls back to the current directory instead of
                            // stopping.
                            repositoryDirectory = "";
                        }
                    }
                }
                if (configFile != null) {
                    StaticProperties.AssociateConf = configFile;
                }
                if (privateDictionary != null) {
                    StaticProperties.PrivateDictionary = privateDictionary;
                }
                if (outFile != null) {
                    // The writer is opened before listening starts, so verbose output from every
                    // connection goes to the same file.
                    StaticProperties.output = new StreamWriter(outFile);
                }
                // IPAddress.Any accepts connections on every local interface.
                IPAddress localIpAddress = IPAddress.Any;
                TcpListener tcpListener = new TcpListener(localIpAddress, port);
                tcpListener.Start();
                Console.Out.WriteLine("Listen connection on port: " + port);
                TcpClient tcpClient;
                // The loop never ends normally; Main returns only when an exception reaches the
                // catches below.
                while(true) {
                    // AcceptTcpClient blocks until a client connects.
                    tcpClient = tcpListener.AcceptTcpClient();
                    StoreSCP.CreateNewThread(tcpClient);
                }
            } catch(SocketException e) {
                // A SocketException from Start, such as a port already in use, ends the program
                // here.
                Console.WriteLine("SocketException: {0}",e);
            } catch(IOException e) {
                Console.WriteLine(e.Message);
                Console.WriteLine("***** Connection closed");
            } catch(Exception e) {
                // Also catches bad numbers and missing option values from argument parsing.
                Console.WriteLine(e.Message);
            }
        }
    }
}
