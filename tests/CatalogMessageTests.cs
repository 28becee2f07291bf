/*
 * These tests check the built control assembly by reading it as data instead of running it.
 * ReadLiterals collects every string literal from the assembly's metadata, and the tests use that
 * set to confirm that the resource and field names the code asks for are real. The static fields
 * build on one another in declaration order: Control loads the file at ControlPath, and Schema is
 * read from one of Control's embedded resources. Decode and Item build XML operations that are
 * decoded against that schema, while the talkback test round-trips a message through BER encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using BloombergLP.BDE;
using Xunit;

namespace Bloomberg.GtkComponentBrowser.Tests
{
    /// <summary>
    /// WPF does not load here, so the built control is read as data: the resources that
    /// YayControlImp asks for, and its schema, with which each operation and talkback is decoded.
    /// </summary>
    public class CatalogMessageTests
    {
        /// <summary>
        /// The dll must sit in the test output directory, since the path is built from
        /// AppContext.BaseDirectory.
        /// </summary>
        private static readonly string ControlPath = Path.Combine(AppContext.BaseDirectory, "GtkComponentBrowser.dll");

        /// <summary>
        /// Only manifest resources are read from this assembly, and none of its types is
        /// instantiated here.
        /// </summary>
        private static readonly Assembly Control = Assembly.LoadFrom(ControlPath);

        /// <summary>
        /// Schema is declared after Control because static initializers run in textual order, so
        /// Control is already set when this line runs.
        /// </summary>
        private static readonly bdemSchema Schema = new bdemSchema(new StreamReader(Control.GetManifestResourceStream("Bloomberg.GtkComponentBrowser.GtkCatalogSchema.xsd")).ReadToEnd());

        /// <summary>The string literals of the control's code: the names that it asks for.</summary>
        private static readonly HashSet<string> Literals = ReadLiterals();

        [Fact]
        public void EveryResourceThatTheCodeAsksForIsEmbedded()
        {
            // Assert.Equal compares sequences element by element, so this list must stay in the
            // order that Order() yields.
            string[] expected =
            {
                "Bloomberg.GtkComponentBrowser.GtkCatalogSchema.xsd",
                "Bloomberg.GtkComponentBrowser.Resources.loading_back.png",
                "Bloomberg.GtkComponentBrowser.Resources.loading_icon.png",
                "Bloomberg.GtkComponentBrowser.Resources.notavail.png",
            };
            // Every .png or .xsd literal in the code must be one of exactly these four names, so a
            // new resource name in the code fails until it is added here.
            Assert.Equal(expected, Literals.Where(s => s.EndsWith(".png") || s.EndsWith(".xsd")).Order());

            foreach (string name in expected)
            {
                using Stream stream = Control.GetManifestResourceStream(name);
                Assert.NotNull(stream);
                byte[] head = new byte[8];
                // ReadExactly throws if a resource is shorter than 8 bytes, so a truncated
                // resource fails the test.
                stream.ReadExactly(head);
                // The XSD skips this check, and each PNG must start with the standard 8-byte PNG
                // signature.
                Assert.True(name.EndsWith(".xsd") || head.SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }), name + " is no PNG");
            }
        }

        [Fact]
        public void EachOperationDecodesToTheFieldsThatHandleCatalogOperationReads()
        {
            // The first item has imageId 7 and the second has imageId 0, and the selection element
            // picks id 2.
            bcemAggregate add = Decode("<addItems>" + Item(1, "One", 7) + Item(2, "Two", 0) + "<selection>2</selection></addItems>");
            Assert.Equal("addItems", add.selector);
            bcemAggregate items = add.selection.field("items");
            Assert.Equal(2, items.length);
            // Item builds the description from the title, so Item(1, "One", 7) yields "One item".
            Assert.Equal((1, "One", "One item", 7), (items[0].field("id").asInt(), items[0].field("title").asString(), items[0].field("description").asString(), items[0].field("imageId").asInt()));
            Assert.Equal(0, items[1].field("imageId").asInt());
            Assert.False(add.selection.field("selection").isNull || add.selection.field("selection").isUnset);
            Assert.Equal(2, add.selection.field("selection").asInt());

            // With no selection element the field may come back either null or unset, and the test
            // accepts both.
            bcemAggregate unselected = Decode("<addItems>" + Item(3, "Three", 3) + "</addItems>").selection.field("selection");
            Assert.True(unselected.isNull || unselected.isUnset);

            bcemAggregate update = Decode("<updateItems>" + Item(1, "Uno", 8) + "</updateItems>");
            Assert.Equal("updateItems", update.selector);
            Assert.Equal(8, update.selection.field("items")[0].field("imageId").asInt());

            Assert.Equal("clear", Decode("<clear/>").selector);
            Assert.Equal("Tiled", Decode("<setViewMode><mode>Tiled</mode></setViewMode>").selection.field("mode").asString());
            Assert.Equal(2, Decode("<selectItem><id>2</id></selectItem>").selection.field("id").asInt());

            bcemAggregate ids = Decode("<removeItems><ids>1</ids><ids>2</ids></removeItems>").selection.field("ids");
            Assert.Equal((2, 1, 2), (ids.length, ids[0].asInt(), ids[1].asInt()));

            bcemAggregate property = Decode("<setProperty><property>ShowTitles</property><value>false</value></setProperty>").selection;
            Assert.Equal(("ShowTitles", "false"), (property.field("property").asString(), property.field("value").asString()));

            // Repeated elements keep their document order, so the permutation reads 2 then 1.
            bcemAggregate permutation = Decode("<setOrdering><idPermutation>2</idPermutation><idPermutation>1</idPermutation></setOrdering>").selection.field("idPermutation");
            Assert.Equal((2, 2, 1), (permutation.length, permutation[0].asInt(), permutation[1].asInt()));

            // The names above are the ones that the control's code reads.
            Assert.Subset(Literals, new HashSet<string> { "operation", "clear", "addItems", "updateItems", "setViewMode", "selectItem", "removeItems", "setProperty", "setOrdering", "items", "selection", "id", "title", "description", "imageId", "mode", "Tiled", "ids", "ShowTitles", "idPermutation" });
        }

        [Fact]
        public void TalkbackComesBackTheSameThroughBer()
        {
            foreach (string kind in new[] { "itemSelected", "itemActivated" })
            {
                // makeSelection chooses the choice alternative before its id is set, and a fresh
                // aggregate on the same schema decodes the bytes.
                bcemAggregate talkback = new bcemAggregate(Schema, "talkback");
                talkback.makeSelection(kind).setField("id", 42);
                bcemAggregate received = new bcemAggregate(Schema, "talkback");
                received.BerDecode(talkback.BerEncode());
                Assert.Equal(kind, received.selector);
                Assert.Equal(42, received.selection.field("id").asInt());
            }
            Assert.Subset(Literals, new HashSet<string> { "talkback", "itemSelected", "itemActivated", "id" });
        }

        private static HashSet<string> ReadLiterals()
        {
            using PEReader pe = new PEReader(File.OpenRead(ControlPath));
            MetadataReader metadata = pe.GetMetadataReader();
            HashSet<string> literals = new HashSet<string>();
            // The #US heap starts with an empty entry at offset 0, so the walk begins at handle 1
            // and stops when GetNextHandle returns a nil handle.
            for (UserStringHandle h = MetadataTokens.UserStringHandle(1); !h.IsNil; h = metadata.GetNextHandle(h))
            {
                // A literal that appears several times is stored once.
                literals.Add(metadata.GetUserString(h));
            }
            return literals;
        }

        /// <summary>Decodes an operation as SCCoverFlow.OnSchemaMessage decodes an XML message.</summary>
        private static bcemAggregate Decode(string operation)
        {
            bcemAggregate agg = new bcemAggregate(Schema, "operation");
            // The operation choice is wrapped in an operation root element, for example
            // <operation><clear/></operation>.
            agg.XmlDecode("<operation>" + operation + "</operation>");
            return agg;
        }

        private static string Item(int id, string title, int imageId)
        {
            // Item(2, "Two", 0) gives <items><id>2</id><title>Two</title><description>Two
            // item</description><imageId>0</imageId></items>.
            return "<items><id>" + id + "</id><title>" + title + "</title><description>" + title + " item</description><imageId>" + imageId + "</imageId></items>";
        }
    }
}
