/*
 * Pins the behaviour of the CommonHelper conversions and the InsertChild XML extensions by calling
 * them with fixed inputs and comparing exact results, including what each returns for null, empty
 * or malformed input. Failures come back as 0, empty strings or null rather than exceptions, and
 * the serialization test checks the error text passed through the out parameter.
 */
using System;
using System.Text;
using System.Xml;
using Valdeto.Mig.Model;
using Valdeto.Mig.Utilites;
using Valdeto.Mig.WCFLibrary;
using Xunit;

namespace Security.Tests
{
    public class CommonHelperTests
    {
        [Fact]
        public void C1_RecodesBetweenCodePages()
        {
            // Each pair is a round trip: the string one direction produces is the input of the
            // other and gives the original back.
            Assert.Equal("╧ЁштхЄ", CommonHelper.WinToDos("Привет"));
            Assert.Equal("Привет", CommonHelper.DosToWin("╧ЁштхЄ"));
            Assert.Equal("РџСЂРёРІРµС‚", CommonHelper.Utf8ToWin("Привет"));
            Assert.Equal("Привет", CommonHelper.WinToUtf8("РџСЂРёРІРµС‚"));
            // UTF-16 stores 'A' as two bytes, the second zero, so read one byte per character it
            // becomes 'A' followed by '\0'.
            Assert.Equal("A\0", CommonHelper.UnicodeToWin("A"));
            Assert.Equal("A", CommonHelper.WinToUnicode("A\0"));
            Assert.Equal("abc", CommonHelper.AsciiToWin("abc"));
            Assert.Equal("??", CommonHelper.WinToAscii("Пр"));
            Assert.Equal("A\0", CommonHelper.UnicodeToAscii("A"));
            Assert.Equal("A", CommonHelper.AsciiToUnicode("A\0"));
        }

        [Fact]
        public void C2_UrlReplaceGivesWindows1251Url()
        {
            // The space becomes '+' and each of the ten Cyrillic letters becomes one %XX escape,
            // that is one byte per letter rather than a UTF-8 pair.
            Assert.Equal("%C8%E2%E0%ED+%CF%E5%F2%F0%EE%E2", CommonHelper.UrlReplace("Иван Петров"));
            Assert.Equal("%C9%E9%D9%F9%A8%B8", CommonHelper.UrlReplace("ЙйЩщЁё"));
        }

        [Fact]
        public void C3_InsertChildAddsNodesOnlyWhereThePathIs()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<root><header/></root>");
            // Without a path the node goes under the root after its existing children, and the
            // value is parsed as markup, so <b> stays an element.
            doc.InsertChild("name", "<b>Иван</b>");
            doc.InsertChild("/header", "id", "7");
            doc.InsertChild("/header", "empty", "");
            XmlElement element = doc.CreateElement("element");
            doc.InsertChild("/header", element);
            doc.InsertChild("/header", doc.CreateCDataSection("<data>"));
            Assert.Equal("<root><header><id>7</id><empty /><element /><![CDATA[<data>]]></header><name><b>Иван</b></name></root>", doc.OuterXml);

            // A path that matches nothing leaves the document unchanged and throws nothing, for
            // every overload, as the identical second assertion shows.
            doc.InsertChild("/missing", "id", "7");
            doc.InsertChild("/missing", doc.CreateElement("element"));
            doc.InsertChild("/missing", doc.CreateCDataSection("x"));
            Assert.Equal("<root><header><id>7</id><empty /><element /><![CDATA[<data>]]></header><name><b>Иван</b></name></root>", doc.OuterXml);
        }

        [Fact]
        public void C4_ConvertsLooseValues()
        {
            // Surrounding spaces are accepted, while non-numeric text and null both give 0.
            Assert.Equal(42, CommonHelper.ToInt32(" 42"));
            Assert.Equal(0, CommonHelper.ToInt32("x"));
            Assert.Equal(0, CommonHelper.ToInt32(null));
            // The value exceeds Int32.MaxValue (2147483647), so only the 64-bit conversion can
            // hold it.
            Assert.Equal(5000000000L, CommonHelper.ToInt64("5000000000"));
            Assert.Equal(0L, CommonHelper.ToInt64("x"));
            Assert.Equal("a b", CommonHelper.ToString(" a b "));
            Assert.Equal("", CommonHelper.ToString(null));
            // Only bool true and the number 1 count as true; 2, the string "true" and null give
            // false.
            Assert.True(CommonHelper.ToBoolean(true));
            Assert.True(CommonHelper.ToBoolean(1));
            Assert.True(CommonHelper.ToBoolean((byte)1));
            Assert.False(CommonHelper.ToBoolean(2));
            Assert.False(CommonHelper.ToBoolean("true"));
            Assert.False(CommonHelper.ToBoolean(null));
            Assert.Equal(new byte[] { 1, 2, 3 }, CommonHelper.Combine(new byte[] { 1 }, new byte[] { 2, 3 }));
            Assert.Equal(new byte[] { 0xD0, 0xAF }, CommonHelper.ConvertStringToBytes("Я"));
            Assert.Null(CommonHelper.ConvertStringToBytes(null));
            Assert.Equal("Я", CommonHelper.ConvertBytesToString(new byte[] { 0xD0, 0xAF }));
            Assert.Equal("", CommonHelper.ConvertBytesToString(null));
            Assert.Equal("a" + Environment.NewLine, "a".AddNewLine());
            Assert.Equal("", "".AddNewLine());
            // Base64 of the DER bytes parses back to the same certificate; other text and null
            // give null.
            Assert.Equal(Certs.Signer.Thumbprint, CommonHelper.ToX509Certificate2(Convert.ToBase64String(Certs.Signer.RawData)).Thumbprint);
            Assert.Null(CommonHelper.ToX509Certificate2("not a certificate"));
            Assert.Null(CommonHelper.ToX509Certificate2(null));
        }

        [Fact]
        public void C5_ParsesAndPrintsDates()
        {
            var date = new DateTime(2020, 3, 4, 5, 6, 7);
            // Without a format the text must be dd.MM.yyyy HH:mm:ss; an ISO form gives null.
            Assert.Equal(date, CommonHelper.ToDateTime("04.03.2020 05:06:07"));
            Assert.Equal(date, CommonHelper.ToDateTime((object)date));
            Assert.Null(CommonHelper.ToDateTime("2020-03-04"));
            Assert.Null(CommonHelper.ToDateTime(null));
            // With an explicit format only the date part is compared, and empty or non-matching
            // text gives null.
            Assert.Equal(date.Date, CommonHelper.ToDateTime("2020-03-04", "yyyy-MM-dd"));
            Assert.Null(CommonHelper.ToDateTime("", "yyyy-MM-dd"));
            Assert.Null(CommonHelper.ToDateTime("bad", "yyyy-MM-dd"));
            Assert.Equal(date.Date, CommonHelper.ToDateTime((object)"04/03/2020", "dd/MM/yyyy"));
            Assert.Null(CommonHelper.ToDateTime((object)"bad", "dd/MM/yyyy"));
            Assert.Equal("04.03.2020", CommonHelper.DateTimeToString("04.03.2020 05:06:07"));
            Assert.Equal("", CommonHelper.DateTimeToString("bad"));

            // ISO 8601 is parsed with or without fraction and time; 1234567 ticks are 0.1234567
            // seconds.
            Assert.Equal(date.AddMilliseconds(123), CommonHelper.GetDateFromString("2020-03-04T05:06:07.123"));
            Assert.Equal(date, CommonHelper.GetDateFromString("2020-03-04T05:06:07"));
            Assert.Equal(date.Date, CommonHelper.GetDateFromString("2020-03-04"));
            var zoned = new DateTimeOffset(2020, 3, 4, 5, 6, 7, TimeSpan.FromHours(3)).AddTicks(1234567).LocalDateTime;
            // Text with an offset is turned into the machine's local time, so the expected value
            // is built the same way and the test holds in any time zone.
            Assert.Equal(zoned, CommonHelper.GetDateFromString("2020-03-04T05:06:07.1234567+03:00"));
            Assert.Equal(new DateTimeOffset(date, TimeSpan.FromHours(3)).LocalDateTime, CommonHelper.GetDateFromString("2020-03-04T05:06:07+03:00"));
        }

        private class NotSerializable
        {
        }

        [Fact]
        public void C6_CompressesAndSerializesObjects()
        {
            var client = new ClientInfo { Fio = "Иван Петров" };
            // The subscriber must not travel in the stream; ViewModelBase keeps it out by marking
            // the event field NonSerialized.
            client.PropertyChanged += (s, e) => { };
            client.Certificate.ValidOCSP = true;
            client.Event.Add(new DateInfo());
            client.File.Add(Guid.NewGuid(), new byte[] { 1, 2, 3 });

            string error;
            byte[] packed = CommonHelper.CompressAndSerialize(client, out error);
            Assert.Equal("", error);
            var copy = (ClientInfo)CommonHelper.DecompressAndDeserialize(packed, out error);
            Assert.Equal("", error);
            Assert.Equal("Иван Петров", copy.Fio);
            Assert.True(copy.Certificate.ValidOCSP);
            Assert.Single(copy.Event);
            Assert.Equal(client.File, copy.File);

            var items = (string[])CommonHelper.binDeSerObject(CommonHelper.binSerObject(new[] { "a", "b" }, out error), out error);
            Assert.Equal("", error);
            Assert.Equal(new[] { "a", "b" }, items);

            // A class without [Serializable] cannot be written: null comes back with the reason in
            // error.
            Assert.Null(CommonHelper.CompressAndSerialize(new NotSerializable(), out error));
            Assert.NotEqual("", error);
            Assert.Null(CommonHelper.DecompressAndDeserialize(Encoding.ASCII.GetBytes("not gzip"), out error));
            Assert.NotEqual("", error);
            Assert.Null(CommonHelper.DecompressAndDeserialize(null, out error));
            // System.Version is written without trouble, but reading it back is refused and
            // reported in error.
            Assert.Null(CommonHelper.DecompressAndDeserialize(CommonHelper.CompressAndSerialize(new Version(1, 2), out error), out error));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void C7_NormalizesFileAndCompanyNames()
        {
            // Quote marks and the apostrophe become underscores (the closing pair a single one),
            // the characters \ : * ? become spaces, and the ends are trimmed.
            Assert.Equal("Отчёт_ООО _Ромашка_ a b c d e_f", CommonHelper.GetFileNameNorm(" Отчёт«ООО \"Ромашка\"» a\\b:c*d?e'f "));
            // Angle quotes and parentheses are dropped and '|' becomes a space.
            Assert.Equal("ООО Ромашка a b", CommonHelper.GetCompanyNorm("ООО «Ромашка» (a|b)"));
            // Letters map to Latin groups: Щ to Sch, Ё to E, ж to zh, Я to Ya.
            Assert.Equal("Schuka Ezh, ezh Yasha", CommonHelper.GetRus2Eng("Щука Ёж, ёж Яша"));
            // The _yyyy.MM.dd_HH.mm.ss stamp before the extension is removed by one method and
            // returned by the other.
            Assert.Equal("report.xml", CommonHelper.ClearDateTime("report_2020.03.04_05.06.07.xml"));
            Assert.Equal("2020.03.04_05.06.07", CommonHelper.GetDateTimeFromTechName("report_2020.03.04_05.06.07.xml"));
        }

        [Fact]
        public void C8_NormalizesPersonAndCompanyNames()
        {
            // Runs of spaces collapse, the spaces around the hyphen vanish and the ends are
            // trimmed.
            Assert.Equal("Иванов-Петров Иван", CommonHelper.FullNameToFullName("  Иванов  -  Петров   Иван "));
            Assert.Equal("ООО \"Ромашка\"", CommonHelper.FullNameToFullName("ООО «Ромашка»"));
            // The legal form, short or in full words, and the quotes are removed; true asks for
            // upper case.
            Assert.Equal("РОМАШКА", CommonHelper.FullNameToShortName("ООО «Ромашка»", true));
            Assert.Equal("Ромашка", CommonHelper.FullNameToShortName("Общество с ограниченной ответственностью \"Ромашка\"", false));
            Assert.Equal("O`Neil", CommonHelper.GetNormOneQuotes("O'Neil"));
        }
    }
}
