/*
 * Checks Asn1Converter's model mapping: it encodes classes whose properties carry Asn1Node
 * attributes into DER sequence data and reads them back into the same class. The models cover
 * integers, big integers held as hex text or raw bytes, booleans, UTC time, a nested set,
 * sequences and sets of items, pre-encoded bytes and a tagged optional field. The tests cover
 * round trips, the readable dump, missing or surplus nodes, and choosing a concrete class for the
 * items of an object list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ESealASN1Lib;
using Xunit;

namespace Security.Tests.ESealASN1Lib
{
    public class Inner
    {
        [Asn1Node(Asn1Type.IA5String)]
        public string label { get; set; }
    }

    public class Sample
    {
        [Asn1Node(Asn1Type.Integer)]
        public long number { get; set; }
        [Asn1Node(Asn1Type.BigInteger)]
        public string serial { get; set; }
        [Asn1Node(Asn1Type.BigInteger)]
        public byte[] serialBytes { get; set; }
        [Asn1Node(Asn1Type.Boolean)]
        public bool flag { get; set; }
        [Asn1Node(Asn1Type.UTCTime)]
        public DateTime when { get; set; }
        [Asn1Node(Asn1Type.Set)]
        public Inner inner { get; set; }
        [Asn1Node(Asn1Type.Sequence_Of, 2)]
        public List<string> names { get; set; }
        /// <summary>
        /// Encoded as a node tagged [1], as the dump shows, and read back as null when absent.
        /// </summary>
        [Asn1Node(Asn1Type.PrintableString, 1, true)]
        public string note { get; set; }
    }

    public class Lists
    {
        [Asn1Node(Asn1Type.Sequence_Of)]
        public string[] words { get; set; }
        /// <summary>
        /// With a byte array, this property holds DER that is carried through unchanged.
        /// </summary>
        [Asn1Node(Asn1Type.Sequence_Of, 3)]
        public byte[] raw { get; set; }
        /// <summary>
        /// An empty list is left out of the encoding altogether.
        /// </summary>
        [Asn1Node(Asn1Type.Set_Of, 4, true)]
        public List<Inner> extras { get; set; }
    }

    /// <summary>
    /// A one-node model, used to give the other model too few nodes or too many.
    /// </summary>
    public class Shorter
    {
        [Asn1Node(Asn1Type.Integer)]
        public int number { get; set; }
    }

    public class SequenceDataTests
    {
        static Sample NewSample() => new Sample
        {
            number = 42, serial = "00FF0102030405060708", serialBytes = new byte[] { 0x80, 1 }, flag = true,
            when = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), inner = new Inner { label = "in" },
            names = new List<string> { "a", "b" }, note = "tagged"
        };

        [Fact]
        public void ModelRoundTripsThroughSequenceDataAndDumps()
        {
            var data = Asn1Converter.ToSequenceData(NewSample());

            var read = Asn1Converter.FromSequenceData<Sample>(data);

            Assert.Equal(42, read.number);
            // The leading 00 of the serial text is dropped on reading, so "00FF01…" comes back as
            // "FF01…".
            Assert.Equal("FF0102030405060708", read.serial);
            // Bytes starting with 0x80 come back unchanged.
            Assert.Equal(new byte[] { 0x80, 1 }, read.serialBytes);
            Assert.True(read.flag);
            // The time is read as local time, so it is compared after converting to UTC.
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), read.when.ToUniversalTime());
            Assert.Equal("in", read.inner.label);
            Assert.Equal(new[] { "a", "b" }, read.names);
            Assert.Equal("tagged", read.note);
            var dump = Asn1Converter.Asn1DataDump(data);
            Assert.Contains("Tagged [1]", dump);
            Assert.Contains("tagged", dump);
            // Empty input yields the non-ASN.1 message instead of a dump.
            Assert.Equal("非ASN1结构数据", Asn1Converter.Asn1DataDump(new byte[0]));
        }

        [Fact]
        public void ArrayAndRawAndEmptyOptionalCollectionsRoundTrip()
        {
            // A DER sequence holding the integer 7, encoded in advance.
            byte[] raw = new Org.BouncyCastle.Asn1.DerSequence(new Org.BouncyCastle.Asn1.DerInteger(7)).GetDerEncoded();
            var data = Asn1Converter.ToSequenceData(new Lists { words = new[] { "x", "y" }, raw = raw, extras = new List<Inner>() });

            var read = Asn1Converter.FromSequenceData<Lists>(data);

            Assert.Equal(new[] { "x", "y" }, read.words);
            Assert.Equal(raw, read.raw);
            // The empty optional list was not encoded, so it reads back as null, and re-encoding
            // the read object still gives the same bytes.
            Assert.Null(read.extras);
            Assert.Equal(data, Asn1Converter.ToSequenceData(read));
        }

        [Fact]
        public void OptionalTrailingFieldMayBeAbsentButRequiredMayNot()
        {
            var sample = NewSample();
            sample.note = null;
            Assert.Null(Asn1Converter.FromSequenceData<Sample>(Asn1Converter.ToSequenceData(sample)).note);

            var onlyNumber = Asn1Converter.ToSequenceData(new Shorter { number = 1 });
            // This data has only one node, so Sample's later required fields are missing.
            Assert.Throws<InvalidFilterCriteriaException>(() => Asn1Converter.FromSequenceData<Sample>(onlyNumber));
            // more nodes than the model has annotated properties
            Assert.Throws<InvalidOperationException>(() => Asn1Converter.FromSequenceData<Shorter>(Asn1Converter.ToSequenceData(sample)));
            // A plain string is not a model class.
            Assert.Throws<ArgumentException>(() => Asn1Converter.ToSequenceData("text"));
        }

        [Fact]
        public void ChoiceTypePicksTheModelThatFitsTheItems()
        {
            // certListType 2 with a digest entry in certList, so reading must choose
            // SES_Cert_CertDigestObj for the item.
            var property = new SES_ESPropertyInfo
            {
                type = "2", name = "n", certListType = 2,
                certList = new List<object> { new SES_Cert_CertDigestObj { type = "SHA256", value = new byte[] { 5 } } },
                createDate = DateTime.UtcNow, validStart = DateTime.UtcNow, validEnd = DateTime.UtcNow
            };

            var read = Asn1Converter.FromSequenceData<SES_ESPropertyInfo>(Asn1Converter.ToSequenceData(property));

            var digest = Assert.IsType<SES_Cert_CertDigestObj>(read.certList.Single());
            Assert.Equal("SHA256", digest.type);
            Assert.Equal(new byte[] { 5 }, digest.value);
            // Type "2" maps to this type name.
            Assert.Equal("电子财务专用章", read.GetTypeName());
        }
    }
}
