/*
 * Exercises TrustHelper signing, verification, encryption and XML signature routines with the RSA
 * certificates from Certs, including the error text each returns through its out parameter. PKCS
 * #7 messages are made per test by Sign and then verified, co-signed or unpacked, while XML
 * signatures are built by SignedXmlDocument with an RSA key. The CAdES and GOST routines are
 * tested only for their empty-input checks and for the error reported when the CAdES library or a
 * GOST key cannot be used.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Valdeto.Mig.Model;
using Valdeto.Mig.Utilites;
using Xunit;

namespace Security.Tests
{
    public class TrustHelperTests
    {
        /// <summary>
        /// Shared by the signing tests, so detached verification has the same bytes to compare.
        /// </summary>
        private static readonly byte[] Content = Encoding.UTF8.GetBytes("Документ для подписи");

        /// <summary>
        /// Signs Content with the Signer certificate; the assertion shows the error text when
        /// PkcsSign returns null.
        /// </summary>
        private static byte[] Sign(bool detach)
        {
            string error;
            byte[] message = TrustHelper.PkcsSign(Content, Certs.Signer, detach, out error);
            Assert.True(message != null, error);
            return message;
        }

        [Fact]
        public void T1_ReadsSubjectAttributes()
        {
            const string subject = "CN=Иван Петров, O=ООО Ромашка, C=RU";
            Assert.Equal("Иван Петров", TrustHelper.GetValueFromSubjectX509(subject, TrustHelper.Subject.CN));
            Assert.Equal("ООО Ромашка", TrustHelper.GetValueFromSubjectX509(subject, TrustHelper.Subject.O));
            // A missing attribute and a null subject both give an empty string rather than null.
            Assert.Equal("", TrustHelper.GetValueFromSubjectX509(subject, TrustHelper.Subject.OU));
            Assert.Equal("", TrustHelper.GetValueFromSubjectX509(null, TrustHelper.Subject.CN));
        }

        [Fact]
        public void T2_ConvertsFileTime()
        {
            // 2020-03-04 05:06:07 UTC: the low part has its top bit set.
            var fileTime = new ApiHelper.FILETIME { dwHighDateTime = 30798306, dwLowDateTime = -1667167872 };
            var utc = new DateTime(2020, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            // As unsigned the low part is 2627799424 (2^32 − 1667167872); taken as signed, the
            // total would be 2^32 ticks, about 7 min 9.5 s, too early. The local variant must
            // equal the UTC result passed through ToLocalTime.
            Assert.Equal(utc, TrustHelper.FileTimeToDateTimeUtc(fileTime));
            Assert.Equal(utc.ToLocalTime(), TrustHelper.FileTimeToDateTime(fileTime));
        }

        [Fact]
        public void T3_SignsAttachedAndDetached()
        {
            string error;
            byte[] attached = Sign(false);
            // An attached signature carries the document, so no content is passed.
            Assert.True(TrustHelper.PkcsVerify(null, attached, false, out error), error);

            byte[] detached = Sign(true);
            Assert.True(TrustHelper.PkcsVerify(Content, detached, true, out error), error);
            var cms = new SignedCms();
            cms.Decode(detached);
            // A detached message holds no content of its own, so verification needs Content
            // supplied again.
            Assert.Empty(cms.ContentInfo.Content);
        }

        [Fact]
        public void T4_CoSignAddsASecondSigner()
        {
            string error;
            // The first signature is attached; the second signer is added over it with the Other
            // certificate.
            byte[] cosigned = TrustHelper.PkcsSignAdd(null, Sign(false), Certs.Other, false, out error);
            Assert.True(cosigned != null, error);
            X509CertificateList signers;
            Assert.True(TrustHelper.PkcsVerify(null, cosigned, false, out error, out signers), error);
            Assert.Equal(2, signers.ListX509.Count);
            // Both signers' first SignedX509 entries are valid: the earlier signature survives
            // co-signing.
            Assert.All(signers.ListX509, x => Assert.True(x.SignedX509[0].Valid));

            byte[] detached = TrustHelper.PkcsSignAdd(Content, Sign(true), Certs.Other, true, out error);
            Assert.True(TrustHelper.PkcsVerify(Content, detached, true, out error), error);

            // Empty input is rejected before decoding, and a detached signature without its
            // document is refused with its own message.
            Assert.Null(TrustHelper.PkcsSignAdd(Content, new byte[0], Certs.Other, false, out error));
            Assert.Equal("Подпись пуста ...", error);
            Assert.Null(TrustHelper.PkcsSignAdd(null, detached, Certs.Other, true, out error));
            Assert.Equal("Для отсоединенной подписи не указан исходный документ ...", error);
        }

        [Fact]
        public void T5_DeSignReturnsTheContent()
        {
            string error;
            // Unpacking an attached signature gives back exactly the signed bytes.
            Assert.Equal(Content, TrustHelper.PkcsDeSign(Sign(false), out error));
            Assert.Null(TrustHelper.PkcsDeSign(null, out error));
            Assert.Equal("Подпись пуста ...", error);
        }

        [Fact]
        public void T6_VerifiesSignatures()
        {
            string error;
            X509CertificateList signers;
            Assert.True(TrustHelper.PkcsVerify(null, Sign(false), false, out error, out signers), error);
            // One signer with one certificate entry, which is the Signer certificate.
            X509CertificateAtom signer = Assert.Single(Assert.Single(signers.ListX509).SignedX509);
            Assert.True(signer.Valid);
            Assert.Equal(Certs.Signer.Thumbprint, signer.X509.Thumbprint);

            byte[] changed = Encoding.UTF8.GetBytes("Другой документ");
            byte[] detached = Sign(true);
            // Verifying against other content fails and marks the signer invalid instead of
            // dropping it; the overload without the signer list reports the failure in error.
            Assert.False(TrustHelper.PkcsVerify(changed, detached, true, out error, out signers));
            Assert.False(Assert.Single(signers.ListX509).SignedX509[0].Valid);
            Assert.False(TrustHelper.PkcsVerify(changed, detached, true, out error));
            Assert.Contains("Проверка PKCS #7 сообщения завершилась неудачно.", error);

            // Bytes that are not a PKCS #7 message fail with a non-empty error in both overloads.
            Assert.False(TrustHelper.PkcsVerify(null, Content, false, out error));
            Assert.NotEqual("", error);
            Assert.False(TrustHelper.PkcsVerify(null, Content, false, out error, out signers));
            Assert.NotEqual("", error);
            Assert.False(TrustHelper.PkcsVerify(null, detached, true, out error));
            Assert.Equal("Для отсоединенной подписи не указан исходный документ ...", error);
        }

        [Fact]
        public void T7_EncryptsForRecipients()
        {
            string error;
            byte[] encrypted = TrustHelper.PkcsEncrypt(Content, new X509Certificate2Collection(Certs.Signer), out error);
            Assert.True(encrypted != null, error);
            var envelope = new EnvelopedCms();
            envelope.Decode(encrypted);
            // The recipient is identified by the issuer and serial number of its certificate.
            var recipient = (X509IssuerSerial)Assert.Single(envelope.RecipientInfos.Cast<RecipientInfo>()).RecipientIdentifier.Value;
            Assert.Equal(Certs.Signer.SerialNumber, recipient.SerialNumber);

            // Only the error is checked: decrypting with a certificate that is not a recipient is
            // refused.
            TrustHelper.PkcsDecrypt(encrypted, Certs.Other, out error);
            Assert.Equal("Документ зашифрован не на текущем сертификате ...", error);
        }

        private const string DsigNs = "http://www.w3.org/2000/09/xmldsig#";

        // Signed the way TrustHelper.XmlSign lays it out, with the RSA key in place of GOST.
        private static XmlDocument SignedXmlDocument()
        {
            // Whitespace is kept so the bytes checked later match the bytes that were digested.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<message><header>h</header><service /><body>Текст</body></message>");
            var signedXml = new SignedXml(doc) { SigningKey = Certs.Signer.PrivateKey };
            var xpath = new XmlDocument();
            // Leaves every Signature element and its content out of the digest, so the signature
            // can be placed inside the signed document afterwards.
            xpath.LoadXml("<XPath xmlns:dsig=\"" + DsigNs + "\">not(ancestor-or-self::dsig:Signature)</XPath>");
            var xpathTransform = new XmlDsigXPathTransform();
            xpathTransform.LoadInnerXml(xpath.SelectNodes("/XPath"));
            // An empty URI references the whole document.
            var reference = new Reference { Uri = "" };
            reference.AddTransform(xpathTransform);
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(Certs.Signer));
            signedXml.ComputeSignature();
            // The signature goes into the service element only after ComputeSignature, which the
            // XPath transform above allows.
            doc.SelectSingleNode("message/service").AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc;
        }

        [Fact]
        public void T8_VerifiesAndStripsXmlSignatures()
        {
            string error;
            XmlDocument doc = SignedXmlDocument();
            byte[] signed = TrustHelper.Xml2Byte(doc, out error);
            // The byte, document and signer-list overloads all accept it, and verifying leaves the
            // signature in place, as the repeated count shows.
            Assert.Equal(1, TrustHelper.XmlSignature(signed, out error).Count);
            Assert.True(TrustHelper.XmlVerify(signed, out error), error);
            Assert.True(TrustHelper.XmlVerify(TrustHelper.Byte2Xml(signed, out error), out error), error);
            X509CertificateList signers;
            Assert.True(TrustHelper.XmlVerify(doc, out signers, out error), error);
            X509CertificateAtom signer = Assert.Single(Assert.Single(signers.ListX509).SignedX509);
            Assert.True(signer.Valid);
            Assert.Equal(Certs.Signer.Thumbprint, signer.X509.Thumbprint);
            Assert.Equal(1, TrustHelper.XmlSignature(signed, out error).Count);

            // XmlDeSign removes every Signature element but keeps the content; the result no
            // longer verifies and has no signature list.
            byte[] unsigned = TrustHelper.XmlDeSign(signed, out error);
            XmlDocument stripped = TrustHelper.Byte2Xml(unsigned, out error);
            Assert.Equal(0, stripped.GetElementsByTagName("Signature", DsigNs).Count);
            Assert.Equal("Текст", stripped.SelectSingleNode("message/body").InnerText);
            Assert.False(TrustHelper.XmlVerify(unsigned, out error));
            Assert.Null(TrustHelper.XmlSignature(unsigned, out error));

            // Changing the body after signing breaks the digest, and XmlSignature then returns
            // null as well.
            doc.SelectSingleNode("message/body").InnerText = "Другой текст";
            Assert.False(TrustHelper.XmlVerify(TrustHelper.Xml2Byte(doc, out error), out error));
            Assert.False(TrustHelper.XmlVerify(doc, out error));
            Assert.False(TrustHelper.XmlVerify(doc, out signers, out error));
            Assert.Null(TrustHelper.XmlSignature(TrustHelper.Xml2Byte(doc, out error), out error));

            Assert.False(TrustHelper.XmlVerify(Content, out error));
            Assert.NotEqual("", error);

            // A Signature that fails to load (an element it does not know), with the GOST method XmlSign writes.
            XmlDocument malformed = SignedXmlDocument();
            var signature = (XmlElement)malformed.GetElementsByTagName("Signature", DsigNs)[0];
            ((XmlElement)signature.GetElementsByTagName("SignatureMethod", DsigNs)[0]).SetAttribute("Algorithm", "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411");
            signature.AppendChild(malformed.CreateElement("Unknown", DsigNs));
            Assert.False(TrustHelper.XmlVerify(TrustHelper.Xml2Byte(malformed, out error), out error));
            Assert.Contains("Signature", error);
            Assert.False(TrustHelper.XmlVerify(malformed, out error));
            Assert.False(TrustHelper.XmlVerify(malformed, out signers, out error));
            Assert.Empty(signers.ListX509);
            Assert.Null(TrustHelper.Byte2Xml(Content, out error));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void T9_CanonicalizationTransformsAdjustSignedInfo()
        {
            var document = new XmlDocument();
            document.LoadXml("<root xmlns:p=\"urn:p\"><Signature xmlns=\"" + DsigNs + "\"><SignedInfo><DigestValue>AA</DigestValue></SignedInfo></Signature></root>");
            // The transform reads this static field, so it is set before LoadInput; namespace
            // declarations in scope of the matching SignedInfo, here xmlns:p, are added to the
            // output.
            MyXmlDsigC14NTransform.document = document;
            var signedInfo = new XmlDocument();
            signedInfo.LoadXml("<SignedInfo xmlns=\"" + DsigNs + "\"><DigestValue>AA</DigestValue></SignedInfo>");
            var c14n = new MyXmlDsigC14NTransform();
            c14n.LoadInput(signedInfo);
            Assert.Equal("<SignedInfo xmlns=\"" + DsigNs + "\" xmlns:p=\"urn:p\"><DigestValue>AA</DigestValue></SignedInfo>", Output(c14n));

            // A document without this SignedInfo (stale) adds nothing.
            document.LoadXml("<root xmlns:p=\"urn:p\"><Signature xmlns=\"" + DsigNs + "\"><SignedInfo><DigestValue>BB</DigestValue></SignedInfo></Signature></root>");
            signedInfo.LoadXml("<SignedInfo xmlns=\"" + DsigNs + "\"><DigestValue>AA</DigestValue></SignedInfo>");
            c14n = new MyXmlDsigC14NTransform();
            c14n.LoadInput(signedInfo);
            Assert.Equal("<SignedInfo xmlns=\"" + DsigNs + "\"><DigestValue>AA</DigestValue></SignedInfo>", Output(c14n));

            var exclusive = new MyXmlDsigExcC14NTransform();
            // The exclusive transform drops the xml:id attribute from its output.
            signedInfo.LoadXml("<SignedInfo xml:id=\"id1\"><DigestValue>AA</DigestValue></SignedInfo>");
            exclusive.LoadInput(signedInfo);
            Assert.Equal("<SignedInfo><DigestValue>AA</DigestValue></SignedInfo>", Output(exclusive));
        }

        private static string Output(Transform transform)
        {
            // Reads the canonical text the transform writes to its output stream.
            using (var reader = new StreamReader((Stream)transform.GetOutput(typeof(Stream))))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void H2_CadesChecksEmptySignaturesAndReportsMissingLibrary()
        {
            string error;
            int lastError;
            // Empty signatures are rejected before anything else is tried.
            Assert.Null(TrustHelper.CadesEnhanceApi(null, -1, out error));
            Assert.Equal("Подпись пуста ...", error);
            Assert.False(TrustHelper.CadesDisplayApi(null, new byte[0], false, IntPtr.Zero, out error));
            Assert.Equal("Подпись пуста ...", error);
            Assert.False(TrustHelper.CadesVerifyApi(CadesHelper.CADES_TYPE.CADES_BES, 0, null, null, false, out error, out lastError));
            Assert.Equal("Проверка CAdES: подпись пуста ...", error);

            byte[] message = Sign(false);
            // With a real signature each call gets as far as the CAdES library, and the failure is
            // reported with "cades" in the error.
            Assert.Null(TrustHelper.CadesSignApi(Certs.Signer, Content, false, out error));
            Assert.Contains("cades", error);
            Assert.Null(TrustHelper.CadesEnhanceApi(message, -1, out error));
            Assert.Contains("cades", error);
            Assert.False(TrustHelper.CadesVerifyApi(CadesHelper.CADES_TYPE.CADES_BES, 0, Content, message, true, out error, out lastError));
            Assert.Contains("cades", error);
            Assert.False(TrustHelper.CadesDisplayApi(null, message, false, IntPtr.Zero, out error));
            Assert.Contains("cades", error);
        }

        [Fact]
        public void H3_GostEncryptionRejectsOtherCertificates()
        {
            string error;
            // An RSA certificate is refused before any GOST operation, and a certificate loaded
            // from RawData alone has no private key.
            Assert.Null(TrustHelper.Encrypt(Content, Certs.Signer, Certs.Other, out error));
            Assert.Equal("Это не ГОСТ-овый сертификат.", error);
            Assert.Null(TrustHelper.Decrypt(Content, new X509Certificate2(Certs.Other.RawData), out error));
            Assert.Equal("Нет закрытого ключа.", error);
        }

        [Fact]
        public void H4_XmlSignRejectsDocumentsThatAreNotXml()
        {
            string error;
            // Content that is not XML gives an error, and the file overload creates no output
            // file.
            Assert.Null(TrustHelper.XmlSign(Content, Certs.Signer, "FCDR", out error));
            Assert.NotEqual("", error);
            string contentFile = Path.GetTempFileName();
            File.WriteAllBytes(contentFile, Content);
            TrustHelper.XmlSign(contentFile, contentFile + ".xml", Certs.Signer, "FCDR", out error);
            Assert.NotEqual("", error);
            Assert.False(File.Exists(contentFile + ".xml"));
            File.Delete(contentFile);

            // The RSA key cannot make the GOST signature: the error comes back, nothing is written.
            File.WriteAllText(contentFile, "<message><body>Текст</body></message>");
            TrustHelper.XmlSign(contentFile, contentFile + ".xml", Certs.Signer, "FCDR", out error);
            Assert.NotEqual("", error);
            Assert.False(File.Exists(contentFile + ".xml"));
            File.Delete(contentFile);
        }
    }
}
