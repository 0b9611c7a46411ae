/*
 * Tests for the JSON serializer: the test classes first write and read the contract, plain and
 * custom types declared above. JsonSerializer, the Json helpers and JsonSerializerFactory are
 * checked against literal JSON text, for strings, StringBuilders, readers and streams. The tests
 * also cover known types, date formats, malformed input and the serializer profiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Web.Mvc.Sencha.Serialization;
using Xunit;

namespace Sencha.Tests
{
    /// <summary>
    /// The expected JSON in the tests writes and reads these values by name, such as "Green", and
    /// not by number.
    /// </summary>
    public enum Color { Red, Green }

    [DataContract]
    public class Address
    {
        [DataMember(Name = "city")] public string City { get; set; }
        [DataMember(Name = "open")] public bool Open { get; set; }
    }

    [DataContract]
    public class Person
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "home")] public Address Home { get; set; }
        [DataMember(Name = "tags")] public List<string> Tags { get; set; }
    }

    /// <summary>
    /// Plain has no DataContract, so the expected JSON uses the property names as written, such as
    /// "Big".
    /// </summary>
    public class Plain
    {
        public ulong Big { get; set; }
        public DateTime When { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>
    /// The KnownType attribute names Dog directly. Pet below names its heirs through a static
    /// method instead.
    /// </summary>
    [DataContract, KnownType(typeof(Dog))]
    public class Animal { [DataMember(Name = "name")] public string Name { get; set; } }

    [DataContract]
    public class Dog : Animal { [DataMember(Name = "barks")] public bool Barks { get; set; } }

    [DataContract]
    public class Zoo { [DataMember(Name = "star")] public Animal Star { get; set; } }

    /// <summary>
    /// The string names a static method on Pet. Cat is found only through that method, because the
    /// Shelter test passes no extra types.
    /// </summary>
    [DataContract, KnownType("Kinds")]
    public class Pet
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        static Type[] Kinds() { return new[] { typeof(Cat) }; }
    }

    [DataContract]
    public class Cat : Pet { [DataMember(Name = "purrs")] public bool Purrs { get; set; } }

    [DataContract]
    public class Shelter { [DataMember(Name = "pet")] public Pet Pet { get; set; } }

    // Written and read through its own IJsonSerializable members, as {"at":"x|y"}.
    public class Point : IJsonSerializable
    {
        public int X, Y;

        /// <summary>
        /// The tokens are written in order: begin, member, value, end. Structural tokens carry a
        /// null value.
        /// </summary>
        public void WriteJson(IJsonWriter writer, ISerializationContext context)
        {
            writer.Write(JsonToken.ObjectBegin, null);
            writer.Write(JsonToken.Member, "at");
            // X=1, Y=2 gives the literal "1|2".
            writer.Write(JsonToken.StringLiteral, X + "|" + Y);
            writer.Write(JsonToken.ObjectEnd, null);
        }

        public void ReadJson(IJsonReader reader, ISerializationContext context)
        {
            // None of the three ReadNext calls checks the token kind, so the input must be exactly
            // {"at":"x|y"}. After the second call the string value is current, and the third steps
            // onto the closing brace.
            reader.ReadNext();
            reader.ReadNext();
            var parts = ((string)reader.Value).Split('|');
            // int.Parse throws if either side of '|' is not an integer.
            X = int.Parse(parts[0]);
            Y = int.Parse(parts[1]);
            reader.ReadNext();
        }
    }

    public class SerializationTests
    {
        /// <summary>
        /// Encoding.GetBytes adds no byte order mark, so the stream holds only the JSON text and
        /// the reader takes its stream path.
        /// </summary>
        static object FromStream(Type type, string json)
        {
            return Json.Deserialize(type, new MemoryStream(Encoding.UTF8.GetBytes(json)));
        }

        [Fact]
        public void SerializesPrimitivesCollectionsAndContracts()
        {
            // The expected text shows several rules: ulong.MaxValue is written in full, decimal
            // 1.5m is written as 1.5, and a DateTime is written with milliseconds and a Z suffix.
            // Enums are written by name and a quote inside a string is escaped.
            Assert.Equal("[18446744073709551615,1.5,\"2020-01-02T03:04:05.006Z\",\"Green\",\"00000000-0000-0000-0000-000000000000\",\"a\\\"b\",true,null]",
                Json.SerializeToString(new object[] { ulong.MaxValue, 1.5m, new DateTime(2020, 1, 2, 3, 4, 5, 6), Color.Green, Guid.Empty, "a\"b", true, null }));
            Assert.Equal("{\"name\":\"Ann\",\"home\":{\"city\":\"X\",\"open\":true},\"tags\":[\"a\"]}",
                Json.SerializeToString(new Person { Name = "Ann", Home = new Address { City = "X", Open = true }, Tags = new List<string> { "a" } }));
            Assert.Equal("{\"Big\":1,\"When\":\"2020-01-02T00:00:00.000Z\",\"Color\":\"Red\"}",
                Json.SerializeToString(new Plain { Big = 1, When = new DateTime(2020, 1, 2) }));
            Assert.Equal("{\"a\":1,\"b\":2}", Json.SerializeToString(new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }));
            Assert.Equal("[1,\"a\"]", Json.SerializeToString(new System.Collections.ArrayList { 1, "a" }));

            var stream = new MemoryStream();
            Json.Serialize(new[] { 1, 2 }, stream);
            // TrimStart removes a leading U+FEFF, so the check holds whether or not Serialize
            // writes a byte order mark. The StreamReader on the next line removes a mark by
            // itself.
            Assert.Equal("[1,2]", Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'));
            Assert.Equal("[1,2]", new StreamReader(Json.SerializeToStream(new[] { 1, 2 })).ReadToEnd());
        }

        [Fact]
        public void DerivedObjectKeepsItsMembersBehindABaseTypedMember()
        {
            var output = new StringBuilder();
            new JsonSerializer(typeof(Zoo), new[] { typeof(Dog) }).WriteObject(output, new Zoo { Star = new Dog { Name = "Rex", Barks = true } });
            // The derived member "barks" is expected before the inherited "name".
            Assert.Equal("{\"star\":{\"barks\":true,\"name\":\"Rex\"}}", output.ToString());

            // The JSON carries no type marker, so reading back a Dog depends on Dog being in the
            // known types passed here.
            var zoo = (Zoo)new JsonSerializer(typeof(Zoo), new[] { typeof(Dog) }).ReadObject(output.ToString());
            Assert.True(((Dog)zoo.Star).Barks);
        }

        [Fact]
        public void KnownTypeMethodOfTheContractNamesItsHeirs()
        {
            var home = (Shelter)new JsonSerializer(typeof(Shelter)).ReadObject("{\"pet\":{\"purrs\":true,\"name\":\"Tom\"}}");
            Assert.True(((Cat)home.Pet).Purrs);
        }

        [Fact]
        public void StringsAndMembersReadEveryEscapeAndForm()
        {
            // The test expects the escape \101 to read as A and \/ to read as a plain slash.
            Assert.Equal("A/b", Json.DeserializeFromString(typeof(string), "\"\\101\\/b\""));
            // Member names without quotes and the bare word X are accepted as input.
            var address = (Address)Json.DeserializeFromString(typeof(Address), "{city:X,open:true}");
            Assert.Equal("X", address.City);
            Assert.True(address.Open);
        }

        [Fact]
        public void DatesReadBackInTheFormatTheyWereWrittenIn()
        {
            // DataTimeFormat drives both writing and reading. With dd.MM.yyyy, 2 January 2020
            // becomes "02.01.2020" and reads back to the same date.
            var serializer = new JsonSerializer(typeof(DateTime)) { DataTimeFormat = "dd.MM.yyyy" };
            var output = new StringBuilder();
            serializer.WriteObject(output, new DateTime(2020, 1, 2));
            Assert.Equal("\"02.01.2020\"", output.ToString());
            Assert.Equal(new DateTime(2020, 1, 2), serializer.ReadObject(output.ToString()));
        }

        [Fact]
        public void DeserializesDictionariesObjectsAndArrays()
        {
            var counts = (Dictionary<string, int>)Json.DeserializeFromString(typeof(Dictionary<string, int>), "{\"a\":1,\"b\":2}");
            Assert.Equal(2, counts["b"]);

            var bag = (IDictionary<string, object>)Json.DeserializeFromString(typeof(IDictionary<string, object>), "{\"a\":\"x\",\"b\":true}");
            Assert.Equal("x", bag["a"]);
            Assert.Equal(true, bag["b"]);

            // When the target type is object, a JSON object becomes an IDictionary<string, object>
            // and a JSON array becomes an object[].
            var any = (IDictionary<string, object>)Json.DeserializeFromString(typeof(object), "{\"a\":[1,2],\"c\":null}");
            Assert.Equal(2, ((object[])any["a"]).Length);

            // When the target type is object, numbers come back as decimal, so 1 is expected as
            // 1m.
            Assert.Equal(new object[] { 1m, "x", true, false }, (object[])Json.DeserializeFromString(typeof(object[]), "[1,\"x\",true,false]"));

            // 18446744073709551615 must read into a ulong without losing precision, and "Green"
            // must read back into the enum by name.
            var plain = (Plain)Json.DeserializeFromString(typeof(Plain), "{\"Big\":18446744073709551615,\"When\":\"2020-01-02T00:00:00.000Z\",\"Color\":\"Green\"}");
            Assert.Equal(ulong.MaxValue, plain.Big);
            Assert.Equal(Color.Green, plain.Color);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LiteralsBeforeAClosingBracketKeepTheBracket(bool fromStream)
        {
            // true/false/null ending an object or an array, read from text and from a stream
            var json = "{\"name\":null,\"home\":{\"city\":\"X\",\"open\":true},\"tags\":[\"a\",null]}";
            // The same JSON is read through a StringReader or through a UTF-8 stream, depending on
            // the theory data.
            var person = (Person)(fromStream ? FromStream(typeof(Person), json) : new JsonSerializer(typeof(Person)).ReadObject(new StringReader(json)));
            Assert.True(person.Home.Open);
            Assert.Equal(new[] { "a", null }, person.Tags);

            // In [[true],false,12] the literal true sits just before a closing bracket and false
            // just before a comma. Three items must come back, with 12 read as decimal.
            var items = (object[])(fromStream ? FromStream(typeof(object[]), "[[true],false,12]") : Json.DeserializeFromString(typeof(object[]), "[[true],false,12]"));
            Assert.Equal(3, items.Length);
            Assert.Equal(12m, items[2]);
        }

        [Fact]
        public void StreamRoundTripReadsWhatWasWritten()
        {
            var stream = new MemoryStream();
            // No seek happens between WriteObject and ReadObject, so this round trip relies on how
            // those two calls handle the stream position.
            new JsonSerializer(typeof(Person)).WriteObject(stream, new Person { Name = "Ann", Home = new Address { City = "X" } });
            var person = (Person)new JsonSerializer(typeof(Person)).ReadObject(stream);
            Assert.Equal("Ann", person.Name);
            Assert.Equal("X", person.Home.City);
            Assert.Equal(123, FromStream(typeof(int), "123"));
        }

        [Theory]
        [InlineData("{\"name\":\"Ann", "Unterminated string literal")]
        [InlineData("{\"name\":\"\\q\"}", "escape sequence")]
        [InlineData("[1]", "Unexpected token 'ArrayBegin' found, 'ObjectBegin' expected")]
        public void MalformedJsonGivesASerializationException(string json, string message)
        {
            // The three cases are a string cut off before its quote, the unknown escape \q, and an
            // array where a Person object is expected.
            var error = Assert.Throws<SerializationException>(() => Json.DeserializeFromString(typeof(Person), json));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void FactoriesAndProfilesChooseTheSerializer()
        {
            var person = new Person { Name = "A" };
            var sencha = new StringBuilder();
            // Star is null here, so the expected output writes the member as null rather than
            // leaving it out.
            JsonSerializerFactory.Sencha().CreateSerializer(typeof(Zoo), new[] { typeof(Dog) }).WriteObject(sencha, new Zoo());
            Assert.Equal("{\"star\":null}", sencha.ToString());

            // The ServiceModel factory returns the framework's DataContractJsonSerializer, which
            // still honours the DataMember names.
            var wcf = JsonSerializerFactory.ServiceModel().CreateSerializer(typeof(Person));
            Assert.IsType<System.Runtime.Serialization.Json.DataContractJsonSerializer>(wcf);
            Assert.Equal("A", ((Person)wcf.ReadObject("{\"name\":\"A\"}")).Name);
            // The list holds 2000 null strings, and each null takes several bytes of output, so
            // the length check passes only if every element was written.
            var many = new List<string>(new string[2000]);
            var written = new MemoryStream();
            JsonSerializerFactory.ServiceModel().CreateSerializer(typeof(List<string>)).WriteObject(written, many);
            Assert.True(written.Length > 2000);

            var strict = new JsonSerializer(typeof(Person));
            // The Strict profile throws on the unknown member "other".
            SerializerProfiles.Strict.ApplyTo(strict);
            Assert.Throws<SerializationException>(() => strict.ReadObject("{\"other\":1}"));
            var lenient = new JsonSerializer(typeof(Person));
            // The Default profile skips the unknown member, so Name stays null.
            SerializerProfiles.Default.ApplyTo(lenient);
            Assert.Null(((Person)lenient.ReadObject("{\"other\":1}")).Name);
        }

        [Fact]
        public void JsonSerializableTypesUseTheirOwnReadAndWrite()
        {
            // The array writer hands each Point to its own WriteJson.
            Assert.Equal("[{\"at\":\"1|2\"}]", Json.SerializeToString(new[] { new Point { X = 1, Y = 2 } }));
            var point = ((Point[])Json.DeserializeFromString(typeof(Point[]), "[{\"at\":\"1|2\"}]"))[0];
            Assert.Equal(2, point.Y);
        }
    }
}
