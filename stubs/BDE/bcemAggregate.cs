// Stand-in for the host program's message library (BloombergLP.BDE): only the members that the
// control calls. bdemSchema reads the subset of XSD that GtkCatalogSchema.xsd uses; bcemAggregate
// holds one value of a record, decodes it from XML and encodes and decodes it as BER.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace BloombergLP.BDE
{
    /// <summary>
    /// The records of an XSD text: its named complex types, each a sequence or a choice of
    /// elements of xs:int, xs:string or a named type; maxOccurs="unbounded" makes a list.
    /// </summary>
    public class bdemSchema
    {
        internal readonly Dictionary<string, bdemRecord> Records = new Dictionary<string, bdemRecord>();

        public bdemSchema(string xsdText)
        {
            XNamespace xs = "http://www.w3.org/2001/XMLSchema";
            foreach (XElement type in XElement.Parse(xsdText).Elements(xs + "complexType"))
            {
                XElement choice = type.Element(xs + "choice");
                bdemRecord record = new bdemRecord(choice != null);
                foreach (XElement element in (choice ?? type.Element(xs + "sequence")).Elements(xs + "element"))
                {
                    string elementType = (string)element.Attribute("type");
                    record.Fields.Add(new bdemField((string)element.Attribute("name"), elementType.Substring(elementType.IndexOf(':') + 1), (string)element.Attribute("maxOccurs") == "unbounded"));
                }
                this.Records.Add((string)type.Attribute("name"), record);
            }
        }
    }

    internal class bdemRecord
    {
        internal readonly bool IsChoice;
        internal readonly List<bdemField> Fields = new List<bdemField>();

        internal bdemRecord(bool isChoice)
        {
            this.IsChoice = isChoice;
        }
    }

    internal class bdemField
    {
        internal readonly string Name;
        internal readonly string Type;
        internal readonly bool IsList;

        internal bdemField(string name, string type, bool isList)
        {
            this.Name = name;
            this.Type = type;
            this.IsList = isList;
        }
    }

    /// <summary>
    /// One value of a schema type: an int or a string, a list, a sequence record with one
    /// aggregate per field, or a choice record with the aggregate of its chosen case. In BER each
    /// field and each case is tagged [index] in its record, and a list is a SEQUENCE OF.
    /// </summary>
    public class bcemAggregate
    {
        private readonly bdemSchema m_schema;
        private readonly string m_type;
        private readonly bdemRecord m_record;
        private readonly List<bcemAggregate> m_items;
        private readonly bcemAggregate[] m_fields;
        private object m_value;
        private int m_selector = -1;
        private bcemAggregate m_selection;

        public bcemAggregate(bdemSchema schema, string recordName)
            : this(schema, recordName, false)
        {
        }

        private bcemAggregate(bdemSchema schema, string type, bool isList)
        {
            this.m_schema = schema;
            this.m_type = type;
            if (isList)
            {
                this.m_items = new List<bcemAggregate>();
            }
            else if (type != "int" && type != "string")
            {
                if (!schema.Records.TryGetValue(type, out this.m_record))
                {
                    throw new ArgumentException("The schema has no record '" + type + "'");
                }
                if (!this.m_record.IsChoice)
                {
                    this.m_fields = this.m_record.Fields.ConvertAll(f => new bcemAggregate(schema, f.Type, f.IsList)).ToArray();
                }
            }
        }

        /// <summary>The name of the chosen case of a choice, or null.</summary>
        public string selector
        {
            get { return this.m_selector < 0 ? null : this.m_record.Fields[this.m_selector].Name; }
        }

        public bcemAggregate selection
        {
            get { return this.m_selection; }
        }

        public int length
        {
            get { return this.m_items.Count; }
        }

        public bcemAggregate this[int index]
        {
            get { return this.m_items[index]; }
        }

        /// <summary>An int or string that was never set, as a field that the message left out.</summary>
        public bool isNull
        {
            get { return this.m_record == null && this.m_items == null && this.m_value == null; }
        }

        public bool isUnset
        {
            get { return this.isNull; }
        }

        private bool IsChoice
        {
            get { return this.m_record != null && this.m_record.IsChoice; }
        }

        public bcemAggregate field(string name)
        {
            return this.m_fields[this.IndexOf(name)];
        }

        public void setField(string name, int value)
        {
            this.field(name).m_value = value;
        }

        public bcemAggregate makeSelection(string name)
        {
            return this.Select(this.IndexOf(name));
        }

        public int asInt()
        {
            return Convert.ToInt32(this.m_value, CultureInfo.InvariantCulture);
        }

        public string asString()
        {
            return Convert.ToString(this.m_value, CultureInfo.InvariantCulture);
        }

        private int IndexOf(string name)
        {
            int index = this.m_record == null ? -1 : this.m_record.Fields.FindIndex(f => f.Name == name);
            if (index < 0)
            {
                throw new ArgumentException("'" + this.m_type + "' has no element '" + name + "'");
            }
            return index;
        }

        private bcemAggregate Select(int index)
        {
            bdemField chosen = this.m_record.Fields[index];
            this.m_selector = index;
            this.m_selection = new bcemAggregate(this.m_schema, chosen.Type, chosen.IsList);
            return this.m_selection;
        }

        private bcemAggregate AddItem()
        {
            bcemAggregate item = new bcemAggregate(this.m_schema, this.m_type, false);
            this.m_items.Add(item);
            return item;
        }

        /// <summary>
        /// The root element is the record; each child element is named by its field or case, and
        /// a list repeats its element.
        /// </summary>
        public void XmlDecode(string xml)
        {
            this.Decode(XElement.Parse(xml));
        }

        private void Decode(XElement element)
        {
            int value;
            if (this.m_type == "string")
            {
                this.m_value = element.Value;
            }
            else if (this.m_record != null)
            {
                foreach (XElement child in element.Elements())
                {
                    int index = this.IndexOf(child.Name.LocalName);
                    bcemAggregate target = this.m_record.IsChoice ? this.Select(index) : this.m_fields[index];
                    (target.m_items != null ? target.AddItem() : target).Decode(child);
                }
            }
            else if (int.TryParse(element.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                this.m_value = value;
            }
            else
            {
                throw new FormatException("Element '" + element.Name.LocalName + "' holds '" + element.Value + "', which is no int");
            }
        }

        public byte[] BerEncode()
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);
            this.Write(writer, null);
            return writer.Encode();
        }

        public void BerDecode(byte[] data)
        {
            AsnReader reader = new AsnReader(data, AsnEncodingRules.BER);
            this.Read(reader, null);
            reader.ThrowIfNotEmpty();
        }

        private void Write(AsnWriter writer, Asn1Tag? tag)
        {
            if (this.IsChoice)
            {
                // A tagged choice wraps its case, since the case carries a tag of its own.
                if (tag != null)
                {
                    writer.PushSequence(tag);
                }
                this.m_selection.Write(writer, new Asn1Tag(TagClass.ContextSpecific, this.m_selector));
                if (tag != null)
                {
                    writer.PopSequence(tag);
                }
            }
            else if (this.m_items != null || this.m_record != null)
            {
                writer.PushSequence(tag);
                for (int i = 0; this.m_items != null && i < this.m_items.Count; ++i)
                {
                    this.m_items[i].Write(writer, null);
                }
                for (int i = 0; this.m_fields != null && i < this.m_fields.Length; ++i)
                {
                    // A field that holds no value is left out.
                    if (this.m_fields[i].IsChoice ? this.m_fields[i].m_selector >= 0 : !this.m_fields[i].isNull)
                    {
                        this.m_fields[i].Write(writer, new Asn1Tag(TagClass.ContextSpecific, i));
                    }
                }
                writer.PopSequence(tag);
            }
            else if (this.m_type == "int")
            {
                writer.WriteInteger(this.asInt(), tag);
            }
            else
            {
                writer.WriteCharacterString(UniversalTagNumber.UTF8String, this.asString(), tag);
            }
        }

        private void Read(AsnReader reader, Asn1Tag? tag)
        {
            if (this.IsChoice)
            {
                AsnReader content = tag == null ? reader : reader.ReadSequence(tag);
                Asn1Tag caseTag = content.PeekTag();
                this.Select(caseTag.TagValue).Read(content, caseTag);
            }
            else if (this.m_items != null || this.m_record != null)
            {
                AsnReader content = reader.ReadSequence(tag);
                while (content.HasData)
                {
                    if (this.m_items != null)
                    {
                        this.AddItem().Read(content, null);
                    }
                    else
                    {
                        Asn1Tag fieldTag = content.PeekTag();
                        this.m_fields[fieldTag.TagValue].Read(content, fieldTag);
                    }
                }
            }
            else if (this.m_type == "int")
            {
                this.m_value = (int)reader.ReadInteger(tag);
            }
            else
            {
                this.m_value = reader.ReadCharacterString(UniversalTagNumber.UTF8String, tag);
            }
        }

        /// <summary>The whole value as indented text, one field a line.</summary>
        public string print()
        {
            StringBuilder text = new StringBuilder();
            this.Print(text, this.m_type, 0);
            return text.ToString();
        }

        private void Print(StringBuilder text, string name, int level)
        {
            text.Append(' ', 4 * level).Append(name);
            if (this.m_record == null && this.m_items == null)
            {
                text.Append(" = ").AppendLine(this.isNull ? "NULL" : this.m_type == "string" ? "\"" + this.m_value + "\"" : this.asString());
                return;
            }
            text.AppendLine(this.m_items != null ? " [" : " {");
            for (int i = 0; this.m_items != null && i < this.m_items.Count; ++i)
            {
                this.m_items[i].Print(text, this.m_type, level + 1);
            }
            for (int i = 0; this.m_fields != null && i < this.m_fields.Length; ++i)
            {
                this.m_fields[i].Print(text, this.m_record.Fields[i].Name, level + 1);
            }
            if (this.m_selection != null)
            {
                this.m_selection.Print(text, this.selector, level + 1);
            }
            text.Append(' ', 4 * level).AppendLine(this.m_items != null ? "]" : "}");
        }
    }
}
