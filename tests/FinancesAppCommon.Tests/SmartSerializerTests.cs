/*
 * Exercises SmartSerializer through XML round trips: an object is serialized to a string, loaded
 * into an XmlDocument and deserialized, while a RecordingMapper captures the import callbacks. The
 * tests cover the password attributes, schema rejection logged to Console.Error, fields renamed or
 * retyped in an older file, reference sharing and cycles, collections, nullables and excluded
 * fields. Most tests edit or inspect the XML between the two steps, relying on fields being named
 * after their backing fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using FinancesAppCommon.Serializer;
using FinancesAppCommon.Serializer.Exceptions;
using Xunit;

namespace FinancesAppCommon.Tests
{
    public class SmartSerializerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with empty
        /// recorded lists.
        /// </summary>
        private RecordingMapper _mapper = new RecordingMapper();

        private static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Separate serializer instances for writing and reading ensure nothing carries over in
        /// memory, so the result depends only on the XML. The empty password suits files written
        /// without one.
        /// </summary>
        private T RoundTrip<T>(T o)
        {
            string xml = new SmartSerializer(_mapper).Serialize(o);
            return (T)new SmartSerializer(_mapper).Deserialize(Load(xml), "");
        }

        /// <summary>
        /// Matches any element whose name attribute equals the given field name, and returns the
        /// first one in document order. Auto-property fields appear under backing-field names such
        /// as "&lt;Count&gt;k__BackingField".
        /// </summary>
        private static XmlElement FieldNode(XmlDocument doc, string name)
        {
            return (XmlElement)doc.SelectSingleNode("//*[@name='" + name + "']");
        }

        [Fact]
        public void SerializeWritesTheFieldsWithoutPassword()
        {
            XmlDocument doc = Load(new SmartSerializer(_mapper).Serialize(new Item { Name = "rent", Count = 3 }));

            Assert.Equal("object_graph", doc.DocumentElement.Name);
            Assert.Equal("false", doc.DocumentElement.GetAttribute("use_password"));
            Assert.Equal("rent", FieldNode(doc, "<Name>k__BackingField").GetAttribute("value"));
            Assert.Equal("3", FieldNode(doc, "<Count>k__BackingField").GetAttribute("value"));
        }

        [Fact]
        public void SerializeWithPasswordMarksTheFileProtected()
        {
            XmlDocument doc = Load(new SmartSerializer(_mapper).Serialize(new Item(), "s3cret"));

            Assert.Equal("true", doc.DocumentElement.GetAttribute("use_password"));
            Assert.Equal("s3cret", doc.DocumentElement.GetAttribute("password"));
        }

        [Fact]
        public void DeserializeRebuildsTheGraphAndTellsTheMapper()
        {
            Item item = new Item
            {
                Name = "salary",
                Count = 42,
                Price = -1234.56m,
                Date = new DateTime(2024, 2, 29, 13, 45, 10, 120),
                Color = Color.Blue,
                Data = new byte[] { 0, 1, 255 }
            };

            // Runs the round trip under a culture whose number and date formats differ from the
            // invariant ones. The finally block restores the previous culture so that later tests
            // are unaffected.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
            Item restored;
            try
            {
                restored = RoundTrip(item);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.NotSame(item, restored);
            Assert.Equal("salary", restored.Name);
            Assert.Equal(42, restored.Count);
            Assert.Equal(-1234.56m, restored.Price);
            Assert.Equal(item.Date, restored.Date);
            Assert.Equal(Color.Blue, restored.Color);
            Assert.Equal(item.Data, restored.Data);
            // The serializer passes the entry assembly's version to the mapper as the file
            // version.
            Assert.Equal(Assembly.GetEntryAssembly().GetName().Version.ToString(), _mapper.Version);
            // Only the root Item is reported as a deserialized object; its byte array and
            // primitive values produce no callback.
            Assert.Equal(new object[] { restored }, _mapper.Deserialized);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            string protectedXml = new SmartSerializer(_mapper).Serialize(new Item { Name = "safe" }, "s3cret");
            string openXml = new SmartSerializer(_mapper).Serialize(new Item { Name = "open" });

            // A protected file is refused for a wrong or empty password. An unprotected file loads
            // whatever password is supplied.
            Assert.Throws<InvalidPasswordException>(() => new SmartSerializer(_mapper).Deserialize(Load(protectedXml), "wrong"));
            Assert.Throws<InvalidPasswordException>(() => new SmartSerializer(_mapper).Deserialize(Load(protectedXml), ""));
            Assert.Equal("safe", ((Item)new SmartSerializer(_mapper).Deserialize(Load(protectedXml), "s3cret")).Name);
            Assert.Equal("open", ((Item)new SmartSerializer(_mapper).Deserialize(Load(openXml), "any")).Name);
        }

        [Fact]
        public void DocumentOfAnotherFormatIsLoggedAndRefused()
        {
            // Renaming the element breaks the schema. The serializer writes the validation error
            // to Console.Error and then throws, so the error stream is captured here and restored
            // afterwards.
            string xml = new SmartSerializer(_mapper).Serialize(new Item { Name = "x" }).Replace("primitive_field", "unknown_field");
            TextWriter standardError = Console.Error;
            StringWriter error = new StringWriter();
            Console.SetError(error);
            try
            {
                Assert.ThrowsAny<Exception>(() => new SmartSerializer(_mapper).Deserialize(Load(xml), ""));
            }
            finally
            {
                Console.SetError(standardError);
            }

            Assert.Contains("Xml validation error", error.ToString());
            Assert.Contains("unknown_field", error.ToString());
        }

        [Fact]
        public void OlderFileReportsMissingAndChangedFields()
        {
            XmlDocument doc = Load(new SmartSerializer(_mapper).Serialize(new Item { Name = "old", Count = 7, Price = 2.5m, Color = Color.Blue }));
            // These edits simulate an older file: two fields get names that match nothing on Item,
            // and Price claims a different type.
            FieldNode(doc, "<Count>k__BackingField").SetAttribute("name", "_oldCount");
            FieldNode(doc, "<Color>k__BackingField").SetAttribute("name", "_oldColor");
            FieldNode(doc, "<Price>k__BackingField").SetAttribute("type", "System.Int64");
            List<string> errors = new List<string>();
            SmartSerializer serializer = new SmartSerializer(_mapper);
            serializer.ErrorOccured += (sender, args) => errors.Add(args.ErrorDescription);

            Item restored = (Item)serializer.Deserialize(doc, "");

            Assert.Equal("old", restored.Name);
            // Unmatched fields leave their targets at default values, so Count stays 0.
            Assert.Equal(0, restored.Count);
            Assert.Equal(0m, restored.Price);
            // Each unmatched field reaches the mapper with its old name, its value parsed by the
            // declared type (7 as an int, Color.Blue as the enum) and the owning object, in
            // document order.
            Assert.Equal(new[] { Tuple.Create("_oldCount", (object)7, (object)restored), Tuple.Create("_oldColor", (object)Color.Blue, (object)restored) }, _mapper.NotFound);
            // The type mismatch raises ErrorOccured exactly once and leaves Price at 0 rather than
            // converting the value.
            Assert.StartsWith("Field <Price>k__BackingField and imported field have different types", Assert.Single(errors));
        }

        [Fact]
        public void ObjectsAreSharedOnlyWhereTheGraphSharesThem()
        {
            Item a = new Item { Name = "a" };
            Item b = new Item { Name = "b", Partner = a };
            a.Partner = b;
            Holder holder = new Holder { First = a, Items = new List<Item> { a, b } };

            Holder restored = RoundTrip(holder);

            // a is referenced both as First and as Items[0], and a and b point at each other. The
            // restored graph must keep the same identities and restore the cycle without
            // duplicating objects.
            Assert.Same(restored.First, restored.Items[0]);
            Assert.Same(restored.Items[1], restored.First.Partner);
            Assert.Same(restored.First, restored.Items[1].Partner);
            Assert.Equal("b", restored.Items[1].Name);
            // The two categories are equal by Equals but are separate objects. The second one
            // keeps "food" because objects are shared by reference, not by equality.
            Assert.Equal("food", RoundTrip(new List<Category> { new Category { Name = "Food" }, new Category { Name = "food" } })[1].Name);
        }

        [Fact]
        public void ArraysAndListsOfPrimitivesEnumsAndObjects()
        {
            Holder holder = new Holder
            {
                Numbers = new int[] { 3, 1, 2 },
                Words = new List<string> { "x", "y" },
                Colors = new List<Color> { Color.Green, Color.Red },
                ItemArray = new Item[] { new Item { Name = "i1" }, new Item { Name = "i2" } }
            };

            Holder restored = RoundTrip(holder);

            // Element order is kept for arrays and lists alike.
            Assert.Equal(new int[] { 3, 1, 2 }, restored.Numbers);
            Assert.Equal(new List<string> { "x", "y" }, restored.Words);
            Assert.Equal(new List<Color> { Color.Green, Color.Red }, restored.Colors);
            Assert.Equal(new string[] { "i1", "i2" }, Array.ConvertAll(restored.ItemArray, i => i.Name));
        }

        [Fact]
        public void NullablesKeepNullOrValueAndNonSerializedIsLeftOut()
        {
            // Due stays null, Shade keeps its enum value, and Cache is excluded from
            // serialization, so it comes back null.
            Item restored = RoundTrip(new Item { Quantity = 5, Due = null, Shade = Color.Green, Cache = "temporary" });

            Assert.Equal(5, restored.Quantity);
            Assert.Equal(Color.Green, restored.Shade);
            Assert.Null(restored.Due);
            Assert.Null(restored.Cache);
        }
    }
}
