/*
 * Static helpers in four groups. Strings are re-encoded between code pages by round-tripping them
 * through bytes. Extension methods insert child nodes into an XmlDocument. Lenient converters turn
 * objects into numbers, booleans, dates and certificates, returning a default value instead of
 * throwing. Object graphs are packed with BinaryFormatter plus GZip, with failures reported
 * through an out string. Text normalizers handle file names, company and person names,
 * transliteration and timestamps embedded in names. The only shared state is the five static
 * Encoding fields, which are read and never reassigned. The call chains are CompressAndSerialize →
 * binSerObject → GZip, GZip → binDeSerObject for the reverse, FullNameToShortName calling
 * FullNameToFullName before and after stripping legal forms, and DateTimeToString built on
 * ToDateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Security.Cryptography.Pkcs;
using System.Xml.XPath;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Valdeto.Mig.Utilites
{
    /// <summary>
    /// Static and stateless apart from the encodings, so every member can be called from any
    /// thread; members declared with "this" are also callable as instance methods on XmlDocument or
    /// string.
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Initialised once with the type; if a code page below is unavailable on the runtime,
        /// GetEncoding throws and the type initializer fails, so every member of the class becomes
        /// unusable, not only the encoding converters.
        /// </summary>
        private static System.Text.Encoding utf8 = Encoding.UTF8;
        private static System.Text.Encoding dos = Encoding.GetEncoding(866);
        private static System.Text.Encoding win = Encoding.GetEncoding(1251);
        private static System.Text.Encoding ascii = Encoding.ASCII;
        private static System.Text.Encoding unicode = Encoding.Unicode;

        #region Кодировки в строке

        /// <summary>
        /// возвращает строку пересчитанную из кодировки DOS в кодировку Windows
        /// </summary>
        public static string DosToWin(string s)
        {
            // Bytes produced by one code page are read back as another, so each character keeps
            // its byte value and changes its meaning; ASCII text such as "abc" has the same bytes
            // in both code pages and passes through unchanged, while characters missing from the
            // source code page are replaced by the encoder fallback.
            return win.GetString(dos.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки Windows в кодировку DOS
        /// </summary>
        public static string WinToDos(string s)
        {
            return dos.GetString(win.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки UTF8 в кодировку Windows
        /// </summary>
        public static string Utf8ToWin(string s)
        {
            // A character outside ASCII takes two or more bytes in UTF-8, and each byte becomes a
            // separate Windows character, so a single Cyrillic letter comes back as two characters
            // and the result can be longer than the input.
            return win.GetString(utf8.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки Windows в кодировку UTF8
        /// </summary>
        public static string WinToUtf8(string s)
        {
            // Bytes above 127 in a single-byte code page rarely form valid UTF-8 sequences, so
            // such characters decode as replacement characters; pure ASCII input comes back
            // unchanged.
            return utf8.GetString(win.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки Unicode в кодировку Windows
        /// </summary>
        public static string UnicodeToWin(string s)
        {
            // UTF-16 writes two bytes per character, each read as its own Windows character, so
            // "A" (bytes 0x41, 0x00) becomes "A" followed by a NUL character and the length
            // doubles.
            return win.GetString(unicode.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки Windows в кодировку Unicode
        /// </summary>
        public static string WinToUnicode(string s)
        {
            // Consecutive pairs of single-byte values are merged into one UTF-16 code unit, so
            // "AB" becomes one character; an odd final byte cannot form a full unit and is decoded
            // through the encoding's fallback.
            return unicode.GetString(win.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки ASCII в кодировку Windows
        /// </summary>
        public static string AsciiToWin(string s)
        {
            // The ASCII encoder turns every character above 127 into '?', so the resulting bytes
            // are the same in the Windows code page and the call acts as a filter: "Ж1" becomes
            // "?1".
            return win.GetString(ascii.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки Windows в кодировку ASCII 
        /// </summary>
        public static string WinToAscii(string s)
        {
            // Characters the Windows code page places above 127 decode as '?' under ASCII, so only
            // the 0–127 range survives.
            return ascii.GetString(win.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки Unicode в кодировку ASCII 
        /// </summary>
        public static string UnicodeToAscii(string s)
        {
            // UTF-16 bytes are read one by one as ASCII, so an ASCII letter gains a trailing NUL
            // character and bytes above 127 from other characters become '?'.
            return ascii.GetString(unicode.GetBytes(s));
        }
        
        /// <summary>
        /// возвращает строку пересчитанную из кодировки ASCII в кодировку Unicode 
        /// </summary>
        public static string AsciiToUnicode(string s)
        {
            // Same byte-pairing effect as WinToUnicode: two ASCII characters merge into one UTF-16
            // unit, with non-ASCII input first reduced to '?'.
            return unicode.GetString(ascii.GetBytes(s));
        }

        /// <summary>
        /// возвращает строку пересчитанную из кодировки windows в кодировку url
        /// </summary>
        public static string UrlReplace(string _replace)
        {
            // Space becomes '+' first, then each listed Cyrillic letter becomes its fixed escape.
            // No replacement output contains a Cyrillic letter, so the order of the chain does not
            // change the result. Every other character, including Latin letters, digits, '%', '+'
            // and '&', passes through as is. A null input throws.
            return _replace.Replace(" ", "+")
                       .Replace("А", "%C0")
                       .Replace("Б", "%C1")
                       .Replace("В", "%C2")
                       .Replace("Г", "%C3")
                       .Replace("Д", "%C4")
                       .Replace("Е", "%C5")
                       .Replace("Ё", "%A8")
                       .Replace("Ж", "%C6")
                       .Replace("З", "%C7")
                       .Replace("И", "%C8")
                       .Replace("Й", "%C9")
                       .Replace("К", "%CA")
                       .Replace("Л", "%CB")
                       .Replace("М", "%CC")
                       .Replace("Н", "%CD")
                       .Replace("О", "%CE")
                       .Replace("П", "%CF")
                       .Replace("Р", "%D0")
                       .Replace("С", "%D1")
                       .Replace("Т", "%D2")
                       .Replace("У", "%D3")
                       .Replace("Ф", "%D4")
                       .Replace("Х", "%D5")
                       .Replace("Ц", "%D6")
                       .Replace("Ч", "%D7")
                       .Replace("Ш", "%D8")
                       .Replace("Щ", "%D9")
                       .Replace("Э", "%DD")
                       .Replace("Ю", "%DE")
                       .Replace("Я", "%DF")
                       .Replace("Ь", "%DC")
                       .Replace("Ъ", "%DA")
                       .Replace("Ы", "%DB")
                       .Replace("а", "%E0")
                       .Replace("б", "%E1")
                       .Replace("в", "%E2")
                       .Replace("г", "%E3")
                       .Replace("д", "%E4")
                       .Replace("е", "%E5")
                       .Replace("ё", "%B8")
                       .Replace("ж", "%E6")
                       .Replace("з", "%E7")
                       .Replace("и", "%E8")
                       .Replace("й", "%E9")
                       .Replace("к", "%EA")
                       .Replace("л", "%EB")
                       .Replace("м", "%EC")
                       .Replace("н", "%ED")
                       .Replace("о", "%EE")
                       .Replace("п", "%EF")
                       .Replace("р", "%F0")
                       .Replace("с", "%F1")
                       .Replace("т", "%F2")
                       .Replace("у", "%F3")
                       .Replace("ф", "%F4")
                       .Replace("х", "%F5")
                       .Replace("ц", "%F6")
                       .Replace("ч", "%F7")
                       .Replace("ш", "%F8")
                       .Replace("щ", "%F9")
                       .Replace("э", "%FD")
                       .Replace("ю", "%FE")
                       .Replace("я", "%FF")
                       .Replace("ы", "%FB")
                       .Replace("ь", "%FC")
                       .Replace("ъ", "%FA");
        }

        #endregion

        #region Работа с XML

        /// <summary>
        /// Подчиненный узел от ROOT-а
        /// </summary>
        /// <param name="_doc">XML-документ</param>
        /// <param name="_path">относительный путь до места вставки</param>
        /// <param name="_element">элемент</param>
        /// <param name="_value">значение</param>
        /// <returns>XMl</returns>
        public static XmlDocument InsertChild(this XmlDocument _doc, string _path, string _element, string _value)
        {
            // Holds the insertion point; if it stays null, the document is returned untouched with
            // no error.
            XmlNode node = null;

            // The XPath is the root element's name followed directly by _path and is evaluated
            // from the document node; for a root named Doc and _path "/Header" the query is
            // "Doc/Header". A path without a leading '/' fuses with the name ("DocHeader"). When
            // several nodes match, only the first is used.
            node = _doc.SelectSingleNode(_doc.DocumentElement.Name + _path);

            if (node != null)
            {
                XmlElement _node = _doc.CreateElement(_element);
                // A null _value throws here; an empty one leaves the new element without content.
                if (_value.Length > 0)
                {
                    // InnerXml parses the value as markup, so "<a/>" becomes a child element, and
                    // text with a bare '&' or '<' raises XmlException instead of being escaped.
                    _node.InnerXml = _value;
                }
                node.AppendChild(_node);
            }

            // Returns the same instance it modified, so calls can be chained.
            return _doc;
        }

        /// <summary>
        /// Подчиненный узел от ROOT-а
        /// </summary>
        /// <param name="_doc">XML-документ</param>
        /// <param name="_element">элемент</param>
        /// <param name="_value">значение</param>
        /// <returns>XMl</returns>
        public static XmlDocument InsertChild(this XmlDocument _doc, string _element, string _value)
        {
            // Needs no path, but it does need a root: on a document without a DocumentElement the
            // append throws.
            XmlElement node = _doc.CreateElement(_element);
            if (_value.Length > 0)
            {
                node.InnerXml = _value;
            }
            // New children go after any existing children of the root, so repeated calls keep
            // their call order.
            _doc.DocumentElement.AppendChild(node);
            return _doc;
        }

        /// <summary>
        /// Подчиненный узел от ROOT-а
        /// </summary>
        /// <param name="_doc">XML-документ</param>
        /// <param name="_path">относительный путь до места вставки</param>
        /// <param name="_xml">дочерний узел</param>
        /// <returns>XMl</returns>
        public static XmlDocument InsertChild(this XmlDocument _doc, string _path, XmlElement _xml)
        {
            // Same path rule as the element-and-value overload: root name plus _path, first match
            // only, silent no-op when nothing matches.
            XmlNode node = null;

            node = _doc.SelectSingleNode(_doc.DocumentElement.Name + _path);

            if (node != null)
            {
                // The element must belong to this document (created by it or imported into it),
                // otherwise AppendChild throws; an element already in the tree is moved, not
                // copied.
                node.AppendChild(_xml);
            }

            return _doc;
        }

        /// <summary>
        /// Подчиненный узел от ROOT-а
        /// </summary>
        /// <param name="_doc">XML-документ</param>
        /// <param name="_path">относительный путь до места вставки</param>
        /// <param name="_xml">дочерний узел</param>
        /// <returns>XMl</returns>
        public static XmlDocument InsertChild(this XmlDocument _doc, string _path, XmlCDataSection _xml)
        {
            // Same as the XmlElement overload, but for a CDATA section, whose text is stored
            // without being parsed as markup.
            XmlNode node = null;

            node = _doc.SelectSingleNode(_doc.DocumentElement.Name + _path);

            if (node != null)
            {
                node.AppendChild(_xml);
            }

            return _doc;
        }

        #endregion

        #region Преобразования типов

        /// <summary>
        /// Объединение байтовых массивов
        /// </summary>
        public static byte[] Combine(byte[] first, byte[] second)
        {
            // The result is allocated at the combined length and filled in two block copies, with
            // the second array starting at offset first.Length; {1,2} and {3} give {1,2,3}. A null
            // argument throws.
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }

        /// <summary>
        /// Привести данные к целому типу
        /// </summary>
        /// <param name="_obj">Входные данные</param>
        /// <returns>Целое число</returns>
        public static int ToInt32(object _obj)
        {
            // Conversion goes through ToString and an integer parse, so "12" gives 12, while
            // "12.5", "", "True" or out-of-range values all fall into the catch and give 0,
            // indistinguishable from a real zero.
            if (_obj != null)
            {
                try
                {
                    return Convert.ToInt32(_obj.ToString());
                }
                catch
                {
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Привести данные к целому типу
        /// </summary>
        /// <param name="_obj">Входные данные</param>
        /// <returns>Целое число</returns>
        public static Int64 ToInt64(object _obj)
        {
            // Same rules as ToInt32 with the 64-bit range: null, non-integer text and overflow all
            // return 0.
            if (_obj != null)
            {
                try
                {
                    return Convert.ToInt64(_obj.ToString());
                }
                catch
                {
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Привести данные к строковому типу
        /// </summary>
        /// <param name="_obj">Входные данные</param>
        /// <returns>Строковый тип</returns>
        public static string ToString(object _obj)
        {
            // Returns trimmed text; null, or a ToString override that throws, yields an empty
            // string rather than null.
            if (_obj != null)
            {
                try
                {
                    return _obj.ToString().Trim();
                }
                catch
                {
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Привести данные к булевому типу
        /// </summary>
        /// <param name="_obj">Входные данные</param>
        /// <returns>Булев тип</returns>
        public static Boolean ToBoolean(object _obj)
        {
            // Recognises exactly three runtime types: bool is returned as is, and int or byte are
            // true only when equal to 1, so 2 is false. Every other type, including the string
            // "true", long 1 or short 1, falls through to false.
            if (_obj != null)
            {
                try
                {
                    if (_obj is Boolean)
                    {
                        return Convert.ToBoolean(_obj);
                    }

                    if (_obj is int)
                    {
                        if (Convert.ToInt32(_obj) == 1)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    if (_obj is Byte)
                    {
                        if (Convert.ToByte(_obj) == 1)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    return false;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        ///  привести данные к типу DateTime
        /// </summary>
        /// <param name="_obj">входные данные</param>
        /// <returns>DateTime</returns>
        public static DateTime? ToDateTime(object _obj)
        {
            if (_obj != null)
            {
                // A boxed DateTime is unboxed directly; any other object is formatted with its own
                // ToString and must then match the fixed pattern exactly.
                if (_obj is DateTime)
                {
                    return (DateTime?)_obj;
                }
                try
                {
                    // Requires both date and time with seconds in the ru-RU culture; a date-only
                    // string such as dd.MM.yyyy fails and yields null.
                    return DateTime.ParseExact(_obj.ToString(), "dd.MM.yyyy HH:mm:ss", new System.Globalization.CultureInfo("ru-Ru"));
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }
        public static DateTime? ToDateTime(String _dateText, String _format)
        {
            // Null or empty text returns null without parsing; a mismatching text or a null format
            // throws inside the try and also ends as null.
            if (_dateText != null && _dateText.Length > 0)
            {
                try
                {
                    return DateTime.ParseExact(_dateText, _format, new System.Globalization.CultureInfo("ru-Ru"));
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Combines the other two overloads: a DateTime passes through, anything else is converted
        /// to text and parsed with the caller's format.
        /// </summary>
        public static DateTime? ToDateTime(object _obj, String _format)
        {
            if (_obj != null)
            {
                if (_obj is DateTime)
                {
                    return (DateTime?)_obj;
                }
                try
                {
                    return DateTime.ParseExact(_obj.ToString(), _format, new System.Globalization.CultureInfo("ru-Ru"));
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }
        public static string DateTimeToString(object _date)
        {
            // Parses through the fixed-pattern ToDateTime overload, once for the test and again
            // for the value, and prints only the day part with literal dots; the time is dropped,
            // and an unparseable input gives "".
            if (ToDateTime(_date) != null)
            {
                return ToDateTime(_date).Value.ToString("dd.MM.yyyy");
            }
            return "";
        }

        /// <summary>
        /// привести данные к типу x509Certificate2
        /// </summary>
        /// <param name="_obj">входные данные</param>
        /// <returns>x509Certificate2</returns>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 ToX509Certificate2(object _obj)
        {
            if (_obj != null)
            {
                try
                {
                    // Expects Base64 text of the certificate's encoded bytes; a byte[] argument
                    // stringifies to its type name, fails Base64 decoding and returns null, as
                    // does any constructor failure.
                    return new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(_obj.ToString()));
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Конвертация строки в массив байтов
        /// </summary>
        /// <param name="_text">текст для конвертации</param>
        public static byte[] ConvertStringToBytes(string _text)
        {
            if (_text != null)
            {
                // UTF-8 without a byte-order mark; null maps to null, whereas the reverse method
                // maps null to "", so a null round trip comes back as "".
                return utf8.GetBytes(_text);
            }
            return null;
        }

        /// <summary>
        /// Конвертация байтов в строку
        /// </summary>
        public static string ConvertBytesToString(byte[] _bytes)
        {
            if (_bytes != null)
            {
                return utf8.GetString(_bytes);
            }
            return "";
        }

        /// <summary>
        /// Неявная передача строки 
        /// Добавить символ перехода с новую строку
        /// </summary>
        /// <param name="_mess">Начальная строка</param>
        /// <returns>Строка с символом перехода</returns>
        public static string AddNewLine(this string _mess)
        {
            // An empty string stays empty, so no line break is added to an empty message; a null
            // string throws.
            if (_mess.Length > 0)
            {
                _mess += Environment.NewLine;
            }
            return _mess;
        }

        /// <summary>
        /// Сериализация и компрессия
        /// </summary>
        /// <param name="graph">входные данные</param>
        /// <param name="_error">Ошибка</param>
        /// <returns>выходные сериализованные данные</returns>
        public static byte[] CompressAndSerialize(Object graph, out string _error)
        {
            // Reset first so that out is assigned on every path; binSerObject then overwrites it
            // with its own result.
            _error = String.Empty;
            MemoryStream serialized = binSerObject(graph, out _error);
            // ToArray copies the whole stream regardless of Position; a failed serialization
            // yields null here.
            byte[] buffer = serialized != null ? serialized.ToArray() : null;
            // A null or zero-length buffer skips compression and goes straight to the default
            // message below.
            if (buffer != null && buffer.Length != 0)
            {
                try
                {
                    using (MemoryStream memory = new MemoryStream())
                    {
                        // leaveOpen is true so that disposing the GZip stream flushes the final
                        // compressed block without closing memory. The inner using must end before
                        // memory is read, or the copied bytes would be incomplete.
                        using (GZipStream gzipStream = new GZipStream(memory, CompressionMode.Compress, true))
                        {
                            gzipStream.Write(buffer, 0, buffer.Length);
                        }

                        // memory.Length is cast to int, so the compressed result must fit in a
                        // single array.
                        byte[] compressedData = new byte[memory.Length];
                        memory.Seek(0, SeekOrigin.Begin);
                        memory.Read(compressedData, 0, (int)memory.Length);

                        return compressedData;
                    }
                }
                catch (Exception ex)
                {
                    // Any serializer message already present is kept, and the compression error is
                    // appended on a new line.
                    if (_error.Length > 0)
                    {
                        _error += Environment.NewLine;
                    }
                    _error += ex.Message;
                    return null;
                }
            }
            // The generic message is used only when no earlier step reported anything, so a
            // serializer's own message is not overwritten.
            if (_error.Length == 0)
            {
                _error = "Данные не сериализованы и пусты ...";
            }
            return null;
        }

        /// <summary>
        /// Декомпрессия и десериализация
        /// </summary>
        public static object DecompressAndDeserialize(byte[] _bytes, out string _error)
        {
            _error = String.Empty;
            // A null input returns null with an empty error, so callers cannot tell it from a
            // stored null object by _error alone.
            if (_bytes == null)
            {
                return null;
            }
            using (MemoryStream ms = new MemoryStream(_bytes))
            {
                try
                {
                    // leaveOpen keeps ms alive so the outer using disposes it. Input that is not
                    // GZip data throws, is caught below, and its message lands in _error.
                    using (Stream stream = new GZipStream(ms, CompressionMode.Decompress, true))
                    {
                        List<byte> buffer = new List<byte>();
                        int data = -1;
                        // Decompressed bytes are collected one ReadByte call at a time into a
                        // growing list, then copied to an array at the end.
                        while ((data = stream.ReadByte()) != -1)
                        {
                            buffer.Add((byte)data);
                        }

                        using (MemoryStream result = new MemoryStream(buffer.ToArray()))
                        {
                            // binDeSerObject sets _error itself, so a deserialization failure
                            // arrives with its own message, while the method returns before the
                            // streams are disposed.
                            return binDeSerObject(result, out _error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Same appending rule as in CompressAndSerialize: a non-empty message gets a
                    // line break before the new one.
                    if (_error.Length > 0)
                    {
                        _error += Environment.NewLine;
                    }
                    _error += ex.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Сериализация объекта (т.е. перевод объекта в поток байт для отправки)
        /// </summary>
        public static MemoryStream binSerObject(Object obj, out string _error)
        {
            _error = String.Empty;
            try
            {
                // Ownership of the returned stream passes to the caller; it is not disposed here.
                MemoryStream xms = new MemoryStream();
                BinaryFormatter serializer = new BinaryFormatter();
                serializer.Serialize(xms, obj);
                // Rewound so a caller can read the bytes from the start; ToArray in
                // CompressAndSerialize would work either way.
                xms.Position = 0;
                return xms;
            }
            catch (Exception ex)
            {
                // A non-serializable type in the graph ends here: the message is returned and the
                // stream is discarded.
                _error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Десериализция объекта (т.е. перевод потока байт в объект)
        /// </summary>
        /// <param name="xms">поток байт</param>
        public static object binDeSerObject(MemoryStream xms, out string _error)
        {
            _error = String.Empty;
            try
            {
                BinaryFormatter serializer = new BinaryFormatter();
                // The binder is built with X509Certificate2 and DataSet and takes part in type
                // resolution during Deserialize, so the types it accepts shape what can be read
                // back; serialization has no matching binder.
                serializer.Binder = new SafeSerializationBinder(typeof(X509Certificate2), typeof(System.Data.DataSet));
                // Reads from the stream's current Position; DecompressAndDeserialize hands over a
                // fresh stream positioned at 0.
                return serializer.Deserialize(xms);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                return null;
            }
        }

        #endregion

        #region Преобразования строк

        /// <summary>
        /// Нормализация имени файла
        /// </summary>
        public static string GetFileNameNorm(string _name)
        {
            // Quotes, guillemets and angle brackets become '_', while path and wildcard characters
            // (slashes, pipe, colon, asterisk, question mark) become spaces, so "a/b" gives "a b".
            _name = _name.Replace("«", "_");
            _name = _name.Replace("»", "_");
            _name = _name.Replace("<", "_");
            _name = _name.Replace(">", "_");
            _name = _name.Replace(@"\", " ").Replace("/", " ").Replace("|", " ");
            _name = _name.Replace(":", " ");
            _name = _name.Replace("*", " ");
            _name = _name.Replace("?", " ");
            _name = _name.Replace("\"", "_");
            _name = _name.Replace("'", "_");

            // Each step is a single left-to-right pass: a pair of underscores becomes one, and the
            // space steps run from longest to shortest, so four spaces pass the three-space step
            // as two and then become one.
            _name = _name.Replace("__", "_");
            _name = _name.Replace("      ", " ");
            _name = _name.Replace("   ", " ");
            _name = _name.Replace("  ", " ");

            // Trimming last removes spaces introduced at either end by the replacements, such as a
            // leading '/'.
            _name = _name.Trim();
            return _name;
        }

        /// <summary>
        /// Unlike GetFileNameNorm, every listed character, including guillemets, double quotes and
        /// parentheses, becomes a space; apostrophes are kept. Runs of spaces are then shortened
        /// the same way and the ends trimmed.
        /// </summary>
        public static string GetCompanyNorm(string szComp)
        {
            szComp = szComp.Replace("«", " ").Replace("»", " ");
            szComp = szComp.Replace("<", " ").Replace(">", " ");
            szComp = szComp.Replace(@"\", " ").Replace("/", " ");
            szComp = szComp.Replace(":", " ");
            szComp = szComp.Replace("*", " ");
            szComp = szComp.Replace("?", " ");
            szComp = szComp.Replace("\"", " ");
            szComp = szComp.Replace("|", " ");
            szComp = szComp.Replace("(", " ").Replace(")", " ");
            szComp = szComp.Replace("      ", " ");
            szComp = szComp.Replace("   ", " ");
            szComp = szComp.Replace("  ", " ");
            szComp = szComp.Trim();
            return szComp;
        }

        /// <summary>
        /// Letter-by-letter transliteration, lowercase first and then uppercase. No output contains
        /// Cyrillic, so the order of replacements cannot affect the result. Some letters map to
        /// several Latin letters, for example "Щука" becomes "Schuka". Soft and hard signs vanish,
        /// and several letters share an output, so the result cannot be mapped back. Characters
        /// that are not Cyrillic are untouched.
        /// </summary>
        public static string GetRus2Eng(string sTextRus)
        {
            sTextRus = sTextRus.Replace("а", "a");
            sTextRus = sTextRus.Replace("б", "b");
            sTextRus = sTextRus.Replace("в", "v");
            sTextRus = sTextRus.Replace("г", "g");
            sTextRus = sTextRus.Replace("д", "d");
            sTextRus = sTextRus.Replace("е", "e");
            sTextRus = sTextRus.Replace("ё", "e");
            sTextRus = sTextRus.Replace("ж", "zh");
            sTextRus = sTextRus.Replace("з", "z");
            sTextRus = sTextRus.Replace("и", "i");
            sTextRus = sTextRus.Replace("й", "y");
            sTextRus = sTextRus.Replace("к", "k");
            sTextRus = sTextRus.Replace("л", "l");
            sTextRus = sTextRus.Replace("м", "m");
            sTextRus = sTextRus.Replace("н", "n");
            sTextRus = sTextRus.Replace("о", "o");
            sTextRus = sTextRus.Replace("п", "p");
            sTextRus = sTextRus.Replace("р", "r");
            sTextRus = sTextRus.Replace("с", "s");
            sTextRus = sTextRus.Replace("т", "t");
            sTextRus = sTextRus.Replace("у", "u");
            sTextRus = sTextRus.Replace("ф", "f");
            sTextRus = sTextRus.Replace("х", "h");
            sTextRus = sTextRus.Replace("ц", "c");
            sTextRus = sTextRus.Replace("ч", "ch");
            sTextRus = sTextRus.Replace("щ", "sch");
            sTextRus = sTextRus.Replace("ш", "sh");
            sTextRus = sTextRus.Replace("ы", "i");
            sTextRus = sTextRus.Replace("ь", "");
            sTextRus = sTextRus.Replace("ъ", "");
            sTextRus = sTextRus.Replace("э", "e");
            sTextRus = sTextRus.Replace("ю", "u");
            sTextRus = sTextRus.Replace("я", "ya");
            sTextRus = sTextRus.Replace("А", "A");
            sTextRus = sTextRus.Replace("Б", "B");
            sTextRus = sTextRus.Replace("В", "V");
            sTextRus = sTextRus.Replace("Г", "G");
            sTextRus = sTextRus.Replace("Д", "D");
            sTextRus = sTextRus.Replace("Е", "E");
            sTextRus = sTextRus.Replace("Ё", "E");
            sTextRus = sTextRus.Replace("Ж", "Zh");
            sTextRus = sTextRus.Replace("З", "Z");
            sTextRus = sTextRus.Replace("И", "I");
            sTextRus = sTextRus.Replace("Й", "Y");
            sTextRus = sTextRus.Replace("К", "K");
            sTextRus = sTextRus.Replace("Л", "L");
            sTextRus = sTextRus.Replace("М", "M");
            sTextRus = sTextRus.Replace("Н", "N");
            sTextRus = sTextRus.Replace("О", "O");
            sTextRus = sTextRus.Replace("П", "P");
            sTextRus = sTextRus.Replace("Р", "R");
            sTextRus = sTextRus.Replace("С", "S");
            sTextRus = sTextRus.Replace("Т", "T");
            sTextRus = sTextRus.Replace("У", "U");
            sTextRus = sTextRus.Replace("Ф", "F");
            sTextRus = sTextRus.Replace("Х", "H");
            sTextRus = sTextRus.Replace("Ц", "C");
            sTextRus = sTextRus.Replace("Ч", "Ch");
            sTextRus = sTextRus.Replace("Щ", "Sch");
            sTextRus = sTextRus.Replace("Ш", "Sh");
            sTextRus = sTextRus.Replace("Ы", "I");
            sTextRus = sTextRus.Replace("Ь", "");
            sTextRus = sTextRus.Replace("Ъ", "");
            sTextRus = sTextRus.Replace("Э", "E");
            sTextRus = sTextRus.Replace("Ю", "U");
            sTextRus = sTextRus.Replace("Я", "Ya");
            return sTextRus;
        }

        public static string ClearDateTime(string sText)
        {
            // The unescaped dots match any character except a newline, so the pattern is "_", four
            // digits, any character, two digits twice, "_", then two digits separated by any
            // characters three times; every match is removed, so "name_1111.22.33_44.55.66.xml"
            // gives "name.xml".
            Regex r = new Regex(@"_\d\d\d\d.\d\d.\d\d_\d\d.\d\d.\d\d");
            return r.Replace(sText, "");
        }

        public static string GetDateTimeFromTechName(string sText)
        {
            Regex r = new Regex(@"_\d\d\d\d.\d\d.\d\d_\d\d.\d\d.\d\d");
            // Only the first match is taken, without its leading underscore, giving
            // "1111.22.33_44.55.66" in the example above; with no match, Value is empty and the
            // method returns "".
            return r.Match(sText).Value.TrimStart('_');
        }

        public static DateTime GetDateFromString(string sDate)
        {
            // The initial value is never returned: each failed format falls through to the next,
            // and if the last, date-only format also fails, its exception escapes to the caller,
            // so invalid text throws FormatException and null throws ArgumentNullException.
            DateTime dtValue = DateTime.Now;

            try
            {
                // Millisecond precision without an offset is tried first; after it come offset
                // forms with seven down to zero fractional digits, the same precisions without an
                // offset, then whole seconds and finally a bare date.
                dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.fff", new System.Globalization.CultureInfo("ru-Ru"));
            }
            catch
            {
                try
                {
                    // Forms ending in zzz accept an offset such as +03:00, and with default styles
                    // the parsed value is converted to the machine's local time.
                    dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.fffffffzzz", new System.Globalization.CultureInfo("ru-Ru"));
                }
                catch
                {
                    try
                    {
                        dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.ffffffzzz", new System.Globalization.CultureInfo("ru-Ru"));
                    }
                    catch
                    {
                        try
                        {
                            dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.fffffzzz", new System.Globalization.CultureInfo("ru-Ru"));
                        }
                        catch
                        {
                            try
                            {
                                dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.ffffzzz", new System.Globalization.CultureInfo("ru-Ru"));
                            }
                            catch
                            {
                                try
                                {
                                    dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.fffzzz", new System.Globalization.CultureInfo("ru-Ru"));
                                }
                                catch
                                {
                                    try
                                    {
                                        dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.ffzzz", new System.Globalization.CultureInfo("ru-Ru"));
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.fzzz", new System.Globalization.CultureInfo("ru-Ru"));
                                        }
                                        catch
                                        {
                                            try
                                            {
                                                dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:sszzz", new System.Globalization.CultureInfo("ru-Ru"));
                                            }
                                            catch
                                            {
                                                try
                                                {
                                                    dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.fffffff", new System.Globalization.CultureInfo("ru-Ru"));
                                                }
                                                catch
                                                {
                                                    try
                                                    {
                                                        dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.ffffff", new System.Globalization.CultureInfo("ru-Ru"));
                                                    }
                                                    catch
                                                    {
                                                        try
                                                        {
                                                            dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.fffff", new System.Globalization.CultureInfo("ru-Ru"));
                                                        }
                                                        catch
                                                        {
                                                            try
                                                            {
                                                                dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.ffff", new System.Globalization.CultureInfo("ru-Ru"));
                                                            }
                                                            catch
                                                            {
                                                                try
                                                                {
                                                                    dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.fff", new System.Globalization.CultureInfo("ru-Ru"));
                                                                }
                                                                catch
                                                                {
                                                                    try
                                                                    {
                                                                        dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.ff", new System.Globalization.CultureInfo("ru-Ru"));
                                                                    }
                                                                    catch
                                                                    {

                                                                        try
                                                                        {
                                                                            dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss.f", new System.Globalization.CultureInfo("ru-Ru"));
                                                                        }
                                                                        catch
                                                                        {
                                                                            try
                                                                            {
                                                                                dtValue = DateTime.ParseExact(sDate, "yyyy-MM-ddTHH:mm:ss", new System.Globalization.CultureInfo("ru-Ru"));
                                                                            }
                                                                            catch
                                                                            {
                                                                                dtValue = DateTime.ParseExact(sDate, "yyyy-MM-dd", new System.Globalization.CultureInfo("ru-Ru"));
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return dtValue;
        }
        /// <summary>
        /// Получить ФИО в стандартном формате
        /// </summary>
        /// <param name="_name">исходное ФИО</param>
        public static string FullNameToFullName(string _name)
        {
            // The whole normalization runs inside try, so any exception, including a null input
            // failing on Length, restores the original argument as the result.
            string szName = _name;
            try
            {
                // Strings of four characters or fewer are returned exactly as given, without
                // trimming or replacements.
                if (szName.Length > 4)
                {
                    // Passes from long to short space runs, then trimming, shrink the text before
                    // the length is checked again.
                    szName = szName.Replace("     ", " ").Replace("   ", " ").Replace("  ", " ").Replace("  ", " ").Trim();
                }

                if (szName.Length > 4)
                {
                    szName = szName.Replace(Environment.NewLine, " ");
                    // Carriage return (13) and line feed (10) left after the newline replacement
                    // become spaces, and code 8211 becomes a plain hyphen.
                    szName = szName.Replace(Convert.ToChar(13), ' ').Replace(Convert.ToChar(10), ' ').Replace(Convert.ToChar(8211), '-');
                    // These three lines fold a set of quote-like character codes into the double
                    // quote (34), so a later step can handle every quote the same way.
                    szName = szName.Replace(Convert.ToChar(39), Convert.ToChar(34)).Replace(Convert.ToChar(96), Convert.ToChar(34)).Replace(Convert.ToChar(8222), Convert.ToChar(34));
                    szName = szName.Replace(Convert.ToChar(8216), Convert.ToChar(34)).Replace(Convert.ToChar(8217), Convert.ToChar(34)).Replace(Convert.ToChar(8220), Convert.ToChar(34));
                    szName = szName.Replace(Convert.ToChar(8221), Convert.ToChar(34)).Replace(Convert.ToChar(171), Convert.ToChar(34)).Replace(Convert.ToChar(187), Convert.ToChar(34));
                    // Three identical passes shorten runs of double quotes: four in a row become
                    // two after the first pass and one after the second.
                    szName = szName.Replace(Convert.ToChar(34).ToString() + Convert.ToChar(34), Convert.ToChar(34).ToString());
                    szName = szName.Replace(Convert.ToChar(34).ToString() + Convert.ToChar(34), Convert.ToChar(34).ToString());
                    szName = szName.Replace(Convert.ToChar(34).ToString() + Convert.ToChar(34), Convert.ToChar(34).ToString());

                    // Length is checked again because the replacements and trimming may have
                    // shortened the string.
                    if (szName.Length > 4)
                    {
                        szName = szName.Replace("     ", " ").Replace("   ", " ").Replace("  ", " ").Replace("  ", " ").Trim();
                        // Spaces next to hyphens are removed and runs of hyphens shortened, so "A
                        // - B" becomes "A-B".
                        szName = szName.Replace(" -", "-").Replace("- ", "-").Replace("----", "-").Replace("---", "-").Replace("--", "-").Replace("--", "-");
                        szName = szName.Replace("     ", " ").Replace("   ", " ").Replace("  ", " ").Replace("  ", " ").Trim();
                        // One leading and one trailing hyphen are cut; if the string consisted
                        // only of hyphens, cutting the first empties it, the next index throws and
                        // the catch returns the original input.
                        if (szName[0] == '-') szName = szName.Substring(1);
                        if (szName[szName.Length - 1] == '-') szName = szName.Substring(0, szName.Length - 1);
                    }
                }
            }
            catch
            {
                szName = _name;
            }
            return szName;
        }

        /// <summary>
        /// Получить краткое ФИО в стандартном формате
        /// </summary>
        /// <param name="_name">исходное ФИО</param>
        /// <returns>Краткое ФИО</returns>
        public static string FullNameToShortName(string _name, bool _upperCase)
        {
            // The Trim call is outside the try, so a null name throws to the caller instead of
            // being absorbed.
            string szResult = FullNameToFullName(_name.Trim());
            if (_upperCase) szResult = szResult.ToUpper();
            try
            {
                // Brackets of every kind and double quotes become spaces, so a name wrapped in
                // quotes exposes its legal form as a separate word.
                szResult = szResult.Replace('(', ' ').Replace(')', ' ').Replace('{', ' ').Replace('}', ' ').Replace('[', ' ').Replace(']', ' ').Replace('<', ' ').Replace('>', ' ').Replace(Convert.ToChar(34), ' ');
                // Long multi-word forms come before the abbreviations and the bare "АКЦИОНЕРНОЕ
                // ОБЩЕСТВО", so a full phrase such as "ОТКРЫТОЕ АКЦИОНЕРНОЕ ОБЩЕСТВО" is removed
                // whole instead of leaving "ОТКРЫТОЕ" behind.
                List<string> legalForms = new List<string>();
                legalForms.Add("ПУБЛИЧНОЕ АКЦИОНЕРНОЕ ОБЩЕСТВО");
                legalForms.Add("ОТКРЫТОЕ АКЦИОНЕРНОЕ ОБЩЕСТВО");
                legalForms.Add("ЗАКРЫТОЕ АКЦИОНЕРНОЕ ОБЩЕСТВО");
                legalForms.Add("АКЦИОНЕРНОЕ ОБЩЕСТВО ОТКРЫТОГО ТИПА");
                legalForms.Add("АКЦИОНЕРНОЕ ОБЩЕСТВО ЗАКРЫТОГО ТИПА");
                legalForms.Add("ДОЧЕРНЕЕ ОТКРЫТОЕ АКЦИОНЕРНОЕ ОБЩЕСТВО");
                legalForms.Add("ДОЧЕРНЕЕ ЗАКРЫТОЕ АКЦИОНЕРНОЕ ОБЩЕСТВО");
                legalForms.Add("ОБЩЕСТВО С ОГРАНИЧЕННОЙ ОТВЕТСТВЕННОСТЬЮ");
                legalForms.Add("АКЦИОНЕРНОЕ ОБЩЕСТВО");
                legalForms.Add("АКЦИОНЕРНЫЙ КОММЕРЧЕСКИЙ БАНК");
                legalForms.Add("КОММЕРЧЕСКИЙ БАНК");
                legalForms.Add("ПАО");
                legalForms.Add("ЗАО");
                legalForms.Add("ОАО");
                legalForms.Add("АООТ");
                legalForms.Add("АОЗТ");
                legalForms.Add("ДОАО");
                legalForms.Add("ООО");
                legalForms.Add("БАО");
                legalForms.Add("АО");
                legalForms.Add("РСР");
                legalForms.Add("СР");
                legalForms.Add("Агентство");
                foreach (string legalForm in legalForms)
                {
                    // The text is padded with spaces on every pass so that a form at the very
                    // start or end is still bounded by spaces; the extra spaces are collapsed by
                    // the final FullNameToFullName.
                    szResult = " " + szResult + " ";
                    string szOrg = " " + legalForm.ToUpper() + " ";
                    // Searching the uppercased copy makes the first match case-insensitive, and
                    // removing szOrg.Length characters drops the form together with both
                    // surrounding spaces: " ООО Альфа " becomes "Альфа ".
                    int iFix = szResult.ToUpper().IndexOf(szOrg);
                    if (iFix >= 0)
                    {
                        szResult = szResult.Remove(iFix, szOrg.Length);
                    }
                    // Removes any further occurrences, but only those whose case matches the list
                    // entry exactly.
                    szResult = szResult.Replace(" " + legalForm + " ", " ");
                }
                szResult = FullNameToFullName(szResult);
                // If only legal forms were present, for example "ООО", everything is stripped, and
                // the trimmed original is returned instead of an empty string.
                if (szResult.Length == 0)
                {
                    szResult = _name.Trim();
                    if (_upperCase) szResult = szResult.ToUpper();
                }
            }
            catch
            {
                // Any failure during stripping falls back to the trimmed original, uppercased when
                // requested.
                szResult = _name.Trim();
                if (_upperCase) szResult = szResult.ToUpper();
            }
            return szResult;
        }

        /// <summary>
        /// Нормализация строки для поиска
        /// </summary>
        public static string GetNormOneQuotes(string _text)
        {
            // A one-for-one character swap of code 39 for code 96 throughout, so the length is
            // unchanged; a null input throws.
            string _result = _text.Replace(Convert.ToChar(39), Convert.ToChar(96));
            return _result;
        }
        #endregion
    }
}
