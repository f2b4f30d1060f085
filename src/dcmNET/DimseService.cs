/*
 * Decodes DIMSE command sets and answers them. ReadRQ takes the SOP class, command field, message
 * ID and optional instance UID from the group 0000 command read by DCMServer, and WriteRPS builds
 * a success response from them, so ReadRQ must run first. C_Store.ReadRQ also reads the data set
 * that follows and decodes it by its context's transfer syntax to blank or print top-level
 * elements. WriteFile then saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dcmNET {

    /// <summary> a DIMSE request read from its command set, and its response </summary>
    public class DimseService : Message {

        private string name;
        private int messageId, commandField;
        protected int contextId;
        protected string sopClass;
        public string AffectedSOPInstanceUID;

        protected DimseService(DCMServer server, byte[] command, string name) : base(server) {
            data = command;
            this.name = name;
            // Copied now, while it is still the command's context, because reading the data set
            // overwrites server.contextId.
            contextId = server.contextId;
        }

        /// <summary> the value of a command element (implicit VR little endian, group 0000), or null </summary>
        internal static byte[] Field(byte[] command, int element) {
            // Each element is group, element, a 4-byte little-endian length and the value; only
            // the element number is compared, and a match returns a new array of its value bytes.
            for (int i = 0; i + 8 <= command.Length; i += 8 + ToInt(command, i + 4, 4, false))
                if (ToInt(command, i + 2, 2, false) == element)
                    return new ArraySegment<byte>(command, i + 8, ToInt(command, i + 4, 4, false)).ToArray();
            return null;
        }

        public virtual void ReadRQ() {
            byte[] uid = Field(data, 0x0002), instance = Field(data, 0x1000);
            sopClass = ToText(uid, 0, uid.Length);
            commandField = ToInt(Field(data, 0x0100), 0, 2, false);
            messageId = ToInt(Field(data, 0x0110), 0, 2, false);
            if (instance != null)
                AffectedSOPInstanceUID = ToText(instance, 0, instance.Length);
            text = name + "-RQ " + messageId + " " + sopClass + " " + AffectedSOPInstanceUID;
        }

        /// <summary> sends the success response, followed by dataSet unless it is null </summary>
        public void WriteRPS(byte[] dataSet) {
            // Bit 0x8000 turns the command field into a response, so 0x0030 becomes 0x8030. 0x0120
            // echoes the message ID, 0x0800 value 0x0101 means no data set follows, and status
            // 0x0900 is 0 for success.
            byte[] fields = Join(Element(0x0002, Uid(sopClass)), Element(0x0100, FromInt(commandField | 0x8000, 2, false)),
                Element(0x0120, FromInt(messageId, 2, false)), Element(0x0800, FromInt(dataSet == null ? 0x0101 : 0, 2, false)),
                Element(0x0900, new byte[2]), AffectedSOPInstanceUID == null ? new byte[0] : Element(0x1000, Uid(AffectedSOPInstanceUID)));
            // Group length 0x0000 counts the bytes of the elements after it.
            server.WritePDV(contextId, 3, Join(Element(0x0000, FromInt(fields.Length, 4, false)), fields));
            if (dataSet != null)
                server.WritePDV(contextId, 2, dataSet);
            text = name + "-RSP " + messageId + " status 0000 " + sopClass + " " + AffectedSOPInstanceUID;
        }

        /// <summary> a command element of group 0000, implicit VR little endian </summary>
        private static byte[] Element(int element, byte[] value) {
            return Join(new byte[2], FromInt(element, 2, false), FromInt(value.Length, 4, false), value);
        }
    }

    public class C_Echo : DimseService {

        public C_Echo(DCMServer server, byte[] command) : base(server, command, "C-ECHO") { }
    }

    public class C_Store : DimseService {

        public C_Store(DCMServer server, byte[] command) : base(server, command, "C-STORE") { }

        private bool implicitVR, bigEndian;

        /// <summary> reads the command and the data set, which it blanks (unless -i) and dumps (-v) </summary>
        public override void ReadRQ() {
            base.ReadRQ();
            data = server.ReadMessage();
            string transferSyntax = server.transferSyntaxes[contextId];
            implicitVR = transferSyntax == "1.2.840.10008.1.2";
            bigEndian = transferSyntax == "1.2.840.10008.1.2.2";
            // Deflated data is compressed, so it is stored without walking.
            if (transferSyntax != "1.2.840.10008.1.2.1.99")
                Walk(0, true);
        }

        /// <summary> walks the elements from offset to the end or past a delimitation item </summary>
        private int Walk(int offset, bool top) {
            while (offset + 8 <= data.Length) {
                int group = ToInt(data, offset, 2, bigEndian), element = ToInt(data, offset + 2, 2, bigEndian);
                string vr = implicitVR || group == 0xFFFE ? "" : ToText(data, offset + 4, 2);
                // Implicit VR and FFFE tags carry a 4-byte length at +4, and explicit short VRs a
                // 2-byte length at +6. OB, SQ and the other long VRs have two reserved bytes and
                // then a 4-byte length at +8, giving a 12-byte header.
                int lengthAt = vr == "" ? 4 : "OB OD OF OL OV OW SQ SV UC UN UR UT UV".Contains(vr) ? 8 : 6;
                int length = ToInt(data, offset + lengthAt, lengthAt == 6 ? 2 : 4, bigEndian);
                offset += lengthAt == 8 ? 12 : 8;
                // Any FFFE tag other than an item (E000), such as a delimiter, ends a nested walk
                // at the offset after its header.
                if (group == 0xFFFE && element != 0xE000)
                    return offset;
                // Length FFFFFFFF reads as -1, meaning undefined: the content is walked with top
                // false up to its delimiter, so nested elements are neither blanked nor printed.
                if (length == -1) {
                    offset = Walk(offset, false);
                    continue;
                }
                Func<bool> printable = () => ToText(data, offset, length).All(c => c >= ' ' || "\t\n\f\r\x1b".Contains(c));
                // Printable patient group 0010 values become spaces of the same length, so later
                // offsets and the stored file keep their layout.
                if (top && group == 0x0010 && StaticProperties.ANONYMOUS && printable())
                    Array.Fill(data, (byte)' ', offset, length);
                if (top && StaticProperties.VERBOSE) {
                    string tag = group.ToString("X4") + "," + element.ToString("X4");
                    string[] name = StaticProperties.elementNames?.GetValueOrDefault(tag);
                    StaticProperties.output.WriteLine("(" + tag + ") " + vr + " " + (name == null ? "" : string.Join(" ", name) + " ")
                        + (printable() ? "[" + ToText(data, offset, length) + "]" : length + " bytes"));
                    StaticProperties.output.Flush();
                }
                offset += length;
            }
            return offset;
        }

        /// <summary> writes the data set as a DICOM Part 10 file, behind its file meta information </summary>
        public void WriteFile(string path) {
            byte[] meta = Join(MetaElement(0x0001, "OB", new byte[] { 0, 1 }), MetaElement(0x0002, "UI", Uid(sopClass)),
                MetaElement(0x0003, "UI", Uid(AffectedSOPInstanceUID)), MetaElement(0x0010, "UI", Uid(server.transferSyntaxes[contextId])),
                MetaElement(0x0012, "UI", Uid(StaticProperties.IMPLEMENTATION_CLASS_UID)));
            // Part 10 layout: a 128-byte zero preamble, DICM, the meta group length, the meta
            // elements, then the data set as received, blanked where ANONYMOUS applied.
            File.WriteAllBytes(path, Join(new byte[128], ToBytes("DICM"), MetaElement(0x0000, "UL", FromInt(meta.Length, 4, false)), meta, data));
        }

        /// <summary> a file meta element of group 0002, explicit VR little endian </summary>
        private static byte[] MetaElement(int element, string vr, byte[] value) {
            // OB takes two reserved bytes and a 4-byte length, while the other VRs used here take
            // a 2-byte length.
            byte[] length = vr == "OB" ? Join(new byte[2], FromInt(value.Length, 4, false)) : FromInt(value.Length, 2, false);
            return Join(new byte[] { 2, 0 }, FromInt(element, 2, false), ToBytes(vr), length, value);
        }
    }
}
