/*
 * Serves one DICOM upper-layer connection. Run reads PDUs until release or abort and raises an
 * event for each request. The handler gets a Message subclass built on the current PDU or command,
 * which it can read with ReadRQ and answer with WriteRPS. A_Associate answers the proposed
 * contexts from StaticProperties and records each context's transfer syntax in the server, and
 * ReadMessage assembles commands and data sets from P-DATA PDVs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace dcmNET {

    public delegate void A_AssociateEventHandler(A_Associate associate);
    public delegate void A_ReleaseEventHandler(A_Release release);
    public delegate void A_AbortEventHandler(A_Abort abort);
    public delegate void DimseEventHandler(DimseService dimseService);

    /// <summary> one connection: reads the peer's PDUs and raises an event for each request </summary>
    public class DCMServer {

        /// <summary>
        /// Raised inside Run, which reads the next PDU only after the handler returns, so a C_Store
        /// handler must call ReadRQ to take its data set off the stream first.
        /// </summary>
        public event A_AssociateEventHandler A_AssociateEvent;
        public event A_ReleaseEventHandler A_ReleaseEvent;
        public event A_AbortEventHandler A_AbortEvent;
        public event DimseEventHandler C_EchoEvent;
        public event DimseEventHandler C_StoreEvent;

        private Stream stream;

        /// <summary>
        /// Body of the last PDU read, without its 6-byte header; position is ReadMessage's offset
        /// into it, and contextId is the presentation context of the last PDV read.
        /// </summary>
        internal byte[] pdu = new byte[0];
        private int position;
        internal int contextId;

        internal Dictionary<int, string> transferSyntaxes = new Dictionary<int, string>();

        public DCMServer(TcpClient socket) {
            stream = socket.GetStream();
        }

        /// <summary> serves the connection until release, abort or its end </summary>
        public void Run() {
            try {
                int type;
                // Upper-layer PDU types: 1 is A-ASSOCIATE-RQ, 4 P-DATA-TF, 5 A-RELEASE-RQ and 7
                // A-ABORT; other types are read and skipped.
                while ((type = ReadPDU()) != 5 && type != 7) {
                    if (type == 1)
                        A_AssociateEvent(new A_Associate(this));
                    if (type != 4)
                        continue;
                    byte[] command = ReadMessage();
                    // Command element 0x0100 holds the command field, which picks the service:
                    // 0x0030 is C-ECHO-RQ and 0x0001 C-STORE-RQ, and other commands are read and
                    // dropped.
                    int field = Message.ToInt(DimseService.Field(command, 0x0100), 0, 2, false);
                    if (field == 0x0030)
                        C_EchoEvent(new C_Echo(this, command));
                    else if (field == 0x0001)
                        C_StoreEvent(new C_Store(this, command));
                }
                if (type == 5)
                    A_ReleaseEvent(new A_Release(this));
                else
                    A_AbortEvent(new A_Abort(this));
            } catch (Exception) { } // the peer dropped the connection
            stream.Close();
        }

        private int ReadPDU() {
            byte[] header = new byte[6];
            // The header is the type, a reserved byte and a 4-byte big-endian body length, so 00
            // 00 00 4A means a 74-byte body; ReadExactly throws at end of stream, which ends Run.
            stream.ReadExactly(header, 0, 6);
            pdu = new byte[Message.ToInt(header, 2, 4, true)];
            stream.ReadExactly(pdu, 0, pdu.Length);
            position = 0;
            return header[0];
        }

        /// <summary> reads the PDVs of one command or data set, over as many PDUs as it takes </summary>
        internal byte[] ReadMessage() {
            MemoryStream value = new MemoryStream();
            bool last = false;
            while (!last) {
                // A PDV is a 4-byte big-endian length covering the context ID, the control byte
                // and the value, and bit 1 of the control byte marks the last fragment. A length
                // of 10 gives 8 value bytes at position+6 and the next PDV at position+14. When
                // the body is used up, the message continues in the next PDU, which must be
                // P-DATA-TF.
                if (position >= pdu.Length && ReadPDU() != 4)
                    throw new IOException("P-DATA-TF expected");
                int length = Message.ToInt(pdu, position, 4, true);
                contextId = pdu[position + 4];
                last = (pdu[position + 5] & 2) != 0;
                value.Write(pdu, position + 6, length - 2);
                position += 4 + length;
            }
            return value.ToArray();
        }

        internal void WritePDU(int type, byte[] body) {
            byte[] bytes = Message.Join(new byte[] { (byte)type, 0 }, Message.FromInt(body.Length, 4, true), body);
            stream.Write(bytes, 0, bytes.Length);
        }

        internal void WritePDV(int context, int control, byte[] value) {
            // Sends the value as one PDV in its own PDU; control 3 marks a last command fragment
            // and 2 a last data set fragment.
            WritePDU(4, Message.Join(Message.FromInt(value.Length + 2, 4, true), new byte[] { (byte)context, (byte)control }, value));
        }
    }

    /// <summary> base of what is read from the peer, with the shared byte helpers </summary>
    public class Message {

        protected DCMServer server;
        protected byte[] data;
        protected string text = "";

        protected Message(DCMServer server) {
            this.server = server;
            data = server.pdu;
        }

        public override string ToString() {
            return text;
        }

        /// <summary>
        /// Combines n bytes, most significant first when bigEndian: {00 00 01 02} big-endian is
        /// 258, and {30 00} little-endian is 0x0030. With n of 4, FF FF FF FF yields -1.
        /// </summary>
        public static int ToInt(byte[] bytes, int offset, int n, bool bigEndian) {
            int value = 0;
            for (int i = 0; i < n; i++)
                value |= bytes[offset + i] << 8 * (bigEndian ? n - 1 - i : i);
            return value;
        }

        public static byte[] FromInt(int value, int n, bool bigEndian) {
            byte[] bytes = new byte[n];
            for (int i = 0; i < n; i++)
                bytes[i] = (byte)(value >> 8 * (bigEndian ? n - 1 - i : i));
            return bytes;
        }

        public static byte[] Join(params byte[][] parts) {
            MemoryStream joined = new MemoryStream();
            foreach (byte[] part in parts)
                joined.Write(part, 0, part.Length);
            return joined.ToArray();
        }

        public static string ToText(byte[] bytes, int offset, int length) {
            return Encoding.ASCII.GetString(bytes, offset, length).TrimEnd('\0', ' ');
        }

        public static byte[] ToBytes(string text) {
            return Encoding.ASCII.GetBytes(text);
        }

        public static byte[] Uid(string uid) {
            // DICOM values have even length, so 1.2.3 gains one NUL and becomes 6 bytes.
            return ToBytes(uid.Length % 2 == 0 ? uid : uid + "\0");
        }

        public static byte[] Item(int type, byte[] content) {
            // The item header is the type, a reserved 0 and a 2-byte big-endian length: 18 bytes
            // under type 0x40 give 40 00 00 12.
            return Join(new byte[] { (byte)type, 0 }, FromInt(content.Length, 2, true), content);
        }
    }

    /// <summary> A-ASSOCIATE-RQ read and A-ASSOCIATE-AC sent </summary>
    public class A_Associate : Message {

        private string callingAET;

        /// <summary> each proposed presentation context: abstract syntax, transfer syntaxes </summary>
        private Dictionary<int, List<string>> contexts = new Dictionary<int, List<string>>();

        public A_Associate(DCMServer server) : base(server) { }

        public void ReadRQ() {
            // The RQ body has the called AE title at offset 4, the calling AE title at 20 and
            // items from 68; each item's 2-byte length at +2 steps i past it.
            callingAET = ToText(data, 20, 16).Trim();
            for (int i = 68; i < data.Length; i += 4 + ToInt(data, i + 2, 2, true)) {
                if (data[i] != 0x20)
                    continue;
                List<string> syntaxes = new List<string>();
                for (int j = i + 8; j < i + 4 + ToInt(data, i + 2, 2, true); j += 4 + ToInt(data, j + 2, 2, true))
                    syntaxes.Add(ToText(data, j + 4, ToInt(data, j + 2, 2, true)));
                contexts.Add(data[i + 4], syntaxes);
            }
            text = "A-ASSOCIATE-RQ from " + callingAET + " to " + ToText(data, 4, 16).Trim() + ", " + contexts.Count + " presentation contexts";
        }

        public void WriteRPS() {
            text = "A-ASSOCIATE-AC from " + StaticProperties.AET + " to " + callingAET;
            byte[] items = Item(0x10, ToBytes("1.2.840.10008.3.1.1.1"));
            foreach (KeyValuePair<int, List<string>> context in contexts) {
                string[] accepted = StaticProperties.acceptedContexts?.GetValueOrDefault(context.Value[0]);
                // Result 0 accepts, 3 rejects the abstract syntax and 4 rejects all transfer
                // syntaxes. Without configuration every context is accepted with its first
                // transfer syntax. With it, an unlisted abstract syntax gets 3, a listed one takes
                // its first proposed syntax among the listed words, and a line with no further
                // words gives 4.
                int result = StaticProperties.acceptedContexts != null && accepted == null ? 3 : 0;
                string transferSyntax = context.Value.Skip(1).FirstOrDefault(syntax => accepted == null || accepted.Contains(syntax));
                if (transferSyntax == null) {
                    result = 4;
                    transferSyntax = context.Value[1];
                }
                server.transferSyntaxes[context.Key] = transferSyntax;
                items = Join(items, Item(0x21, Join(new byte[] { (byte)context.Key, 0, (byte)result, 0 }, Item(0x40, ToBytes(transferSyntax)))));
                text += "\n  context " + context.Key + " " + context.Value[0] + ": result " + result + ", " + transferSyntax;
            }
            // Items are the application context, one 0x21 reply per context and user information
            // with the maximum PDU length and implementation class UID. Before the items, the body
            // carries protocol version 1, both AE titles padded to 16 characters and 32 reserved
            // bytes.
            items = Join(items, Item(0x50, Join(Item(0x51, FromInt(StaticProperties.MAXIMUN_LENGTH, 4, true)), Item(0x52, ToBytes(StaticProperties.IMPLEMENTATION_CLASS_UID)))));
            server.WritePDU(2, Join(new byte[] { 0, 1, 0, 0 }, ToBytes(StaticProperties.AET.PadRight(16)), ToBytes(callingAET.PadRight(16)), new byte[32], items));
        }
    }

    public class A_Release : Message {

        public A_Release(DCMServer server) : base(server) { }

        public void ReadRQ() {
            text = "A-RELEASE-RQ";
        }

        public void WriteRPS() {
            server.WritePDU(6, new byte[4]);
            text = "A-RELEASE-RP";
        }
    }

    public class A_Abort : Message {

        public A_Abort(DCMServer server) : base(server) { }

        public void ReadRQ() {
            // In the A-ABORT body bytes 0 and 1 are reserved, byte 2 is the source and byte 3 the
            // reason.
            text = "A-ABORT source " + data[2] + ", reason " + data[3];
        }
    }

    /// <summary> settings shared by every connection, set from the command line </summary>
    public class StaticProperties {

        public const string IMPLEMENTATION_VERSION = "1.0";
        public const string IMPLEMENTATION_CLASS_UID = "2.25.160925410965211394727105608281869727670";

        public static bool VERBOSE = false;
        public static bool ANONYMOUS = true;
        public static string AET = "JDCM";
        public static int MAXIMUN_LENGTH = 16384;
        public static TextWriter output = Console.Out;

        /// <summary> the lines of the -xf file (null: accept all) and of the -pd file </summary>
        internal static Dictionary<string, string[]> acceptedContexts, elementNames;

        /// <summary>
        /// Setting either property reads the file at once: abstract syntax UID to accepted transfer
        /// syntaxes, or a tag written GGGG,EEEE to its name words.
        /// </summary>
        public static string AssociateConf { set { acceptedContexts = ReadLines(value); } }
        public static string PrivateDictionary { set { elementNames = ReadLines(value); } }

        /// <summary> each line's first word, ignoring case, with the words after it </summary>
        private static Dictionary<string, string[]> ReadLines(string path) {
            Dictionary<string, string[]> lines = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path)) {
                // Splits on whitespace: blank lines are skipped, a repeated first word keeps its
                // last line, and a lone word maps to an empty array.
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 0)
                    lines[words[0]] = words[1..];
            }
            return lines;
        }
    }
}
