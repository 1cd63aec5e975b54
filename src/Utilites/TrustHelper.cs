/*
 * Wraps certificate selection, CMS/PKCS #7 signing and encryption, XML-DSig signing and checking,
 * GOST key-agreement encryption, and native CAdES and CryptoAPI message calls (reached through
 * CadesHelper and CryptoApiHelper) behind static methods that take and return byte arrays. A
 * typical flow picks a certificate with GetCertificateX509, signs with one of the CAdES, PKCS or
 * XML methods, and checks the result with the matching verify method; PkcsSign, PkcsSignAdd,
 * PkcsDeSign and the byte-array XmlSign call a verify method themselves before returning. Most
 * methods catch their own exceptions, report text through an out error string and signal failure
 * with null or false, so callers must test the return value. The native paths copy managed buffers
 * into unmanaged memory, chain parameter structures by pointer, copy the native result back into a
 * managed array and release their allocations in finally. The only shared state is the two public
 * static server address fields.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows;
using System.Xml;
using CryptoPro.Sharpei;
using Valdeto.Mig.Model;

namespace Valdeto.Mig.Utilites
{
    /// <summary>
    /// The class holds no instance state. Each method builds its own handles and buffers and
    /// releases them before returning, so calls depend on one another only where one method calls
    /// another. For example, PkcsSign calls PkcsVerify, XmlSign calls XmlVerify, XmlSignature calls
    /// GetSignature, and CadesVerifyApi calls GetValueFromSubjectX509 and FileTimeToDateTime.
    /// </summary>
    public static class TrustHelper
    {
		#region параметры

		/// <summary>
		/// Адрес TSP-сервера.
		/// </summary>
		public static string _addressTSP = "http://trust.valdeto.example/TSP/tsp.srf";
		/// <summary>
		/// Адрес OCSP-сервера.
		/// </summary>
		public static string _addressOCSP = "http://trust.valdeto.example/OCSP/ocsp.srf";

		/// <summary>
		/// Тип CAdES.
		/// </summary>
		public enum Cades
		{
			/// <summary>
			/// CADES_BES.
			/// </summary>
			CadesBes = 0,
			/// <summary>
			/// CADES_X_LONG_TYPE_1.
			/// </summary>
			CadesXLongType1 = 1
		}

		/// <summary>
		/// Атрибуты для работы с сертификатом.
		/// </summary>
		public enum Subject
		{
			/// <summary>
			/// Общее имя (CN).
			/// </summary>
			CN,
			/// <summary>
			/// Организация (O).
			/// </summary>
			O,
			/// <summary>
			/// Населенный пункт (L).
			/// </summary>
			L,
			/// <summary>
			/// Регион (S).
			/// </summary>
			S,
			/// <summary>
			/// Страна (C).
			/// </summary>
			C,
			/// <summary>
			/// Адрес электронной почты (E).
			/// </summary>
			E,
			/// <summary>
			/// Должность (T).
			/// </summary>
			T,
			/// <summary>
			/// Подразделение (OU).
			/// </summary>
			OU,
			/// <summary>
			/// Адрес (STREET).
			/// </summary>
			STREET,
			/// <summary>
			/// ИНН.
			/// </summary>
			INN,
			/// <summary>
			/// ОГРН.
			/// </summary>
			OGRN,
			/// <summary>
			/// СНИЛС.
			/// </summary>
			SNILS
		}

		#endregion

		#region сертификат

		/// <summary>
        /// Получить открытый ключ.
        /// </summary>
        /// <param name="_title">Заголовок выбора сертификата.</param>
        /// <returns>Открытый ключ.</returns>
        public static X509Certificate2 GetCertificateX509(string _title)
        {
      		// The result stays null on each failure path: no matching certificate, a dialog closed
      		// without a single choice, no private key, or a store error. Each case shows a message
      		// box first, so this method must run where a UI can be displayed.
      		X509Certificate2 clientX509 = null;
			X509Certificate2Collection cers = null;
			X509Certificate2Collection scollection = null;

			// The store is the current user's personal store. OpenExistingOnly makes Open throw a
			// CryptographicException instead of creating a missing store, and that exception lands
			// in the catch below.
			X509Store Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
	        try
	        {
	            Store.Open(OpenFlags.OpenExistingOnly);
				// Only certificates whose issuer name contains the fixed string are offered.
				// validOnly = true also drops certificates that fail the platform's validity
				// checks, so a certificate can be in the store yet missing from the dialog.
				cers = Store.Certificates.Find(X509FindType.FindByIssuerName, "ЦУС ПАРТАД", true);
				if (cers.Count > 0)
				{
					// SingleSelection lets the user pick at most one certificate. Cancelling
					// returns an empty collection, which takes the "not selected" branch below.
					scollection = X509Certificate2UI.SelectFromCollection(cers, "Выбор цифрового сертификата", _title, X509SelectionFlag.SingleSelection);

					if (scollection.Count == 1)
					{
						clientX509 = scollection[0];
						// Reading PrivateKey, rather than HasPrivateKey, requires the key to be
						// obtainable now. A null result rejects the certificate, and a failure to
						// open the key throws into the catch below.
						if (clientX509.PrivateKey == null)
						{
							MessageBox.Show("Нет секретного ключа, соответствующего искомому сертификату ...");
							clientX509 = null;
						}
					}
					else
					{
						MessageBox.Show("Сертификат не выбран ...");
						clientX509 = null;
					}
				}
				else
				{
					MessageBox.Show("Сертификат не найден ...");
					clientX509 = null;
				}
	        }
	        catch (CryptographicException c)
	        {
				MessageBox.Show(c.Message);
				clientX509 = null;
	        }
	        finally
	        {
	            Store.Close();
	        }

			return clientX509;
		}

		/// <summary>
		/// Получить значение из поля данные сертификата.
		/// </summary>
		/// <param name="subject">Поле Subject сертификата.</param>
		/// <param name="parameter">Необходимый атрибут.</param>
		/// <returns>Значение искомого атрибута.</returns>
		public static string GetValueFromSubjectX509(string subject, Subject parameter)
		{
			// Parses a distinguished name such as "CN=Test User, O=Example, C=RU" by splitting on
			// the exact two-character separator ", " and then on "=". The first pair whose trimmed
			// key matches wins, so Subject.O returns "Example" for that input. A null or empty
			// subject, or a key that never appears, returns an empty string.
			if (subject == null || subject == string.Empty)
			{
				return "";
			}

			string[] allParam = subject.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var oneParam in allParam)
			{
				string[] value = oneParam.Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
				// parameter.ToString() yields the member name (CN, OU, INN and so on). Equals here
				// is ordinal and case-sensitive, so a key written as "cn" or in numeric OID form
				// is not matched.
				if (value[0].Trim().Equals(parameter.ToString()))
				{
					return value[1].Trim();
				}
			}

			return "";
		}

		/// <summary>
		/// Преобразование времени файла в формат типа DateTime.
		/// </summary>
		/// <param name="ft">Время файла.</param>
		/// <returns>Время в формате DateTime.</returns>
		public static DateTime FileTimeToDateTime(ApiHelper.FILETIME ft)
		{
			// The low half is cast to uint before widening so that a value such as 0x80000000 is
			// not sign-extended, which would set bits 32 to 63. Example: high = 1 and low =
			// 0x80000000 combine to 0x180000000, which is 6442450944 hundred-nanosecond ticks.
			uint lo = (uint)ft.dwLowDateTime;
			// FromFileTime converts the tick count to local time. The UTC variant below uses the
			// same arithmetic without the time-zone shift.
			return DateTime.FromFileTime(((long)ft.dwHighDateTime << 32) | lo);
		}

		/// <summary>
		/// Преобразование времени файла в формат типа DateTime.
		/// </summary>
		/// <param name="ft">Время файла.</param>
		/// <returns>Время в формате DateTime.</returns>
		public static DateTime FileTimeToDateTimeUtc(ApiHelper.FILETIME ft)
		{
			uint lo = (uint)ft.dwLowDateTime;
			// Same combination as FileTimeToDateTime; FromFileTimeUtc returns a value of
			// DateTimeKind.Utc with no local conversion.
			return DateTime.FromFileTimeUtc(((long)ft.dwHighDateTime << 32) | lo);
		}

		#endregion

		#region CAdES

		/// <summary>
		/// Функция подписи сообщения с использованием CAdES (BES и T).
		/// </summary>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="pbContent">Подписываемые данные.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="true" /> - отсоединенный тип.
		/// <see langword="false" /> - присоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>CAdES BES подпись.</returns>
		public static byte[] CadesSignApi(X509Certificate2 clientX509, byte[] pbContent, bool detach, out string error)
		{
			// Signs pbContent in a single CadesSignMessage call. The content is copied to
			// unmanaged memory, and a CRYPT_SIGN_MESSAGE_PARA naming the certificate and the hash
			// OID is marshalled into its own block. Only that block is linked into
			// CADES_SIGN_MESSAGE_PARA; pCadesSignPara is left zero, so no CAdES-specific
			// parameters are supplied (compare CadesSignBesApi). The result is null whenever error
			// text was produced inside the try.
			int cbContent = 0;

			IntPtr[] rgbToBeSigned = null;
			int[] rgcbToBeSigned = null;

			CryptoApiHelper.CRYPT_SIGN_MESSAGE_PARA SignPara = new CryptoApiHelper.CRYPT_SIGN_MESSAGE_PARA();
			byte[] data = null;

			CadesHelper.CADES_SIGN_MESSAGE_PARA CadesSignMessagePara = new CadesHelper.CADES_SIGN_MESSAGE_PARA();
			IntPtr pvEncodedCadesBlob = IntPtr.Zero;
			IntPtr pSignMessagePara = IntPtr.Zero;
			CryptoApiHelper.CRYPTOAPI_BLOB EncodedCadesBlob = new CryptoApiHelper.CRYPTOAPI_BLOB();
			GCHandle handle = new GCHandle();
			
			error = string.Empty;

			try
			{
				// A null pbContent throws here. The catch turns that into error text and a null
				// result.
				cbContent = pbContent.Length;

				// The native call takes parallel arrays of content pointers and lengths. One entry
				// in each means the content is signed as a single block of cbContent bytes.
				rgbToBeSigned = new IntPtr[1];
				rgbToBeSigned[0] = Marshal.AllocHGlobal(pbContent.Length);
				Marshal.Copy(pbContent, 0, rgbToBeSigned[0], pbContent.Length);
				rgcbToBeSigned = new int[1];
				rgcbToBeSigned[0] = cbContent;

				// cbSize comes from the managed layout. pSigningCert and the cMsgCert/rgpMsgCert
				// pair both refer to the certificate context, the latter so that one certificate
				// is embedded in the message. Fields not set here keep the zero values of the new
				// structure.
				SignPara.cbSize = Marshal.SizeOf(SignPara);
				SignPara.dwMsgEncodingType = CryptoApiHelper.MY_ENCODING_TYPE;
				SignPara.pSigningCert = clientX509.Handle;
				SignPara.HashAlgorithm.pszObjId = CryptoApiHelper.szOID_CP_GOST_R3411;
				SignPara.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
				SignPara.HashAlgorithm.Parameters.cbData = 0;
				SignPara.pvHashAuxInfo = IntPtr.Zero;
				SignPara.cMsgCert = 1;
				// rgpMsgCert points at the pinned value, so the pin must stay in place until
				// CadesSignMessage returns. It is freed in finally.
				handle = GCHandle.Alloc(clientX509.Handle, GCHandleType.Pinned);
				SignPara.rgpMsgCert = handle.AddrOfPinnedObject();

				CadesSignMessagePara.dwSize = (uint)Marshal.SizeOf(CadesSignMessagePara);
				// StructureToPtr copies the field values at the moment of the call. All SignPara
				// fields must therefore be set before this line; later changes would not reach the
				// native call.
				pSignMessagePara = Marshal.AllocHGlobal(Marshal.SizeOf(SignPara));
				Marshal.StructureToPtr(SignPara, pSignMessagePara, false);
				CadesSignMessagePara.pSignMessagePara = pSignMessagePara;

				pvEncodedCadesBlob = IntPtr.Zero;
				// On success the library returns, through pvEncodedCadesBlob, the address of a
				// CRYPTOAPI_BLOB it allocated. That blob must go back through CadesFreeBlob in
				// finally, not through Marshal.FreeHGlobal. detach = true asks for a signature
				// without embedded content.
				if (!CadesHelper.CadesSignMessage(ref CadesSignMessagePara, detach, 1, rgbToBeSigned, rgcbToBeSigned, out pvEncodedCadesBlob))
				{
					// The native error code is read right after the failing call, before another
					// call can overwrite it. It is wrapped as the inner exception so the catch can
					// append the system text for that code.
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CadesSignMessage() failed", new Win32Exception(win32Error));
				}

				// The blob header is copied first, then cbData bytes from its pbData pointer into
				// a managed array. data stays null if any step before this throws, and callers use
				// that null to detect failure.
				EncodedCadesBlob = (CryptoApiHelper.CRYPTOAPI_BLOB)Marshal.PtrToStructure(pvEncodedCadesBlob, typeof(CryptoApiHelper.CRYPTOAPI_BLOB));
				data = new byte[EncodedCadesBlob.cbData];
				Marshal.Copy(EncodedCadesBlob.pbData, data, 0, EncodedCadesBlob.cbData);
			}
			catch (Exception c)
			{
				// Error text takes the form "message" or "message --> inner message". The inner
				// part is the Win32Exception description of the native code.
				if (c.InnerException == null)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
				}
				else
				{
					error = CommonHelper.AddNewLine(error) + c.Message + " --> " + c.InnerException.Message;
				}
			}
			finally
			{
				// Cleanup releases the pin, the content block and the parameter block when each
				// was allocated, then hands the native result blob to CadesFreeBlob. A
				// CadesFreeBlob failure is added to error, but data already copied is still
				// returned.
				if (handle.IsAllocated)
				{
					handle.Free();
				}
				if (rgbToBeSigned != null && rgbToBeSigned[0] != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(rgbToBeSigned[0]);
				}
				if (IntPtr.Zero != pSignMessagePara)
				{
					Marshal.FreeHGlobal(pSignMessagePara);
				}
				if (pvEncodedCadesBlob != IntPtr.Zero && !CadesHelper.CadesFreeBlob(pvEncodedCadesBlob))
				{
					error = CommonHelper.AddNewLine(error) + "CadesFreeBlob() failed";
				}
				MemoryManagement.FlushMemory();
			}

			return data;
		}

		/// <summary>
		/// Функция подписи сообщения с использованием CAdES BES.
		/// </summary>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="pbContent">Подписываемые данные.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="true" /> - отсоединенный тип.
		/// <see langword="false" /> - присоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>CAdES BES подпись.</returns>
		public static byte[] CadesSignBesApi(X509Certificate2 clientX509, byte[] pbContent, bool detach, out string error)
		{
			// Same flow as CadesSignApi, with one addition: a CADES_SIGN_PARA carrying dwCadesType
			// = 1 is marshalled and linked through pCadesSignPara, so the CAdES type is passed
			// explicitly to CadesSignMessage.
			int cbContent = 0;

			IntPtr[] rgbToBeSigned = null;
			int[] rgcbToBeSigned = null;

			CryptoApiHelper.CRYPT_SIGN_MESSAGE_PARA SignPara = new CryptoApiHelper.CRYPT_SIGN_MESSAGE_PARA();
			byte[] data = null;

			CadesHelper.CADES_SIGN_PARA CadesSignPara = new CadesHelper.CADES_SIGN_PARA();
			CadesHelper.CADES_SIGN_MESSAGE_PARA CadesSignMessagePara = new CadesHelper.CADES_SIGN_MESSAGE_PARA();
			IntPtr pvEncodedCadesBlob = IntPtr.Zero;
			IntPtr pSignMessagePara = IntPtr.Zero;
			IntPtr pCadesSignPara = IntPtr.Zero;
			CryptoApiHelper.CRYPTOAPI_BLOB EncodedCadesBlob = new CryptoApiHelper.CRYPTOAPI_BLOB();
			GCHandle handle = new GCHandle();

			error = string.Empty;

			try
			{
				// A null pbContent throws here and ends as error text with a null result, as in
				// CadesSignApi.
				cbContent = pbContent.Length;

				rgbToBeSigned = new IntPtr[1];
				rgbToBeSigned[0] = Marshal.AllocHGlobal(pbContent.Length);
				Marshal.Copy(pbContent, 0, rgbToBeSigned[0], pbContent.Length);
				rgcbToBeSigned = new int[1];
				rgcbToBeSigned[0] = cbContent;

				// The signer certificate context serves both as the signing certificate and as the
				// single embedded certificate. The hash OID is the same constant used by every
				// signing method in this class.
				SignPara.cbSize = Marshal.SizeOf(SignPara);
				SignPara.dwMsgEncodingType = CryptoApiHelper.MY_ENCODING_TYPE;
				SignPara.pSigningCert = clientX509.Handle;
				SignPara.HashAlgorithm.pszObjId = CryptoApiHelper.szOID_CP_GOST_R3411;
				SignPara.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
				SignPara.HashAlgorithm.Parameters.cbData = 0;
				SignPara.pvHashAuxInfo = IntPtr.Zero;
				SignPara.cMsgCert = 1;
				handle = GCHandle.Alloc(clientX509.Handle, GCHandleType.Pinned);
				SignPara.rgpMsgCert = handle.AddrOfPinnedObject();
				
				// Size fields are taken from Marshal.SizeOf of the managed declarations. The
				// CadesHelper structures must match the native layout for the library to read them
				// correctly.
				CadesSignPara.dwSize = (uint)Marshal.SizeOf(CadesSignPara);
				CadesSignPara.dwCadesType = 1;

				CadesSignMessagePara.dwSize = (uint)Marshal.SizeOf(CadesSignMessagePara);
				// Each nested structure gets its own unmanaged block. The pointers stored in
				// CadesSignMessagePara are valid only until finally frees those blocks, after the
				// native call has returned.
				pSignMessagePara = Marshal.AllocHGlobal(Marshal.SizeOf(SignPara));
				Marshal.StructureToPtr(SignPara, pSignMessagePara, false);
				CadesSignMessagePara.pSignMessagePara = pSignMessagePara;
				// CadesSignPara is fully filled before it is copied. The copy, not the managed
				// variable, is what the native call reads.
				pCadesSignPara = Marshal.AllocHGlobal(Marshal.SizeOf(CadesSignPara));
				Marshal.StructureToPtr(CadesSignPara, pCadesSignPara, false);
				CadesSignMessagePara.pCadesSignPara = pCadesSignPara;

				pvEncodedCadesBlob = IntPtr.Zero;
				MemoryManagement.FlushMemory();
				// The call works on copies: the content block, the marshalled SignPara and the
				// marshalled CadesSignPara. None of the managed arrays are read by native code.
				if (!CadesHelper.CadesSignMessage(ref CadesSignMessagePara, detach, 1, rgbToBeSigned, rgcbToBeSigned, out pvEncodedCadesBlob))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CadesSignMessage() failed", new Win32Exception(win32Error));
				}
				MemoryManagement.FlushMemory();

				// The result is copied out of the library-owned blob before finally releases it.
				// The returned array is therefore independent of native memory.
				EncodedCadesBlob = (CryptoApiHelper.CRYPTOAPI_BLOB)Marshal.PtrToStructure(pvEncodedCadesBlob, typeof(CryptoApiHelper.CRYPTOAPI_BLOB));
				data = new byte[EncodedCadesBlob.cbData];
				Marshal.Copy(EncodedCadesBlob.pbData, data, 0, EncodedCadesBlob.cbData);
			}
			catch (Exception c)
			{
				if (c.InnerException == null)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
				}
				else
				{
					error = CommonHelper.AddNewLine(error) + c.Message + " --> " + c.InnerException.Message;
				}
			}
			finally
			{
				MemoryManagement.FlushMemory();
				CadesSignMessagePara = new CadesHelper.CADES_SIGN_MESSAGE_PARA();
				if (handle.IsAllocated)
				{
					handle.Free();
				}
				// Unmanaged blocks are freed only when they were allocated, so an exception at any
				// earlier step leaves nothing freed twice.
				if (rgbToBeSigned != null && rgbToBeSigned[0] != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(rgbToBeSigned[0]);
				}
				if (pSignMessagePara != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSignMessagePara);
				}
				if (pCadesSignPara != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pCadesSignPara);
				}
				MemoryManagement.FlushMemory();
				// The native blob is released last. Its failure is reported in error even though
				// data may already hold a signature.
				if (pvEncodedCadesBlob != IntPtr.Zero && !CadesHelper.CadesFreeBlob(pvEncodedCadesBlob))
				{
					error = CommonHelper.AddNewLine(error) + "CadesFreeBlob() failed";
				}
				MemoryManagement.FlushMemory();
			}

			return data;
		}

		/// <summary>
		/// Функция подписи сообщения с использованием CAdES (BES и X Long Type 1).
		/// </summary>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="pbContent">Подписываемые данные.</param>
		/// <param name="cadesType">Тип подписи CAdES.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="true" /> - отсоединенный тип.
		/// <see langword="false" /> - присоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>CAdES подпись.</returns>
		public static byte[] CadesSignCpp(X509Certificate2 clientX509, byte[] pbContent, CadesHelper.CADES_TYPE cadesType, bool detach, out string error)
        {
            // Produces a CAdES signature with the low-level message API. It builds the signer's
            // certificate chain, opens a provider context on the signer's key container, encodes
            // with CadesMsgOpenToEncode and CryptMsgUpdate, and reads back CMSG_CONTENT_PARAM. For
            // CADES_X_LONG_TYPE_1 it decodes that result again, calls CadesMsgEnhanceSignature on
            // signer 0, and returns the re-encoded message. Any other cadesType returns the first
            // encoding, and failures return null.
            const uint CMSG_ENCODED_MESSAGE = 29;

            byte[] data = null;
            byte[] valid = null;

            CryptoApiHelper.CERT_CONTEXT[] pCerts = null;
            CryptoApiHelper.CRYPTOAPI_BLOB[] pPartialCerts;
            X509ChainElement[] certificateChain = null;
            X509Certificate2[] chainCerts = null;

            ICspAsymmetricAlgorithm prKey = null;

            CryptoApiHelper.CMSG_SIGNER_ENCODE_INFO csignerInfo;
            CryptoApiHelper.CMSG_SIGNED_ENCODE_INFO signedInfo = new CryptoApiHelper.CMSG_SIGNED_ENCODE_INFO();
            CadesHelper.CADES_ENCODE_INFO encodeInfo = new CadesHelper.CADES_ENCODE_INFO();
			GCHandle handle = new GCHandle();
			IntPtr hMsg = IntPtr.Zero;
			IntPtr hCryptProv = IntPtr.Zero;
            IntPtr pbEncoded = IntPtr.Zero;
            IntPtr pSignerEncodeInfo = IntPtr.Zero;
            IntPtr pSignedInfo = IntPtr.Zero;
            IntPtr pEncodeInfo = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
			IntPtr pDataCadesEnhanced = IntPtr.Zero;
			uint size = 0;
			uint flags = 0;
			int lastError = 0;
			error = string.Empty;
			try
			{
                // Build fills ChainElements even when it returns false for a chain that does not
                // validate; only the elements are used here. Element 0 is the end-entity
                // certificate, which is why index 0 supplies the private key and signer info
                // below.
                X509Chain chain = new X509Chain();
                chain.Build(clientX509);
                certificateChain = new X509ChainElement[chain.ChainElements.Count];
                chain.ChainElements.CopyTo(certificateChain, 0);
                chainCerts = new X509Certificate2[certificateChain.Length];
                for (int i = 0; i < certificateChain.Length; i++)
                {
                    chainCerts[i] = certificateChain[i].Certificate;
                }

                pCerts = new CryptoApiHelper.CERT_CONTEXT[chainCerts.Length];
                for (int i = 0; i < chainCerts.Length; i++)
                {
                    // X509Certificate2.Handle is a pointer to the native CERT_CONTEXT. Reading it
                    // gives pCertInfo and the pbCertEncoded/cbCertEncoded pair, which point into
                    // memory owned by those certificate objects. chainCerts must therefore remain
                    // reachable until encoding is finished.
                    pCerts[i] = (CryptoApiHelper.CERT_CONTEXT)Marshal.PtrToStructure(chainCerts[i].Handle, typeof(CryptoApiHelper.CERT_CONTEXT));
                }

                pPartialCerts = new CryptoApiHelper.CRYPTOAPI_BLOB[pCerts.Length];
                for (int i = 0; i < pCerts.Length; i++)
                {
                    // Each blob reuses the certificate's own encoded bytes rather than a copy.
                    // Together they become the certificates embedded in the signed message through
                    // cCertEncoded and rgCertEncoded.
                    pPartialCerts[i].cbData = pCerts[i].cbCertEncoded;
                    pPartialCerts[i].pbData = pCerts[i].pbCertEncoded;
                }

				// Only a key exposing ICspAsymmetricAlgorithm carries the container name, provider
				// name and provider type that CryptAcquireContext needs. A key of another kind is
				// rejected here with a CryptographicException.
				prKey = chainCerts[0].PrivateKey as ICspAsymmetricAlgorithm;
				if (prKey == null)
				{
					throw new CryptographicException("Private key dosn't support ICspAsymmetricAlgorithm interface");
				}
				// The acquired context is handed to the signer info below. finally releases it
				// with CryptReleaseContext.
				if (!CryptoApiHelper.CryptAcquireContext(ref hCryptProv, prKey.CspKeyContainerInfo.KeyContainerName, prKey.CspKeyContainerInfo.ProviderName, prKey.CspKeyContainerInfo.ProviderType, 0))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptAcquireContext() failed", new Win32Exception(win32Error));
				}
				// CMSG_DETACHED_FLAG leaves the content out of the encoded message. The same flags
				// value is reused when the result is reopened for the X Long Type 1 step.
				if (detach)
				{
				    flags |= CryptoApiHelper.CMSG_DETACHED_FLAG;
				}

				// One signer is described by the certificate info of chain element 0, the acquired
				// provider, the key number from the CSP container info, and the hash OID. All
				// other fields stay zero.
				csignerInfo = new CryptoApiHelper.CMSG_SIGNER_ENCODE_INFO();
				csignerInfo.cbSize = Marshal.SizeOf(csignerInfo);
				csignerInfo.pCertInfo = pCerts[0].pCertInfo;
				csignerInfo.hCryptProv = hCryptProv;
				csignerInfo.dwKeySpec = (int)prKey.CspKeyContainerInfo.KeyNumber;
				csignerInfo.HashAlgorithm.pszObjId = CryptoApiHelper.szOID_CP_GOST_R3411;

				signedInfo = new CryptoApiHelper.CMSG_SIGNED_ENCODE_INFO();
				signedInfo.cbSize = Marshal.SizeOf(signedInfo);
				signedInfo.cSigners = 1;
			    pSignerEncodeInfo = Marshal.AllocHGlobal(Marshal.SizeOf(csignerInfo));
				Marshal.StructureToPtr(csignerInfo, pSignerEncodeInfo, false);
				signedInfo.rgSigners = pSignerEncodeInfo;
				signedInfo.cCertEncoded = pPartialCerts.Length;
				// The blobs are laid out back to back in one unmanaged block, each at pData + i *
				// SizeOf(blob). If SizeOf returns 16, three chain certificates sit at offsets 0,
				// 16 and 32.
				pData = Marshal.AllocHGlobal(Marshal.SizeOf(pPartialCerts[0]) * pPartialCerts.Length);
				for (int i = 0; i < pPartialCerts.Length; i++)
				{
					Marshal.StructureToPtr(pPartialCerts[i], new IntPtr(pData.ToInt64() + (Marshal.SizeOf(pPartialCerts[i]) * i)), false);
				}
				signedInfo.rgCertEncoded = pData;

				encodeInfo = new CadesHelper.CADES_ENCODE_INFO();
				encodeInfo.dwSize = (uint)Marshal.SizeOf(encodeInfo);
				// The structures are chained by pointer: CADES_ENCODE_INFO points to
				// CMSG_SIGNED_ENCODE_INFO, which points to the signer block and the certificate
				// blobs. Each structure is marshalled only after the fields it points to are set,
				// because StructureToPtr copies values at the time of the call.
				pSignedInfo = Marshal.AllocHGlobal(Marshal.SizeOf(signedInfo));
				Marshal.StructureToPtr(signedInfo, pSignedInfo, false);
				encodeInfo.pSignedEncodeInfo = pSignedInfo;
				pEncodeInfo = Marshal.AllocHGlobal(Marshal.SizeOf(encodeInfo));
				Marshal.StructureToPtr(encodeInfo, pEncodeInfo, false);

				// A zero handle means the encoder could not be opened. Otherwise hMsg belongs to
				// this method and is closed either explicitly below or in finally.
				hMsg = CadesHelper.CadesMsgOpenToEncode(CryptoApiHelper.MY_ENCODING_TYPE, flags, pEncodeInfo, 0, IntPtr.Zero);
				if (hMsg == IntPtr.Zero)
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CadesMsgOpenToEncode() failed", new Win32Exception(win32Error));
				}
				// The whole content goes in one update with fFinal = true, which completes the
				// signed message. Large inputs are not streamed in parts.
				if (!CryptoApiHelper.CryptMsgUpdate(hMsg, pbContent, (uint)pbContent.Length, true))
				{
					lastError = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgUpdate() failed", new Win32Exception(lastError));
				}
				// This is the usual two-call pattern. The first CryptMsgGetParam, with a null
				// buffer, only reports the required size in size; the second fills a pinned
				// managed array of exactly that size.
				if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CryptoApiHelper.CMSG_CONTENT_PARAM, 0, IntPtr.Zero, ref size))
				{
					lastError = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgGetParam() failed", new Win32Exception(lastError));
				}
				// The buffer is pinned so that its address can be passed to native code. The pin
				// is released before the handle variable is reused in the X Long step, or in
				// finally.
				handle = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
				pDataCadesEnhanced = handle.AddrOfPinnedObject();
				if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CryptoApiHelper.CMSG_CONTENT_PARAM, 0, pDataCadesEnhanced, ref size))
				{
					lastError = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgGetParam() failed", new Win32Exception(lastError));
				}

				// hMsg is closed and zeroed as soon as the content has been read, so finally does
				// not close it again. The same pattern repeats for the decode handle below.
				if (!CryptoApiHelper.CryptMsgClose(hMsg))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgClose() failed", new Win32Exception(win32Error));
				}
				hMsg = IntPtr.Zero;
				data = new byte[size];
				Marshal.Copy(pDataCadesEnhanced, data, 0, (int)size);

				if (cadesType == CadesHelper.CADES_TYPE.CADES_X_LONG_TYPE_1)
				{
					// For X Long Type 1 the fresh encoding is fed back into a decoder opened with
					// the same flags. CadesMsgEnhanceSignature then works on signer index 0 with a
					// null parameter pointer.
					hMsg = CryptoApiHelper.CryptMsgOpenToDecode(CryptoApiHelper.MY_ENCODING_TYPE, flags, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
					if (hMsg == IntPtr.Zero)
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CryptMsgOpenToDecode() failed", new Win32Exception(win32Error));
					}
					if (!CryptoApiHelper.CryptMsgUpdate(hMsg, data, (uint)data.Length, true))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CryptMsgUpdate() failed", new Win32Exception(win32Error));
					}
					if (!CadesHelper.CadesMsgEnhanceSignature(hMsg, 0, IntPtr.Zero))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CadesMsgEnhanceSignature() failed", new Win32Exception(win32Error));
					}
					size = 0;
					// size is reset before the size query for the enhanced message, which is read
					// with CMSG_ENCODED_MESSAGE instead of CMSG_CONTENT_PARAM.
					if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref size))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CryptMsgGetParam() failed", new Win32Exception(win32Error));
					}
					// The first encoding's pinned buffer is released before the handle variable is
					// reused. data already holds a managed copy of that encoding.
					handle.Free();
					handle = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
					pbEncoded = handle.AddrOfPinnedObject();
					if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, pbEncoded, ref size))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CryptMsgGetParam() failed", new Win32Exception(win32Error));
					}
					if (!CryptoApiHelper.CryptMsgClose(hMsg))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CryptMsgClose() failed", new Win32Exception(win32Error));
					}
					hMsg = IntPtr.Zero;
					valid = new byte[size];
					Marshal.Copy(pbEncoded, valid, 0, (int)size);
				}
			}
			catch (Exception c)
			{
				// This catch builds the text itself rather than through AddNewLine and inserts
				// lastError in parentheses. lastError is set only by the CryptMsgUpdate and
				// CMSG_CONTENT_PARAM failures of the encoding stage; other failures show (0) while
				// their own code appears in the inner exception text.
				if (error != string.Empty)
				{
					error = error + Environment.NewLine;
				}
				if (c.InnerException == null)
				{
					error = error + c.Message;
				}
				else
				{
					error = error + c.Message + "(" + lastError.ToString() + ") --> " + c.InnerException.Message;
				}
			}
			finally
			{
				// finally releases the pinned buffer, the provider context, any message handle
				// still open, and the four unmanaged parameter blocks. Handles already closed on
				// the success path were zeroed and are skipped.
				if (handle.IsAllocated)
				{
					handle.Free();
				}
				if (!hCryptProv.Equals(IntPtr.Zero))
				{
					CryptoApiHelper.CryptReleaseContext(hCryptProv, 0);
				}
				if (!hMsg.Equals(IntPtr.Zero))
				{
					CryptoApiHelper.CryptMsgClose(hMsg);
				}
				if (pSignerEncodeInfo != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSignerEncodeInfo);
				}
				if (pData != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pData);
				}
				if (pSignedInfo != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSignedInfo);
				}
				if (pEncodeInfo != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pEncodeInfo);
				}
			}

			// The enhanced message is returned only for CADES_X_LONG_TYPE_1. Other types get the
			// plain encoding, or null if encoding failed.
			if (cadesType == CadesHelper.CADES_TYPE.CADES_X_LONG_TYPE_1)
			{
				return valid;
			}
			return data;
		}

		/// <summary>
		/// Cofunction the message signature using the CAdES BES.
		/// </summary>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="pbContent">The data to be signed.</param>
		/// <param name="pbMessage">Message signature M1.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="true" /> - отсоединенный тип.
		/// <see langword="false" /> - присоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>CAdES BES подпись.</returns>
		public static byte[] CadesCoSignBesApi(X509Certificate2 clientX509, byte[] pbContent, byte[] pbMessage, bool detach, out string error)
		{
            // Adds a further signer to an existing CAdES message. The old message is loaded into a
            // decode handle, together with the content when detach is true.
            // CadesMsgAddEnhancedSignature then appends a signer built from the caller's
            // certificate and a CADES_SIGN_PARA with dwCadesType = 1, and the full message is read
            // back as CMSG_ENCODED_MESSAGE. Only the first chain element's certificate info and
            // key feed the new signer.
            const uint CMSG_ENCODED_MESSAGE = 29;

            CryptoApiHelper.CERT_CONTEXT[] pCerts = null;
            CryptoApiHelper.CRYPTOAPI_BLOB[] pPartialCerts;
            X509ChainElement[] certificateChain = null;
            X509Certificate2[] chainCerts = null;

            ICspAsymmetricAlgorithm prKey = null;

			CryptoApiHelper.CMSG_SIGNER_ENCODE_INFO csignerInfo;
			CadesHelper.CADES_SIGN_PARA signPara = new CadesHelper.CADES_SIGN_PARA();
			CadesHelper.CADES_COSIGN_PARA cosignMessagePara = new CadesHelper.CADES_COSIGN_PARA();
			GCHandle handle = new GCHandle();

			IntPtr hMsg = IntPtr.Zero;
			IntPtr hCryptProv = IntPtr.Zero;
			IntPtr pEncodedMessage = IntPtr.Zero;
			IntPtr pSigner = IntPtr.Zero;
			IntPtr pSignPara = IntPtr.Zero;

			byte[] message = null;

			uint size = 0;
			uint flags = 0;

			error = string.Empty;

			try
			{
                // The chain is built exactly as in CadesSignCpp, and element 0 supplies the
                // certificate info and key container.
                X509Chain chain = new X509Chain();
                chain.Build(clientX509);
                certificateChain = new X509ChainElement[chain.ChainElements.Count];
                chain.ChainElements.CopyTo(certificateChain, 0);
                chainCerts = new X509Certificate2[certificateChain.Length];
                for (int i = 0; i < certificateChain.Length; i++)
                {
                    chainCerts[i] = certificateChain[i].Certificate;
                }

                pCerts = new CryptoApiHelper.CERT_CONTEXT[chainCerts.Length];
                for (int i = 0; i < chainCerts.Length; i++)
                {
                    pCerts[i] = (CryptoApiHelper.CERT_CONTEXT)Marshal.PtrToStructure(chainCerts[i].Handle, typeof(CryptoApiHelper.CERT_CONTEXT));
                }

                pPartialCerts = new CryptoApiHelper.CRYPTOAPI_BLOB[pCerts.Length];
                for (int i = 0; i < pCerts.Length; i++)
                {
                    pPartialCerts[i].cbData = pCerts[i].cbCertEncoded;
                    pPartialCerts[i].pbData = pCerts[i].pbCertEncoded;
                }

				prKey = chainCerts[0].PrivateKey as ICspAsymmetricAlgorithm;
				if (prKey == null)
				{
					throw new CryptographicException("Private key dosn't support ICspAsymmetricAlgorithm interface");
				}
				if (!CryptoApiHelper.CryptAcquireContext(ref hCryptProv, prKey.CspKeyContainerInfo.KeyContainerName, prKey.CspKeyContainerInfo.ProviderName, prKey.CspKeyContainerInfo.ProviderType, 0))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptAcquireContext() failed", new Win32Exception(win32Error));
				}
				if (detach)
				{
				    flags |= CryptoApiHelper.CMSG_DETACHED_FLAG;
				}
				// The decoder is opened with the detached flag when detach is true, matching how
				// the earlier message was produced.
				hMsg = CryptoApiHelper.CryptMsgOpenToDecode(CryptoApiHelper.MY_ENCODING_TYPE, flags, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
				if (hMsg == IntPtr.Zero)
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgOpenToDecode() failed", new Win32Exception(win32Error));
				}
				// The first update feeds the existing signature. For detached messages the second
				// update supplies the original content, which the native code hashes for the new
				// signer.
				if (!CryptoApiHelper.CryptMsgUpdate(hMsg, pbMessage, (uint)pbMessage.Length, true))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgUpdate() failed", new Win32Exception(win32Error));
				}
				if (detach)
				{
					if (!CryptoApiHelper.CryptMsgUpdate(hMsg, pbContent, (uint)pbContent.Length, true))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CryptMsgUpdate() failed", new Win32Exception(win32Error));
					}
				}
				// The signer description uses the same fields as in CadesSignCpp: the certificate
				// info of the end-entity certificate, the acquired provider, its key number and
				// the hash OID.
				csignerInfo = new CryptoApiHelper.CMSG_SIGNER_ENCODE_INFO();
				csignerInfo.cbSize = Marshal.SizeOf(csignerInfo);
				csignerInfo.pCertInfo = pCerts[0].pCertInfo;
				csignerInfo.hCryptProv = hCryptProv;
				csignerInfo.dwKeySpec = (int)prKey.CspKeyContainerInfo.KeyNumber;
				csignerInfo.HashAlgorithm.pszObjId = CryptoApiHelper.szOID_CP_GOST_R3411;
				
				signPara = new CadesHelper.CADES_SIGN_PARA();
				signPara.dwSize = (uint)Marshal.SizeOf(signPara);
				// No signer certificate handle is placed in CADES_SIGN_PARA here. The new signer
				// is identified only through csignerInfo.pCertInfo, unlike the two
				// CadesCoSignBesCpp variants.
				signPara.dwCadesType = 1;
				cosignMessagePara = new CadesHelper.CADES_COSIGN_PARA();
				cosignMessagePara.dwSize = (uint)Marshal.SizeOf(cosignMessagePara);
				// Both parameter blocks are copied to unmanaged memory and referenced from
				// cosignMessagePara. They must stay allocated until CadesMsgAddEnhancedSignature
				// returns, and finally frees them.
				pSigner = Marshal.AllocHGlobal(Marshal.SizeOf(csignerInfo));
				Marshal.StructureToPtr(csignerInfo, pSigner, false);
				cosignMessagePara.pSigner = pSigner;
				pSignPara = Marshal.AllocHGlobal(Marshal.SizeOf(signPara));
				Marshal.StructureToPtr(signPara, pSignPara, false);
				cosignMessagePara.pCadesSignPara = pSignPara;

				// The signer is added to the decoded message held by hMsg. Reading
				// CMSG_ENCODED_MESSAGE afterwards re-encodes the message including the added
				// signer.
				if (!CadesHelper.CadesMsgAddEnhancedSignature(hMsg, ref cosignMessagePara))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CadesMsgAddEnhancedSignature() failed", new Win32Exception(win32Error));
				}
				// Same two-call size-then-fill pattern as in CadesSignCpp, this time for the whole
				// encoded message.
				if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref size))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgGetParam() failed", new Win32Exception(win32Error));
				}
				handle = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
				pEncodedMessage = handle.AddrOfPinnedObject();
				if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, pEncodedMessage, ref size))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgGetParam() failed", new Win32Exception(win32Error));
				}
				if (!CryptoApiHelper.CryptMsgClose(hMsg))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgClose() failed", new Win32Exception(win32Error));
				}
				hMsg = IntPtr.Zero;
				// The provider is released explicitly on success, and its handle is zeroed so
				// finally skips it. Because message is copied only afterwards, a release failure
				// turns an otherwise finished co-signature into a null result.
				if (!CryptoApiHelper.CryptReleaseContext(hCryptProv, 0))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptReleaseContext() failed", new Win32Exception(win32Error));
				}
				hCryptProv = IntPtr.Zero;
				message = new byte[size];
				Marshal.Copy(pEncodedMessage, message, 0, (int)size);
			}
			catch (Exception c)
			{
				// Error text is assembled by hand: a line break is added only when error already
				// holds text, followed by the message and the inner exception's message.
				if (error != string.Empty)
				{
					error = error + Environment.NewLine;
				}
				if (c.InnerException == null)
				{
					error = error + c.Message;
				}
				else
				{
					error = error + c.Message + " --> " + c.InnerException.Message;
				}
			}
			finally
			{
				// finally releases whatever is still held: the pin, the context and message handle
				// if they were not zeroed, and the two parameter blocks.
				if (handle.IsAllocated)
				{
					handle.Free();
				}
				if (!hCryptProv.Equals(IntPtr.Zero))
				{
					CryptoApiHelper.CryptReleaseContext(hCryptProv, 0);
				}
				if (!hMsg.Equals(IntPtr.Zero))
				{
					CryptoApiHelper.CryptMsgClose(hMsg);
				}
				if (pSigner != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSigner);
				}
				if (pSignPara != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSignPara);
				}
			}

			return message;
		}

		/// <summary>
		/// Функция подписи сообщения с использованием CAdES BES.
		/// </summary>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="pbContent">Подписываемые данные.</param>
		/// <param name="pbMessage">Подпись P1.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="true" /> - отсоединенный тип.
		/// <see langword="false" /> - присоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>CAdES BES подпись.</returns>
		public static byte[] CadesCoSignBesCppOld(X509Certificate2 clientX509, byte[] pbContent, byte[] pbMessage, bool detach, out string error)
		{
            // Same co-signing flow as CadesCoSignBesApi, with two differences. CADES_SIGN_PARA
            // also carries the signer's certificate context in pSignerCert. In addition, a
            // CMSG_SIGNED_ENCODE_INFO listing the whole chain as encoded certificates is assembled
            // in unmanaged memory and freed in finally.
            const uint CMSG_ENCODED_MESSAGE = 29;

            CryptoApiHelper.CERT_CONTEXT[] pCerts = null;
            CryptoApiHelper.CRYPTOAPI_BLOB[] pPartialCerts;
            X509ChainElement[] certificateChain = null;
            X509Certificate2[] chainCerts = null;

            ICspAsymmetricAlgorithm prKey = null;

			CryptoApiHelper.CMSG_SIGNER_ENCODE_INFO csignerInfo;
			CryptoApiHelper.CMSG_SIGNED_ENCODE_INFO signedInfo = new CryptoApiHelper.CMSG_SIGNED_ENCODE_INFO();
			CadesHelper.CADES_SIGN_PARA signPara = new CadesHelper.CADES_SIGN_PARA();
			CadesHelper.CADES_COSIGN_PARA cosignMessagePara = new CadesHelper.CADES_COSIGN_PARA();
			GCHandle handle = new GCHandle();

			IntPtr hMsg = IntPtr.Zero;
			IntPtr hCryptProv = IntPtr.Zero;
			IntPtr pSignerEncodeInfo = IntPtr.Zero;
			IntPtr pSigner = IntPtr.Zero;
			IntPtr pSignPara = IntPtr.Zero;
			IntPtr pbEncodedMessage = IntPtr.Zero;

			byte[] message = null;

			uint size = 0;
			uint flags = 0;

			error = string.Empty;

			try
			{
                X509Chain chain = new X509Chain();
                chain.Build(clientX509);
                certificateChain = new X509ChainElement[chain.ChainElements.Count];
                chain.ChainElements.CopyTo(certificateChain, 0);
                chainCerts = new X509Certificate2[certificateChain.Length];
                for (int i = 0; i < certificateChain.Length; i++)
                {
                    chainCerts[i] = certificateChain[i].Certificate;
                }

                pCerts = new CryptoApiHelper.CERT_CONTEXT[chainCerts.Length];
                for (int i = 0; i < chainCerts.Length; i++)
                {
                    pCerts[i] = (CryptoApiHelper.CERT_CONTEXT)Marshal.PtrToStructure(chainCerts[i].Handle, typeof(CryptoApiHelper.CERT_CONTEXT));
                }

                pPartialCerts = new CryptoApiHelper.CRYPTOAPI_BLOB[pCerts.Length];
                for (int i = 0; i < pCerts.Length; i++)
                {
                    pPartialCerts[i].cbData = pCerts[i].cbCertEncoded;
                    pPartialCerts[i].pbData = pCerts[i].pbCertEncoded;
                }

				prKey = chainCerts[0].PrivateKey as ICspAsymmetricAlgorithm;
				if (prKey == null)
				{
					throw new CryptographicException("Private key dosn't support ICspAsymmetricAlgorithm interface");
				}
				if (!CryptoApiHelper.CryptAcquireContext(ref hCryptProv, prKey.CspKeyContainerInfo.KeyContainerName, prKey.CspKeyContainerInfo.ProviderName, prKey.CspKeyContainerInfo.ProviderType, 0))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptAcquireContext() failed", new Win32Exception(win32Error));
				}
				if (detach)
				{
				    flags |= CryptoApiHelper.CMSG_DETACHED_FLAG;
				}

				// The existing signature is decoded first; for detached messages the content
				// follows in a second update, as in CadesCoSignBesApi.
				hMsg = CryptoApiHelper.CryptMsgOpenToDecode(CryptoApiHelper.MY_ENCODING_TYPE, flags, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
				if (hMsg == IntPtr.Zero)
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgOpenToDecode() failed", new Win32Exception(win32Error));
				}
				if (!CryptoApiHelper.CryptMsgUpdate(hMsg, pbMessage, (uint)pbMessage.Length, true))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgUpdate() failed", new Win32Exception(win32Error));
				}
				if (detach)
				{
					if (!CryptoApiHelper.CryptMsgUpdate(hMsg, pbContent, (uint)pbContent.Length, true))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CryptMsgUpdate() failed", new Win32Exception(win32Error));
					}
				}

				csignerInfo = new CryptoApiHelper.CMSG_SIGNER_ENCODE_INFO();
				csignerInfo.cbSize = Marshal.SizeOf(csignerInfo);
				csignerInfo.pCertInfo = pCerts[0].pCertInfo;
				csignerInfo.hCryptProv = hCryptProv;
				csignerInfo.dwKeySpec = (int)prKey.CspKeyContainerInfo.KeyNumber;
				csignerInfo.HashAlgorithm.pszObjId = CryptoApiHelper.szOID_CP_GOST_R3411;

				// signedInfo receives one signer and the chain blobs in the same layout
				// CadesSignCpp uses for encoding.
				signedInfo = new CryptoApiHelper.CMSG_SIGNED_ENCODE_INFO();
				signedInfo.cbSize = Marshal.SizeOf(signedInfo);
				signedInfo.cSigners = 1;
				pSigner = Marshal.AllocHGlobal(Marshal.SizeOf(csignerInfo));
				Marshal.StructureToPtr(csignerInfo, pSigner, false);
				signedInfo.rgSigners = pSigner;
				signedInfo.cCertEncoded = pPartialCerts.Length;
				// Despite its name, pSignerEncodeInfo holds the array of certificate blobs, each
				// placed at base + i * SizeOf(blob).
				pSignerEncodeInfo = Marshal.AllocHGlobal(Marshal.SizeOf(pPartialCerts[0]) * pPartialCerts.Length);
				for (int i = 0; i < pPartialCerts.Length; i++)
				{
					Marshal.StructureToPtr(pPartialCerts[i], new IntPtr(pSignerEncodeInfo.ToInt64() + (Marshal.SizeOf(pPartialCerts[i]) * i)), false);
				}
				signedInfo.rgCertEncoded = pSignerEncodeInfo;

				signPara = new CadesHelper.CADES_SIGN_PARA();
				signPara.dwSize = (uint)Marshal.SizeOf(signPara);
				signPara.dwCadesType = 1;
				// pSignerCert hands the caller's certificate context to the native co-sign call,
				// in addition to pCertInfo in the signer block.
				signPara.pSignerCert = clientX509.Handle;
				cosignMessagePara = new CadesHelper.CADES_COSIGN_PARA();
				cosignMessagePara.dwSize = (uint)Marshal.SizeOf(cosignMessagePara);
				// The signer block is released and allocated again from the same csignerInfo
				// contents. From here on, pSigner is the block referenced by the co-sign
				// parameters and freed in finally.
				Marshal.FreeHGlobal(pSigner);
				pSigner = Marshal.AllocHGlobal(Marshal.SizeOf(csignerInfo));
				Marshal.StructureToPtr(csignerInfo, pSigner, false);
				cosignMessagePara.pSigner = pSigner;
				pSignPara = Marshal.AllocHGlobal(Marshal.SizeOf(signPara));
				Marshal.StructureToPtr(signPara, pSignPara, false);
				cosignMessagePara.pCadesSignPara = pSignPara;

				if (!CadesHelper.CadesMsgAddEnhancedSignature(hMsg, ref cosignMessagePara))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CadesMsgAddEnhancedSignature() failed", new Win32Exception(win32Error));
				}
				if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref size))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgGetParam() failed", new Win32Exception(win32Error));
				}
				handle = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
				pbEncodedMessage = handle.AddrOfPinnedObject();
				if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, pbEncodedMessage, ref size))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgGetParam() failed", new Win32Exception(win32Error));
				}

				if (!CryptoApiHelper.CryptMsgClose(hMsg))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgClose() failed", new Win32Exception(win32Error));
				}
				hMsg = IntPtr.Zero;
				// On success the provider is released and zeroed before the result is copied, so a
				// release failure yields null.
				if (!CryptoApiHelper.CryptReleaseContext(hCryptProv, 0))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptReleaseContext() failed", new Win32Exception(win32Error));
				}
				hCryptProv = IntPtr.Zero;
				message = new byte[size];
				Marshal.Copy(pbEncodedMessage, message, 0, (int)size);
			}
			catch (Exception c)
			{
				if (error != string.Empty)
				{
					error = error + Environment.NewLine;
				}
				if (c.InnerException == null)
				{
					error = error + c.Message;
				}
				else
				{
					error = error + c.Message + " --> " + c.InnerException.Message;
				}
			}
			finally
			{
				if (handle.IsAllocated)
				{
					handle.Free();
				}
				if (!hCryptProv.Equals(IntPtr.Zero))
				{
					CryptoApiHelper.CryptReleaseContext(hCryptProv, 0);
				}
				if (!hMsg.Equals(IntPtr.Zero))
				{
					CryptoApiHelper.CryptMsgClose(hMsg);
				}
				if (pSigner != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSigner);
				}
				if (pSignPara != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSignPara);
				}
				if (pSignerEncodeInfo != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSignerEncodeInfo);
				}
			}

			return message;
		}

		/// <summary>
		/// Cofunction the message signature using the CAdES BES.
		/// </summary>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="pbContent">Подписываемые данные.</param>
		/// <param name="pbMessage">Предыдущая подпись.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="true" /> - отсоединенный тип.
		/// <see langword="false" /> - присоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>CAdES BES подпись.</returns>
		public static byte[] CadesCoSignBesCpp(X509Certificate2 clientX509, byte[] pbContent, byte[] pbMessage, bool detach, out string error)
		{
            // Current co-signing variant. It behaves like CadesCoSignBesApi but also passes the
            // signer certificate in CADES_SIGN_PARA.pSignerCert, trims the last chain element, and
            // shows a message box when an error occurs.
            const uint CMSG_ENCODED_MESSAGE = 29;

            CryptoApiHelper.CERT_CONTEXT[] pCerts = null;
            CryptoApiHelper.CRYPTOAPI_BLOB[] pPartialCerts;
            X509ChainElement[] certificateChain = null;
            X509Certificate2[] chainCerts = null;

            ICspAsymmetricAlgorithm prKey = null;

			IntPtr hMsg = IntPtr.Zero;
			IntPtr hCryptProv = IntPtr.Zero;
			IntPtr pSigner = IntPtr.Zero;
			IntPtr pSignPara = IntPtr.Zero;
			IntPtr pbEncodedMessage = IntPtr.Zero;

			CryptoApiHelper.CMSG_SIGNER_ENCODE_INFO csignerInfo;
			CadesHelper.CADES_SIGN_PARA signPara = new CadesHelper.CADES_SIGN_PARA();
			CadesHelper.CADES_COSIGN_PARA cosignMessagePara = new CadesHelper.CADES_COSIGN_PARA();
			GCHandle handle = new GCHandle();

			byte[] message = null;

			uint size = 0;
			uint flags = 0;
			int lastError = 0;

			error = string.Empty;

			try
			{
                X509Chain chain = new X509Chain();
                chain.Build(clientX509);
                certificateChain = new X509ChainElement[chain.ChainElements.Count];
                chain.ChainElements.CopyTo(certificateChain, 0);
                // The chain loses its final element unless it has only one. A chain of 3 (signer,
                // intermediate, root) keeps 2, a chain of 2 keeps 1, and a chain of 1 keeps 1.
                // Element 0, the signer, is kept and is the element used for the key below.
                chainCerts = new X509Certificate2[Math.Max(certificateChain.Length - 1, 1)];
                for (int i = 0; i < chainCerts.Length; i++)
                {
                    chainCerts[i] = certificateChain[i].Certificate;
                }

                pCerts = new CryptoApiHelper.CERT_CONTEXT[chainCerts.Length];
                for (int i = 0; i < chainCerts.Length; i++)
                {
                    pCerts[i] = (CryptoApiHelper.CERT_CONTEXT)Marshal.PtrToStructure(chainCerts[i].Handle, typeof(CryptoApiHelper.CERT_CONTEXT));
                }

                pPartialCerts = new CryptoApiHelper.CRYPTOAPI_BLOB[pCerts.Length];
                for (int i = 0; i < pCerts.Length; i++)
                {
                    pPartialCerts[i].cbData = pCerts[i].cbCertEncoded;
                    pPartialCerts[i].pbData = pCerts[i].pbCertEncoded;
                }

				prKey = chainCerts[0].PrivateKey as ICspAsymmetricAlgorithm;
				if (prKey == null)
				{
					throw new CryptographicException("Private key dosn't support ICspAsymmetricAlgorithm interface");
				}
				if (!CryptoApiHelper.CryptAcquireContext(ref hCryptProv, prKey.CspKeyContainerInfo.KeyContainerName, prKey.CspKeyContainerInfo.ProviderName, prKey.CspKeyContainerInfo.ProviderType, 0))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptAcquireContext() failed", new Win32Exception(win32Error));
				}
				if (detach)
				{
				    flags |= CryptoApiHelper.CMSG_DETACHED_FLAG;
				}

				hMsg = CryptoApiHelper.CryptMsgOpenToDecode(CryptoApiHelper.MY_ENCODING_TYPE, flags, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
				if (hMsg == IntPtr.Zero)
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgOpenToDecode() failed", new Win32Exception(win32Error));
				}
				// The earlier signature goes in first and, for detached messages, the content
				// second. Both updates pass fFinal = true.
				if (!CryptoApiHelper.CryptMsgUpdate(hMsg, pbMessage, (uint)pbMessage.Length, true))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgUpdate() failed", new Win32Exception(win32Error));
				}
				if (detach)
				{
					if (!CryptoApiHelper.CryptMsgUpdate(hMsg, pbContent, (uint)pbContent.Length, true))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CryptMsgUpdate() failed", new Win32Exception(win32Error));
					}
				}

				csignerInfo = new CryptoApiHelper.CMSG_SIGNER_ENCODE_INFO();
				csignerInfo.cbSize = Marshal.SizeOf(csignerInfo);
				csignerInfo.pCertInfo = pCerts[0].pCertInfo;
				csignerInfo.hCryptProv = hCryptProv;
				csignerInfo.dwKeySpec = (int)prKey.CspKeyContainerInfo.KeyNumber;
				csignerInfo.HashAlgorithm.pszObjId = CryptoApiHelper.szOID_CP_GOST_R3411;

				signPara = new CadesHelper.CADES_SIGN_PARA();
				signPara.dwSize = (uint)Marshal.SizeOf(signPara);
				// The certificate context is supplied twice: through pSignerCert here and through
				// pCertInfo in the signer block built above.
				signPara.dwCadesType = 1;
				signPara.pSignerCert = clientX509.Handle;
				cosignMessagePara = new CadesHelper.CADES_COSIGN_PARA();
				cosignMessagePara.dwSize = (uint)Marshal.SizeOf(cosignMessagePara);
				pSigner = Marshal.AllocHGlobal(Marshal.SizeOf(csignerInfo));
				Marshal.StructureToPtr(csignerInfo, pSigner, false);
				cosignMessagePara.pSigner = pSigner;
				pSignPara = Marshal.AllocHGlobal(Marshal.SizeOf(signPara));
				Marshal.StructureToPtr(signPara, pSignPara, false);
				cosignMessagePara.pCadesSignPara = pSignPara;

				// The new signer is appended to the decoded message in hMsg. The encoded result
				// below therefore contains the earlier signers and this one.
				if (!CadesHelper.CadesMsgAddEnhancedSignature(hMsg, ref cosignMessagePara))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CadesMsgAddEnhancedSignature() failed", new Win32Exception(win32Error));
				}
				if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref size))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgGetParam() failed", new Win32Exception(win32Error));
				}
				handle = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
				pbEncodedMessage = handle.AddrOfPinnedObject();
				if (!CryptoApiHelper.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, pbEncodedMessage, ref size))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgGetParam() failed", new Win32Exception(win32Error));
				}

				if (!CryptoApiHelper.CryptMsgClose(hMsg))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptMsgClose() failed", new Win32Exception(win32Error));
				}
				hMsg = IntPtr.Zero;

				// Releasing the provider before the copy means a release failure returns null even
				// though the message was produced.
				if (!CryptoApiHelper.CryptReleaseContext(hCryptProv, 0))
				{
					int win32Error = Marshal.GetLastWin32Error();
					throw new Exception("CryptReleaseContext() failed", new Win32Exception(win32Error));
				}
				hCryptProv = IntPtr.Zero;

				message = new byte[size];
				Marshal.Copy(pbEncodedMessage, message, 0, (int)size);
			}
			catch (Exception c)
			{
				if (c.InnerException == null)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
				}
				else
				{
					error = CommonHelper.AddNewLine(error) + c.Message + "(" + lastError.ToString() + ") --> " + c.InnerException.Message;
				}
				// The accumulated text is also shown in a message box before null is returned, so
				// this variant needs a UI context.
				MessageBox.Show(error);
			}
			finally
			{
				if (handle.IsAllocated)
				{
					handle.Free();
				}
				if (!hCryptProv.Equals(IntPtr.Zero))
				{
					CryptoApiHelper.CryptReleaseContext(hCryptProv, 0);
				}
				if (!hMsg.Equals(IntPtr.Zero))
				{
					CryptoApiHelper.CryptMsgClose(hMsg);
				}
				if (pSigner != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSigner);
				}
				if (pSignPara != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pSignPara);
				}
			}

			return message;
		}

		/// <summary>
		/// Функция добавления Атрибута T с использованием CAdES BES.
		/// </summary>
		/// <param name="pbMessage">Подпись P1.</param>
		/// <param name="index">Порядок подписавшего.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>CAdES BES подпись.</returns>
		public static byte[] CadesEnhanceApi(byte[] pbMessage, int index, out string error)
        {
			// Adds the T attribute to an existing CAdES message using the TSP service whose
			// address is in _addressTSP when the call is made. The message is copied to unmanaged
			// memory, and a CADES_SIGN_PARA with dwCadesType = ParaSign plus a TSP connection
			// structure are chained under CADES_ENHANCE_MESSAGE_PARA. The native call returns a
			// new blob, which is copied out and freed. A null or empty message returns null at
			// once with a message in error.
			int cbContent = 0;

			byte[] data = null;

			CadesHelper.CADES_SIGN_PARA CadesSignPara = new CadesHelper.CADES_SIGN_PARA();
			CadesHelper.CADES_ENHANCE_MESSAGE_PARA CadesEnhanceMessagePara = new CadesHelper.CADES_ENHANCE_MESSAGE_PARA();
			IntPtr pCadesSignPara = IntPtr.Zero;
			IntPtr pCadesEnhanceMessagePara = IntPtr.Zero;
			IntPtr pvEncodedCadesBlob = IntPtr.Zero;
			CryptoApiHelper.CRYPTOAPI_BLOB EncodedCadesBlob = new CryptoApiHelper.CRYPTOAPI_BLOB();
			IntPtr pbSignedMessage = IntPtr.Zero;

			CadesHelper.CADES_SERVICE_CONNECTION_PARA AuthPara = new CadesHelper.CADES_SERVICE_CONNECTION_PARA();

			const uint ParaSign = 93;

			error = string.Empty;
			if (pbMessage == null || pbMessage.Length == 0)
			{
				error = "Подпись пуста ...";
				return null;
			}

			try
			{
				cbContent = pbMessage.Length;

				// The native enhance call reads the signed message from this unmanaged copy. The
				// copy is freed in finally on every path once it has been allocated.
				pbSignedMessage = Marshal.AllocHGlobal(pbMessage.Length);
				Marshal.Copy(pbMessage, 0, pbSignedMessage, pbMessage.Length);

				CadesSignPara.dwSize = (uint)Marshal.SizeOf(CadesSignPara);
				CadesSignPara.dwCadesType = ParaSign;
				CadesSignPara.pProxyPara = IntPtr.Zero;

				AuthPara.dwSize = (uint)Marshal.SizeOf(AuthPara);
				// StructureToPtr below copies the structure together with the URI string, so the
				// value of _addressTSP is captured at this point. The native enhance call uses
				// this connection description to reach the service.
				AuthPara.wszUri = _addressTSP;
				AuthPara.pAuthPara = IntPtr.Zero;
				pCadesEnhanceMessagePara = Marshal.AllocHGlobal(Marshal.SizeOf(AuthPara));
				Marshal.StructureToPtr(AuthPara, pCadesEnhanceMessagePara, false);
				// The connection structure is marshalled into its own block before its address is
				// stored, because CADES_SIGN_PARA carries only a pointer to it.
				CadesSignPara.pTspConnectionPara = pCadesEnhanceMessagePara;

				CadesEnhanceMessagePara.dwSize = (uint)Marshal.SizeOf(CadesEnhanceMessagePara);
				CadesEnhanceMessagePara.dwMsgEncodingType = CryptoApiHelper.MY_ENCODING_TYPE;
				pCadesSignPara = Marshal.AllocHGlobal(Marshal.SizeOf(CadesSignPara));
				Marshal.StructureToPtr(CadesSignPara, pCadesSignPara, false);
				CadesEnhanceMessagePara.pCadesSignPara = pCadesSignPara;

				pvEncodedCadesBlob = IntPtr.Zero;

				// A negative index enhances every signer through CadesEnhanceMessageAll. Zero or
				// more selects one signer by position, so index 1 updates only the second signer.
				if (index < 0)
				{
					if (!CadesHelper.CadesEnhanceMessageAll(ref CadesEnhanceMessagePara, pbSignedMessage, (uint)cbContent, out pvEncodedCadesBlob))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CadesEnhanceMessageAll() failed", new Win32Exception(win32Error));
					}
				} 
				else
				{
					if (!CadesHelper.CadesEnhanceMessage(ref CadesEnhanceMessagePara, (uint)index, pbSignedMessage, (uint)cbContent, out pvEncodedCadesBlob))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CadesEnhanceMessage() failed", new Win32Exception(win32Error));
					}
				}

				// The enhanced message is copied out of the library-owned blob, which finally
				// returns through CadesFreeBlob.
				EncodedCadesBlob = (CryptoApiHelper.CRYPTOAPI_BLOB)Marshal.PtrToStructure(pvEncodedCadesBlob, typeof(CryptoApiHelper.CRYPTOAPI_BLOB));
				data = new byte[EncodedCadesBlob.cbData];
				Marshal.Copy(EncodedCadesBlob.pbData, data, 0, EncodedCadesBlob.cbData);
			}
			catch (Exception c)
			{
				if (c.InnerException == null)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
				}
				else
				{
					error = CommonHelper.AddNewLine(error) + c.Message + " --> " + c.InnerException.Message;
				}
			}
			finally
			{
				// The three unmanaged blocks are freed only when allocated. A CadesFreeBlob
				// failure is added to error without discarding data.
				if (pbSignedMessage != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pbSignedMessage);
				}
				if (pCadesSignPara != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pCadesSignPara);
				}
				if (pCadesEnhanceMessagePara != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pCadesEnhanceMessagePara);
				}
				if (pvEncodedCadesBlob != IntPtr.Zero && !CadesHelper.CadesFreeBlob(pvEncodedCadesBlob))
				{
					error = CommonHelper.AddNewLine(error) + "CadesFreeBlob() failed";
				}
				MemoryManagement.FlushMemory();
			}

			return data;
		}

		/// <summary>
		/// Функция проверки CAdES-подписи.
		/// </summary>
		/// <param name="cadesType">Тип подписи CAdES.</param>
		/// <param name="signerIndex">Индекс подписавшего.</param>
		/// <param name="pbContent">Подписываемые данные.</param>
		/// <param name="pbMessage">Подпись.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="true" /> - отсоединенный тип.
		/// <see langword="false" /> - присоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <param name="lastWin32Error">Ошибка.</param>
		/// <returns><see langword="true" /> - подпись успешна.
		/// <para><see langword="false" /> - ошибка подписи.</para></returns>
		public static bool CadesVerifyApi(CadesHelper.CADES_TYPE cadesType, int signerIndex, byte[] pbContent, byte[] pbMessage, bool detach, out string error, out int lastWin32Error)
		{
			// Verifies one signer of a CAdES message. The message, and for detached signatures the
			// content, is copied to unmanaged memory, and CADES_VERIFY_MESSAGE_PARA is filled with
			// a CRYPT_VERIFY_MESSAGE_PARA and, depending on cadesType, a CADES_VERIFICATION_PARA.
			// The detached or attached native verify is then called for signerIndex. The result is
			// true only when the call succeeds, the returned status equals CADES_VERIFY_SUCCESS,
			// and the native results are freed without error.
			bool valid = false;

			int cbSignedMessageBlob = 0;
			int cbContent = 0;

			IntPtr[] rgbSignedContent = null;
			int[] rgcbSignedContent = null;

			CryptoApiHelper.CRYPT_VERIFY_MESSAGE_PARA VerifyPara = new CryptoApiHelper.CRYPT_VERIFY_MESSAGE_PARA();
			CadesHelper.CADES_VERIFICATION_PARA CadesVerifyPara = new CadesHelper.CADES_VERIFICATION_PARA();
			CadesHelper.CADES_VERIFY_MESSAGE_PARA CadesVerifyMessagePara = new CadesHelper.CADES_VERIFY_MESSAGE_PARA();
			IntPtr pSignerCert = IntPtr.Zero;
			IntPtr pCadesVerificationInfo = IntPtr.Zero;
			IntPtr pVerifyMessagePara = IntPtr.Zero;
			IntPtr pCadesVerifyPara = IntPtr.Zero;
			IntPtr pbSignedMessage = IntPtr.Zero;
			lastWin32Error = 0;
			error = string.Empty;
			if (pbMessage == null || pbMessage.Length == 0)
			{
				error = "Проверка CAdES: подпись пуста ...";
				return false;
			}

			try
			{
				cbSignedMessageBlob = pbMessage.Length;

				pbSignedMessage = Marshal.AllocHGlobal(pbMessage.Length);
				Marshal.Copy(pbMessage, 0, pbSignedMessage, pbMessage.Length);

				// Only the size and encoding type are set. The other verify fields keep the zero
				// values of the new structure.
				VerifyPara.cbSize = (uint)Marshal.SizeOf(VerifyPara);
                VerifyPara.dwMsgAndCertEncodingType = CryptoApiHelper.MY_ENCODING_TYPE;

				CadesVerifyMessagePara.dwSize = (uint)Marshal.SizeOf(CadesVerifyMessagePara);
				pVerifyMessagePara = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptoApiHelper.CRYPT_VERIFY_MESSAGE_PARA)));
				Marshal.StructureToPtr(VerifyPara, pVerifyMessagePara, false);
				CadesVerifyMessagePara.pVerifyMessagePara = pVerifyMessagePara;

				// The CADES_TYPE value is compared numerically with Cades.CadesBes (0). Only that
				// value gets an explicit CADES_VERIFICATION_PARA with dwCadesType = 1; any other
				// value passes a null pointer to the native call.
				if ((int)cadesType == (int)Cades.CadesBes)
				{
					CadesVerifyPara.dwSize = (uint)Marshal.SizeOf(CadesVerifyPara);
					CadesVerifyPara.dwCadesType = 1;
					pCadesVerifyPara = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CadesHelper.CADES_VERIFICATION_PARA)));
					Marshal.StructureToPtr(CadesVerifyPara, pCadesVerifyPara, false);
					CadesVerifyMessagePara.pCadesVerifyPara = pCadesVerifyPara;
				}
				else
				{
					CadesVerifyMessagePara.pCadesVerifyPara = IntPtr.Zero;
				}

                CadesHelper.CADES_VERIFICATION_INFO CadesVerificationInfo = new CadesHelper.CADES_VERIFICATION_INFO();
				CadesVerificationInfo.dwSize = (uint)Marshal.SizeOf(CadesVerificationInfo);
				pSignerCert = IntPtr.Zero;
				pCadesVerificationInfo = IntPtr.Zero;
				// Detached verification needs the content. A null pbContent raises an exception
				// that becomes error text and a false result, while an empty array is not rejected
				// here.
				if (detach)
				{
					if (pbContent == null)
					{
						valid = false;
						throw new Exception("Отсутствуют исходные данные.");
					}
					cbContent = pbContent.Length;

					rgbSignedContent = new IntPtr[1];
					rgbSignedContent[0] = Marshal.AllocHGlobal(pbContent.Length);
					Marshal.Copy(pbContent, 0, rgbSignedContent[0], pbContent.Length);
					rgcbSignedContent = new int[1];
					rgcbSignedContent[0] = cbContent;

					// The detached call returns only the verification info. The attached call
					// below also returns a signer certificate blob in pSignerCert, which finally
					// releases with CadesFreeBlob.
					if (!CadesHelper.CadesVerifyDetachedMessage(ref CadesVerifyMessagePara, signerIndex, pbSignedMessage, (uint)cbSignedMessageBlob, 1, rgbSignedContent, rgcbSignedContent, out pCadesVerificationInfo))
					{
						valid = false;
						// lastWin32Error is set only when one of the two verify calls fails. A
						// negative status from a successful call leaves it at 0.
						lastWin32Error = Marshal.GetLastWin32Error();
						throw new Exception("CadesVerifyDetachedMessage() failed", new Win32Exception(lastWin32Error));
					}
				}
				else
				{
					if (!CadesHelper.CadesVerifyMessage(ref CadesVerifyMessagePara, signerIndex, pbSignedMessage, (uint)cbSignedMessageBlob, out pSignerCert, out pCadesVerificationInfo))
					{
						valid = false;
						lastWin32Error = Marshal.GetLastWin32Error();
						throw new Exception("CadesVerifyMessage() failed", new Win32Exception(lastWin32Error));
					}
				}

				// A successful call does not by itself mean a valid signature. The status in
				// CADES_VERIFICATION_INFO decides, and any status other than CADES_VERIFY_SUCCESS
				// gives false with a generic message.
				CadesVerificationInfo = (CadesHelper.CADES_VERIFICATION_INFO)Marshal.PtrToStructure(pCadesVerificationInfo, typeof(CadesHelper.CADES_VERIFICATION_INFO));
				if (CadesVerificationInfo.dwStatus != CadesHelper.CADES_VERIFY_SUCCESS)
				{
					valid = false;
					error = "Message is not verified successfully.";
				}
				else
				{
                    string str = "";

                    if (CadesVerificationInfo.pSignerCert != IntPtr.Zero)
				    {
                        System.Security.Cryptography.X509Certificates.X509Certificate signerCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate(CadesVerificationInfo.pSignerCert);
                        str = GetValueFromSubjectX509(signerCertificate.Subject, Subject.CN);
				    }

                    if (CadesVerificationInfo.pSignatureTimeStampTime != IntPtr.Zero)
				    {
                        ApiHelper.FILETIME file = (ApiHelper.FILETIME)Marshal.PtrToStructure(CadesVerificationInfo.pSignatureTimeStampTime, typeof(ApiHelper.FILETIME));
                        str = CommonHelper.AddNewLine(str) + FileTimeToDateTime(file).ToString();
				    }

					// valid becomes true only on the success status. The cleanup below can still
					// turn it back to false.
					valid = true;
				}
			}
			catch (Exception c)
			{
				if (c.InnerException == null)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
				}
				else
				{
					error = CommonHelper.AddNewLine(error) + c.Message + " --> " + c.InnerException.Message;
				}
			}
			finally
			{
				if (rgbSignedContent != null && rgbSignedContent[0] != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(rgbSignedContent[0]);
				}
				if (pbSignedMessage != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pbSignedMessage);
				}
				if (pVerifyMessagePara != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pVerifyMessagePara);
				}

				// A failure to free the verification info or the signer certificate overrides an
				// otherwise successful check and makes the method return false.
				if (pCadesVerificationInfo != IntPtr.Zero && !CadesHelper.CadesFreeVerificationInfo(pCadesVerificationInfo))
				{
					error = CommonHelper.AddNewLine(error) + "CadesFreeVerificationInfo() failed.";
					valid = false;
				}
				if (pSignerCert != IntPtr.Zero && !CadesHelper.CadesFreeBlob(pSignerCert))
				{
					error = CommonHelper.AddNewLine(error) + "CadesFreeBlob() failed.";
					valid = false;
				}
				MemoryManagement.FlushMemory();
			}

			return valid;
		}

		/// <summary>
		/// Функция визуального представления CAdES-подписи.
		/// </summary>
		/// <param name="pbContent">Подписываемые данные.</param>
		/// <param name="pbMessage">Подпись.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="true" /> - отсоединенный тип.
		/// <see langword="false" /> - присоединенный тип.</param>
		/// <param name="hwndParent">Идентификатор приложения, отображающего сообщение о статусе проверки.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns><see langword="true" /> - подписи отображены.
		/// <para><see langword="false" /> - ошибка отображения.</para></returns>
		public static bool CadesDisplayApi(byte[] pbContent, byte[] pbMessage, bool detach, IntPtr hwndParent, out string error)
		{
			// Opens the native signature viewer for a CAdES message, with hwndParent as its owner
			// window. Content is optional and is copied only when supplied. Returns true once the
			// native display call reports success, and false with error text for an empty message
			// or any failure.
			int cbSignedMessageBlob = 0;
			int cbContent = 0;
			IntPtr[] rgbSignedContent = null;
			int[] rgcbSignedContent = null;

			CadesHelper.CADES_VIEW_SIGNATURE_PARA UiPara = new CadesHelper.CADES_VIEW_SIGNATURE_PARA();
			IntPtr pbSignedMessage = IntPtr.Zero;

			error = string.Empty;
			if (pbMessage == null || pbMessage.Length == 0)
			{
				error = "Подпись пуста ...";
				return false;
			}

			try
			{
				cbSignedMessageBlob = pbMessage.Length;
				pbSignedMessage = Marshal.AllocHGlobal(pbMessage.Length);
				Marshal.Copy(pbMessage, 0, pbSignedMessage, pbMessage.Length);

				// Content is marshalled whenever it is present, but only the detached display call
				// receives it.
				if (pbContent != null)
				{
					cbContent = pbContent.Length;
					rgbSignedContent = new IntPtr[1];
					rgbSignedContent[0] = Marshal.AllocHGlobal(pbContent.Length);
					Marshal.Copy(pbContent, 0, rgbSignedContent[0], pbContent.Length);
					rgcbSignedContent = new int[1];
					rgcbSignedContent[0] = cbContent;
				}

				UiPara.dwSize = (uint)Marshal.SizeOf(UiPara);
				UiPara.dwMsgEncodingType = CryptoApiHelper.MY_ENCODING_TYPE;
				if (detach)
				{
					if (!CadesHelper.CadesUIDisplaySignaturesDetached(ref UiPara, pbSignedMessage, (uint)cbSignedMessageBlob, 1, rgbSignedContent, rgcbSignedContent, hwndParent, null))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CadesUIDisplaySignaturesDetached() failed", new Win32Exception(win32Error));
					}
				}
				else
				{
					if (!CadesHelper.CadesUIDisplaySignatures(ref UiPara, pbSignedMessage, (uint)cbSignedMessageBlob, hwndParent, null))
					{
						int win32Error = Marshal.GetLastWin32Error();
						throw new Exception("CadesUIDisplaySignatures() failed", new Win32Exception(win32Error));
					}
				}
			}
			catch (Exception c)
			{
				if (error != string.Empty)
				{
					error = error + Environment.NewLine;
				}
				if (c.InnerException == null)
				{
					error = error + c.Message;
				}
				else
				{
					error = error + c.Message + " --> " + c.InnerException.Message;
				}

				// Returning from catch still runs finally, so the unmanaged copies are freed on
				// the failure path too.
				return false;
			}
			finally
			{
				if (rgbSignedContent != null && rgbSignedContent[0] != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(rgbSignedContent[0]);
				}
				if (pbSignedMessage != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pbSignedMessage);
				}
				MemoryManagement.FlushMemory();
			}

			return true;
		}

		#endregion

		#region PKCS#7

		/// <summary>
		/// Подписать с помощью RSA 1024 с использованием хеша SHA-1 (отечественные RSA OID 1.2.643.3.6xxxx продукты не поддерживают технологию RSA, а следовательно данный тип подписи недоступен).
		/// </summary>
		/// <param name="content">Документ.</param>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="false" /> - присоединенный тип;
		/// <see langword="true" /> - отсоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>Подпись с отсоединенным содержимым/присоединенным содержимым.</returns>
		public static byte[] PkcsSign(byte[] content, X509Certificate2 clientX509, bool detach, out string error)
		{
			// Creates a CMS signature with SignedCms, embedding the whole certificate chain. If
			// the first attempt throws or yields nothing, it tries once more with interaction
			// allowed, then verifies the result with PkcsVerify. The result is null on any
			// failure. On success, error holds PkcsVerify's verification log, so non-empty error
			// text does not by itself mean failure.
			error = string.Empty;

			byte[] data = null;
			// detach = true leaves the content out of the encoded message. The same flag must be
			// passed to PkcsVerify and PkcsSignAdd for this message later.
			SignedCms signedCms = new SignedCms(new ContentInfo(content), detach);
			CmsSigner cmsSigner = new CmsSigner(clientX509);
			// WholeChain embeds the certificates of the signer's chain in the message, so a
			// verifier does not need them installed locally.
			cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
			try
			{
				signedCms.ComputeSignature(cmsSigner);
				data = signedCms.Encode();
			}
			catch (Exception c)
			{
				error = CommonHelper.AddNewLine(error) + "Ошибка (1): " + c.Message;
			}
			// The retry runs when the first attempt threw or produced no bytes.
			// ComputeSignature(cmsSigner, false) turns silent mode off, so the key's provider may
			// prompt the user, for example for a PIN. A failure there is reported as cancelled by
			// the user and returns null.
			if (error.Length > 0 || data == null || data.Length == 0)
			{
				try
				{
					signedCms.ComputeSignature(cmsSigner, false);
					data = signedCms.Encode();
				}
				catch (Exception c)
				{
					error = CommonHelper.AddNewLine(error) + "Ошибка (2): " + c.Message + Environment.NewLine;
					error = "Действие прервано пользователем ..." + Environment.NewLine + error;
					MemoryManagement.FlushMemory();
					return null;
				}
			}
			// After signing, the message is verified with the same content and detach flag.
			// PkcsVerify overwrites error with its own log, and a failed check returns null even
			// though a signature was produced.
			if (data == null || data.Length == 0)
			{
				MemoryManagement.FlushMemory();
				return null;
			}
			// Проверка на корректность подписи.
			if (!PkcsVerify(content, data, detach, out error))
			{
				MemoryManagement.FlushMemory();
				return null;
			}

			MemoryManagement.FlushMemory();
			return data;
		}

		/// <summary>
		/// Соподписать присоединенный тип.
		/// </summary>
		/// <param name="content">Документ.</param>
		/// <param name="message">Подпись.</param>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="false" /> - присоединенный тип;
		/// <see langword="true" /> - отсоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>Подпись.</returns>
		public static byte[] PkcsSignAdd(byte[] content, byte[] message, X509Certificate2 clientX509, bool detach, out string error)
		{
			// Adds a parallel signer (a new SignerInfo beside the existing ones, not a
			// countersignature) to an existing CMS message. The steps are: decode, verify the
			// existing signatures, sign with clientX509, encode, and verify again. The result is
			// null on any failure; on success error holds the last verification log.
			error = string.Empty;

			byte[] data = null;
		    
            if (message == null || message.Length == 0)
            {
                error = "Подпись пуста ...";
                return null;
            }

			try
			{
				SignedCms signedCms;
				// Detached messages need the content up front, because SignedCms uses it both to
				// check the old signers and to hash for the new one. For attached messages the
				// embedded content is used and the content argument is ignored.
				if (detach)
				{
					if (content == null)
					{
						error = "Для отсоединенной подписи не указан исходный документ ...";
						MemoryManagement.FlushMemory();
						return null;
					}

					signedCms = new SignedCms(new ContentInfo(content), true);
				}
				else
				{
					signedCms = new SignedCms();
				}

				// Decode loads the existing signers and certificates into signedCms, so
				// ComputeSignature below appends to them rather than starting a new message.
				signedCms.Decode(message);

				// Проверка на корректность подписи.
                if (!PkcsVerify(content, message, detach, out error))
				{
					MemoryManagement.FlushMemory();
					return null;
				}

				// No IncludeOption is set, unlike in PkcsSign. The new signer therefore uses
				// CmsSigner's default, ExcludeRoot.
				CmsSigner cmsSigner = new CmsSigner(clientX509);
				signedCms.ComputeSignature(cmsSigner);

				// The encoded result contains every earlier signer plus the new one, and it is
				// verified as a whole before being returned.
				data = signedCms.Encode();

				// Проверка на корректность подписи.
                if (!PkcsVerify(content, data, detach, out error))
				{
					MemoryManagement.FlushMemory();
					return null;
				}
			}
			catch (Exception c)
			{
				error = CommonHelper.AddNewLine(error) + c.Message;
				MemoryManagement.FlushMemory();
				return null;
			}

			MemoryManagement.FlushMemory();
			return data;
		}

		/// <summary>
		/// Какой документ подписан.
		/// </summary>
		/// <param name="message">Подпись.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>Документ.</returns>
		public static byte[] PkcsDeSign(byte[] message, out string error)
		{
			// Returns the content embedded in an attached CMS message, but only after PkcsVerify,
			// run in attached mode, accepts every signature and countersignature.
			error = string.Empty;

			byte[] data = null;
            
            if (message == null || message.Length == 0)
            {
                error = "Подпись пуста ...";
                return null;
            }
			
			try
			{
				if (!PkcsVerify(null, message, false, out error))
				{
					MemoryManagement.FlushMemory();
					return null;
				}

				SignedCms signedCms = new SignedCms();
				signedCms.Decode(message);
                // The message is decoded a second time because PkcsVerify does not expose its
                // SignedCms. ContentInfo.Content holds the embedded document bytes.
                data = signedCms.ContentInfo.Content;
			}
			catch (Exception c)
			{
				error = CommonHelper.AddNewLine(error) + c.Message;
				MemoryManagement.FlushMemory();
				return null;
			}

			MemoryManagement.FlushMemory();
			return data;
		}

		/// <summary>
		/// Performs the same checks as the four-argument PkcsVerify, and also returns in certX509s
		/// one Model.X509Certificate per top-level signer. Each holds the signer in SignedX509 and
		/// each first-level countersigner in CosignedX509, and each atom is tagged Valid by its own
		/// CheckSignature result. certX509s is a new, empty list whenever the method returns early.
		/// </summary>
		public static bool PkcsVerify(byte[] content, byte[] message, bool detach, out string error, out X509CertificateList certX509s)
		{
			error = string.Empty;
			certX509s = new X509CertificateList();
			Valdeto.Mig.Model.X509Certificate x509;
			X509CertificateAtom cosignerX509atom;
			X509CertificateAtom signerX509atom;
            
            if (message == null || message.Length == 0)
            {
                error = "Подпись пуста ...";
                return false;
            }

            SignedCms signedCms;
			if (detach)
			{
				if (content == null)
				{
					error = "Для отсоединенной подписи не указан исходный документ ...";
					MemoryManagement.FlushMemory();
					return false;
				}

				signedCms = new SignedCms(new ContentInfo(content), true);
			}
			else
			{
				signedCms = new SignedCms();
			}
            
            try
			{
				// A decode failure returns false immediately with only the exception text, and no
				// signer entries are produced.
				signedCms.Decode(message);
			}
			catch (Exception c)
			{
				error = CommonHelper.AddNewLine(error) + c.Message;
				return false;
			}
            
            // A well-formed message with no SignerInfos is treated as unsigned and rejected.
            if (signedCms.SignerInfos.Count == 0)
			{
				error = "Документ не подписан ...";
				MemoryManagement.FlushMemory();
                return false;
			}
            
            // retValue starts true and can only be cleared, so one bad signer or countersigner
            // makes the whole result false while the loop still checks and logs the rest. Example:
            // two good signers, the second with one failing countersignature, give two list
            // entries, Valid true for both signers, false for that countersigner, and a false
            // return.
            bool retValue = true;
			SignerInfoEnumerator signerInfos = signedCms.SignerInfos.GetEnumerator();
			while (signerInfos.MoveNext())
			{
                SignerInfo signerInfo = signerInfos.Current;

                signerX509atom = new X509CertificateAtom();

                // A SignerInfo may carry no certificate. The entry is then still added, with X509
                // set to null, and the log names no subject.
                if (signerInfo.Certificate != null)
                {
                    if (error.Length > 0)
                    {
                        error = error + Environment.NewLine;
                    }
                    error = error + "Проверка подписи для подписавшего '" + signerInfo.Certificate.SubjectName.Name + "' ...";
                    signerX509atom.X509 = signerInfo.Certificate;
                }
                else
                {
                    if (error.Length > 0)
                    {
                        error = error + Environment.NewLine;
                    }
                    error = error + "Проверка подписи для подписавшего без сертификата ...";
                    signerX509atom.X509 = null;
                }
                try
                {
                    // With verifySignatureOnly = true, only the signature value is checked against
                    // the signer's certificate. Certificate validity and chain building are not
                    // part of this check.
                    signerInfo.CheckSignature(true);
                    error = CommonHelper.AddNewLine(error) + "Успешно ...";
                    signerX509atom.Valid = true;
                }
                catch (CryptographicException e)
                {
                    error = CommonHelper.AddNewLine(error) + "Ошибка: " + e.Message;
                    retValue = false;
                    signerX509atom.Valid = false;
                }

                x509 = new Valdeto.Mig.Model.X509Certificate();
                x509.SignedX509.Add(signerX509atom);

				// Countersignatures are read one level deep. Countersigners of countersigners are
				// not visited.
				if (signerInfo.CounterSignerInfos.Count > 0)
				{
                    error = CommonHelper.AddNewLine(error) + "Количество соподписей: " + signerInfo.CounterSignerInfos.Count.ToString();
					SignerInfoEnumerator en = signerInfo.CounterSignerInfos.GetEnumerator();
					while (en.MoveNext())
					{
						SignerInfo sic = en.Current;
						
						error = CommonHelper.AddNewLine(error) + "Проверка соподписи для соподписавшего '" + sic.Certificate.SubjectName.Name + "' ...";
					    
                        cosignerX509atom = new X509CertificateAtom();
                        cosignerX509atom.X509 = sic.Certificate;
                        try
                        {
                            sic.CheckSignature(true);
                            error = CommonHelper.AddNewLine(error) + "Успешно ...";
                            cosignerX509atom.Valid = true;
                        }
                        catch (CryptographicException e)
                        {
                            error = CommonHelper.AddNewLine(error) + "Ошибка: " + e.Message;
                            retValue = false;
                            cosignerX509atom.Valid = false;
                        }

                        x509.CosignedX509.Add(cosignerX509atom);
					}
				}

				// One list entry is added per top-level signer, whether its check passed or
				// failed.
				certX509s.ListX509.Add(x509);
			}

			// The closing line of the log states the overall outcome. On failure it is followed by
			// a fixed list of possible causes.
			if (retValue)
			{
                error = CommonHelper.AddNewLine(error) + "Проверка PKCS #7 сообщения завершилась успешно ...";
			}
			else
			{
                error = CommonHelper.AddNewLine(error) + "Проверка PKCS #7 сообщения завершилась неудачно." +
							"Возможно сообщение, одна из подписей, или соподписей модифицированы в процессе передачи или хранения. " +
							"Возможно, что не корректен или подменен один из сертификатов подписывающих. " +
							"Возможно, подписывающий не имеет соответствующих атрибутов для подписи. " +
							"Достоверность и/или целостность сообщения не гарантируется ...";
            }

			MemoryManagement.FlushMemory();
			return retValue;
		}
        
        /// <summary>
		/// Проверка подписи.
		/// </summary>
		/// <param name="content">Документ.</param>
		/// <param name="message">Подпись.</param>
		/// <param name="detach">Присоединенный/отсоединенный тип подписи.
		/// <see langword="false" /> - присоединенный тип;
		/// <see langword="true" /> - отсоединенный тип.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns><see langword="true" /> - подпись корректна.
		/// <para><see langword="false" /> - подпись некорректна.</para></returns>
		public static bool PkcsVerify(byte[] content, byte[] message, bool detach, out string error)
		{
			// Decodes the CMS message, using the supplied content for detached signatures, and
			// checks each signer and each first-level countersigner with CheckSignature(true). It
			// returns true only if at least one signer exists and all checks pass. error receives
			// a step-by-step log ending with an overall success or failure line, so it is
			// non-empty on success as well.
			error = string.Empty;

            if (message == null || message.Length == 0)
            {
                error = "Подпись пуста ...";
                return false;
            }

			SignedCms signedCms;
			if (detach)
			{
				if (content == null)
				{
					error = "Для отсоединенной подписи не указан исходный документ ...";
					MemoryManagement.FlushMemory();
					return false;
				}

				// For detached messages, the content wrapped here is what the signatures are
				// checked against. For attached messages, the embedded content is used.
				signedCms = new SignedCms(new ContentInfo(content), true);
			}
			else
			{
				signedCms = new SignedCms();
			}

			try
			{
				signedCms.Decode(message);
			}
			catch (Exception c)
			{
				error = c.Message;
				MemoryManagement.FlushMemory();
				return false;
			}

			if (signedCms.SignerInfos.Count == 0)
			{
				error = "Документ не подписан ...";
				MemoryManagement.FlushMemory();
				return false;
			}

			// As in the overload that returns certificates, one failure anywhere clears retValue,
			// and the remaining signers are still checked and logged.
			bool retValue = true;
			SignerInfoEnumerator en = signedCms.SignerInfos.GetEnumerator();
			while (en.MoveNext())
			{
                SignerInfo si = en.Current;
                if (si.Certificate != null)
                {
                    error = CommonHelper.AddNewLine(error) + "Проверка подписи для подписавшего '" + si.Certificate.SubjectName.Name + "' ...";
                }
                else
                {
                    error = CommonHelper.AddNewLine(error) + "Проверка подписи для подписавшего без сертификата ...";
                }
                
                try
                {
                    // Only the signature value is checked; the certificate chain is not validated.
                    si.CheckSignature(true);
                    error = CommonHelper.AddNewLine(error) + "Успешно ...";
                }
                catch (CryptographicException e)
                {
                    error = CommonHelper.AddNewLine(error) + "Ошибка: " + e.Message;
                    retValue = false;
                }

				if (si.CounterSignerInfos.Count > 0)
				{
                    error = CommonHelper.AddNewLine(error) + "Количество соподписей: " + si.CounterSignerInfos.Count.ToString();
					SignerInfoEnumerator sie = si.CounterSignerInfos.GetEnumerator();
					while (sie.MoveNext())
					{
						SignerInfo sic = sie.Current;
						error = CommonHelper.AddNewLine(error) + "Проверка соподписи для соподписавшего '" + sic.Certificate.SubjectName.Name + "' ...";
						try
						{
							sic.CheckSignature(true);
							error = CommonHelper.AddNewLine(error) + "Успешно ...";
						}
						catch (CryptographicException e)
						{
							error = CommonHelper.AddNewLine(error) + "Ошибка: " + e.Message;
							retValue = false;
						}
					}
				}
			}

			if (retValue)
			{
                error = CommonHelper.AddNewLine(error) + "Проверка PKCS #7 сообщения завершилась успешно ...";
			}
			else
			{
                error = CommonHelper.AddNewLine(error) + "Проверка PKCS #7 сообщения завершилась неудачно." +
							"Возможно сообщение, одна из подписей, или соподписей модифицированы в процессе передачи или хранения. " +
							"Возможно, что не корректен или подменен один из сертификатов подписывающих. " +
							"Возможно, подписывающий не имеет соответствующих атрибутов для подписи. " +
							"Достоверность и/или целостность сообщения не гарантируется ...";
            }

			MemoryManagement.FlushMemory();
			return retValue;
		}
	
        /// <summary>
		/// Функция шифрования сообщения с использованием PKCS #7.
		/// </summary>
		/// <param name="message">Сообщение.</param>
		/// <param name="recipientX509s">Сертификаты получателей.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>Зашифрованные данные.</returns>
		public static byte[] PkcsEncrypt(byte[] message, X509Certificate2Collection recipientX509s, out string error)
		{
			// Encrypts message for every certificate in recipientX509s with EnvelopedCms, using
			// the class default content-encryption algorithm. Recipients are identified by issuer
			// and serial number, and PkcsDecrypt depends on this when it casts RecipientIdentifier
			// to X509IssuerSerial. Returns the encoded envelope, or null with error text on any
			// failure.
			error = string.Empty;
			try
			{
			    EnvelopedCms envelopedCms = new EnvelopedCms(new ContentInfo(message));
                // Each certificate in the collection becomes one recipient entry. Any of those
                // recipients can decrypt with their own private key.
                CmsRecipientCollection cmsRecipients = new CmsRecipientCollection(SubjectIdentifierType.IssuerAndSerialNumber, recipientX509s);
				envelopedCms.Encrypt(cmsRecipients);
                MemoryManagement.FlushMemory();
                return envelopedCms.Encode();
			}
			catch (Exception c)
			{
				error = CommonHelper.AddNewLine(error) + c.Message;
			}

			MemoryManagement.FlushMemory();
			return null;
		}

        /// <summary>
		/// Расшифровка сообщения.
		/// </summary>
		/// <param name="encode">Зашифрованный документ.</param>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>Данные.</returns>
		public static byte[] PkcsDecrypt(byte[] encode, X509Certificate2 clientX509, out string error)
		{
			// Decodes the envelope, picks the recipient entry whose serial number equals
			// clientX509.SerialNumber, checks that the certificate has a private key, and decrypts
			// that entry. Returns the decrypted content, or null whenever error text was produced.
			EnvelopedCms envelopedCms = new EnvelopedCms();
			byte[] data = null;
			error = string.Empty;
			
            try
			{
				envelopedCms.Decode(encode);
                RecipientInfo myRecipient = null;
                if (envelopedCms.RecipientInfos.Count > 0)
				{
					RecipientInfoEnumerator recipients = envelopedCms.RecipientInfos.GetEnumerator();
					while (recipients.MoveNext())
					{
					    RecipientInfo recipient = recipients.Current;

                        // Matching compares serial-number strings only, and if several entries
                        // match, the last one is kept. A recipient identified by subject key
                        // identifier instead of issuer and serial makes this cast throw, which
                        // ends in the catch with a null result.
                        if (((X509IssuerSerial)recipient.RecipientIdentifier.Value).SerialNumber.Equals(clientX509.SerialNumber))
                        {
                            myRecipient = recipient;
                        }
					}
				}

                if (myRecipient == null)
                {
                    error = CommonHelper.AddNewLine(error) + "Документ зашифрован не на текущем сертификате ...";
                    MemoryManagement.FlushMemory();
                    return null;
                }

                // The key check uses clientX509. Decrypt(RecipientInfo) below looks up the
                // matching private key in the certificate stores itself.
                if (clientX509.PrivateKey == null)
                {
                    error = CommonHelper.AddNewLine(error) + "Нет секретного ключа, соответствующего текущему сертификату ...";
                    MemoryManagement.FlushMemory();
                    return null;
                }
	
				envelopedCms.Decrypt(myRecipient);

				data = envelopedCms.ContentInfo.Content;
			}
			catch (Exception c)
			{
				error = CommonHelper.AddNewLine(error) + c.Message;
			}
			finally
			{
				// Any error text, even text added after data was set, forces a null result.
				if (error.Length > 0)
				{
					data = null;
				}
			}

			MemoryManagement.FlushMemory();
			return data;
		}

		#endregion

		#region шифрование

		/// <summary>
		/// Зашифровка.
		/// </summary>
		/// <param name="source">Не зашифрованный документ.</param>
		/// <param name="sourceX509">Сертификат отправителя.</param>
		/// <param name="destX509">Сертификат получателя.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>Зашифрованный документ.</returns>
		public static byte[] Encrypt(byte[] source, X509Certificate2 sourceX509, X509Certificate2 destX509, out string error)
        {
			// Encrypts source for one recipient with a fresh Gost28147 session key. The sender's
			// Gost3410 key agreement with the recipient's public key wraps that session key. The
			// output holds, in order: the wrapped key length and bytes, the IV length and bytes,
			// the sender's public key parameters serialized by BinaryFormatter, and then the
			// encrypted content. Decrypt reads the same layout back, so the two must change
			// together.
			const int CspProviderType = 75;

			error = string.Empty;
			// encrypt starts as an empty array and is set to null to mark failure. That null skips
			// the ToArray at the end.
			byte[] encrypt = new byte[0];
			string clientContainerName = "";

			// The recipient's public key must be a Gost3410 key. Any other certificate is rejected
			// before a key container is opened.
			Gost3410 destPublicKey = destX509.PublicKey.Key as Gost3410;
			if (destPublicKey == null)
			{
				error = "Это не ГОСТ-овый сертификат.";
				MemoryManagement.FlushMemory();
				return null;
			}
			if (sourceX509.HasPrivateKey)
			{
				// The sender's key container name is needed to reopen the key as a
				// Gost3410CryptoServiceProvider below. A private key that does not implement
				// ICspAsymmetricAlgorithm throws InvalidCastException out of this method.
				clientContainerName = ((ICspAsymmetricAlgorithm)sourceX509.PrivateKey).CspKeyContainerInfo.KeyContainerName;
			}
			else
			{
				error = "Нет закрытого ключа.";
				MemoryManagement.FlushMemory();
				return null;
			}
			
			// Gost28147.Create() provides a new session key and IV on each call, so two
			// encryptions of the same data produce different output.
			Gost28147 gost28147 = Gost28147.Create();
			// CspProviderType is passed with the sender's container name. Decrypt opens the
			// recipient's container with the same provider type.
			Gost3410CryptoServiceProvider client_gost3410 = new Gost3410CryptoServiceProvider(new CspParameters(CspProviderType, null, clientContainerName));
			// Only the public part of the sender's key is exported. It travels in the output so
			// the recipient can form the same agreement.
			Gost3410Parameters clientPublicKey = client_gost3410.ExportParameters(false);
			// CreateAgree combines the sender's private key with the recipient's public
			// parameters. Wrap then encrypts the session key under that agreement with
			// CryptoProKeyWrap, and Decrypt must unwrap with the same method.
			var keyAgreement = client_gost3410.CreateAgree(destPublicKey.ExportParameters(false));
			byte[] wrappedKey = keyAgreement.Wrap(gost28147, GostKeyWrapMethod.CryptoProKeyWrap);

			ICryptoTransform cryptoTransform = gost28147.CreateEncryptor();
			MemoryManagement.FlushMemory();
			using (MemoryStream msEncrypt = new MemoryStream())
			{
				using (BinaryWriter swEncrypt = new BinaryWriter(msEncrypt))
				{
					try
					{
						// BinaryWriter writes each int as 4 little-endian bytes ahead of the array
						// it describes. Example: a wrapped key of L bytes and an 8-byte IV take 4
						// + L + 4 + 8 bytes before the serialized public key.
						swEncrypt.Write(wrappedKey.Length);
						swEncrypt.Write(wrappedKey);
						swEncrypt.Write(gost28147.IV.Length);
						swEncrypt.Write(gost28147.IV);
						BinaryFormatter binaryFormatter = new BinaryFormatter();
						// BinaryFormatter writes straight into msEncrypt, after the bytes
						// BinaryWriter has already put there. This keeps the layout Decrypt
						// expects: header, then key parameters, then ciphertext.
						binaryFormatter.Serialize(msEncrypt, clientPublicKey);
						// Disposing the CryptoStream at the end of this block writes any final
						// block and closes msEncrypt. MemoryStream.ToArray still works on a closed
						// stream, and the code below depends on that.
						using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, cryptoTransform, CryptoStreamMode.Write))
						{
							byte[] buffer = new byte[4096];
							using (MemoryStream srcStream = new MemoryStream(source))
							{
								// Content goes through in 4096-byte pieces. For example, 10000
								// bytes are written as 4096, 4096 and 1808.
								int bytesRead = srcStream.Read(buffer, 0, buffer.Length);
								while (bytesRead > 0)
								{
									csEncrypt.Write(buffer, 0, bytesRead);
									bytesRead = srcStream.Read(buffer, 0, buffer.Length);
								}
							}
						}
					}
					catch (Exception c)
					{
						// Any failure while writing switches encrypt to null. The method then
						// returns null without reading msEncrypt.
						error = CommonHelper.AddNewLine(error) + c.Message;
						encrypt = null;
					}
				}

				if (encrypt != null)
				{
					encrypt = msEncrypt.ToArray();
				}
			}
			MemoryManagement.FlushMemory();
			return encrypt;
		}

		/// <summary>
		/// Расшифровка.
		/// </summary>
		/// <param name="encrypt">Зашифрованный документ.</param>
		/// <param name="destX509">Сертификат получателя.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>Документ.</returns>
		public static byte[] Decrypt(byte[] encrypt, X509Certificate2 destX509, out string error)
        {
			// Reverses Encrypt. It reopens the recipient's key container, reads the wrapped key,
			// the IV and the sender's public key parameters from the front of encrypt, unwraps the
			// session key through key agreement with those parameters, and decrypts the rest of
			// the stream. Any exception, including a malformed header, returns null with error
			// text.
			const int CspProviderType = 75;
			const int BufferSize = 4096;

            error = string.Empty;
			// decrypt first serves as the 4096-byte read buffer. At the end it is replaced by the
			// full plaintext.
			byte[] decrypt = new byte[BufferSize];
			string serverContainerName = "";
			try
			{
				if (destX509.HasPrivateKey)
				{
					serverContainerName = ((ICspAsymmetricAlgorithm)destX509.PrivateKey).CspKeyContainerInfo.KeyContainerName;
				}
				else
				{
                    error = "Нет закрытого ключа.";
                    MemoryManagement.FlushMemory();
                    return null;
				}
				// The container is opened by name with the same provider type Encrypt uses, so the
				// recipient's private key must be present in that container.
				Gost3410CryptoServiceProvider server_gost3410 = new Gost3410CryptoServiceProvider(new CspParameters(CspProviderType, null, serverContainerName));
				using (MemoryStream msDecrypt = new MemoryStream(encrypt))
				{
					using (BinaryReader srDecrypt = new BinaryReader(msDecrypt))
					{
						byte[] wrappedKey;
						// Lengths are read in the order Encrypt wrote them. A corrupt length
						// produces a short read or an exception further on, and the catch turns
						// either into a null result.
						int length = srDecrypt.ReadInt32();
						wrappedKey = srDecrypt.ReadBytes(length);
						byte[] iv;
						int ivLength = srDecrypt.ReadInt32();
						iv = srDecrypt.ReadBytes(ivLength);
						BinaryFormatter binaryFormatter = new BinaryFormatter();
						// Deserialization runs through a binder constructed with
						// Gost3410Parameters. The stream is positioned right after the IV, and
						// Deserialize leaves it at the start of the ciphertext.
						binaryFormatter.Binder = new SafeSerializationBinder(typeof(Gost3410Parameters));
						Gost3410Parameters clientPublicKey = (Gost3410Parameters)binaryFormatter.Deserialize(msDecrypt);
						var keyAgreement = server_gost3410.CreateAgree(clientPublicKey);
						// Unwrap reverses Wrap only when both sides use the same key pair relation
						// and the same CryptoProKeyWrap method.
						SymmetricAlgorithm symmetricAlgorithm = keyAgreement.Unwrap(wrappedKey, GostKeyWrapMethod.CryptoProKeyWrap);
						// The IV comes from the stream, not from the unwrapped algorithm, and it
						// must be set before CreateDecryptor.
						symmetricAlgorithm.IV = iv;
						ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateDecryptor();
						// The CryptoStream reads from msDecrypt's current position, so only the
						// bytes after the serialized parameters are decrypted.
						using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, cryptoTransform, CryptoStreamMode.Read))
						{
							using (MemoryStream msPlaintext = new MemoryStream())
							{
								int bytesRead = csDecrypt.Read(decrypt, 0, decrypt.Length);
								while (bytesRead > 0)
								{
									msPlaintext.Write(decrypt, 0, bytesRead);
									bytesRead = csDecrypt.Read(decrypt, 0, decrypt.Length);
								}

								decrypt = msPlaintext.ToArray();
							}
						}
					}
				}
			}
			catch (Exception c)
			{
				error = CommonHelper.AddNewLine(error) + c.Message;
				decrypt = null;
			}
			MemoryManagement.FlushMemory();
			return decrypt;
		}

		#endregion

		#region Xml

		/// <summary>
		/// Подписать сообщение в формате XML.
		/// </summary>
		/// <param name="content">Докмент.</param>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="_xsd">Тип файла.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns>Подпись.</returns>
		public static byte[] XmlSign(byte[] content, X509Certificate2 clientX509, string _xsd, out string error)
        {
            // Loads content as XML with external resolution turned off and signs it in place
            // through the XmlDocument overload. It then checks the result with XmlVerify and
            // returns the saved document bytes. A final reload of those bytes into a fresh
            // document serves as a parse check, and any failure along the way returns null with
            // error text.
            error = string.Empty;
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
			try
			{
				using (MemoryStream mStream = new MemoryStream(content))
				{
					using (StreamReader reader = new StreamReader(mStream))
					{
						// StreamReader decodes the bytes as UTF-8 unless a byte order mark says
						// otherwise, and LoadXml parses the resulting string. The encoding named
						// in an XML declaration therefore does not drive decoding.
						doc.LoadXml(reader.ReadToEnd());
					}
				}
			}
			catch (Exception c)
			{
				error = CommonHelper.AddNewLine(error) + c.Message;
			    MemoryManagement.FlushMemory();
			    return null;
			}
			byte[] result = null;
			try
			{
				XmlSign(doc, clientX509, _xsd, out error);
			}
			catch (Exception c)
			{
			    error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
                return null;
			}
            // The XmlDocument overload reports failure only through error. A non-empty error is
            // treated as failure even though no exception was thrown.
            if (error.Length > 0)
            {
                MemoryManagement.FlushMemory();
                return null;
            }
            // XmlVerify checks every signature in the document, not only the new one. An existing
            // invalid signature also makes this signing call fail.
            if (!XmlVerify(doc, out error))
            {
                MemoryManagement.FlushMemory();
                return null;
            }
// ReSharper disable AssignNullToNotNullAttribute
			using (MemoryStream mStream = new MemoryStream())
			{
				// PreserveWhitespace keeps the text exactly as signed when saving. This matters
				// because whitespace is part of the canonicalized content the digest covers.
				doc.Save(mStream);
				result = mStream.ToArray();
			}
// ReSharper restore AssignNullToNotNullAttribute
			
            doc = new XmlDocument();
            // The reload only checks that the saved bytes parse again. The reloaded document is
            // not returned.
            doc.PreserveWhitespace = true;
            try
            {
				using (MemoryStream mStream = new MemoryStream(result))
				{
					using (XmlTextReader xmlReader = new XmlTextReader(mStream))
					{
						xmlReader.XmlResolver = null;
						doc.Load(xmlReader);
					}
				}
            }
            catch (Exception c)
            {
                error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
                return null;
            }

			MemoryManagement.FlushMemory();
			return result;
		}

		/// <summary>
		/// Подписать сообщение в формате XML.
		/// </summary>
		/// <param name="doc">Документ.</param>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="_xsd">Тип файла.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		public static void XmlSign(XmlDocument doc, X509Certificate2 clientX509, string _xsd, out string error)
        {
			// Signs doc in place with an enveloped signature covering the whole document except
			// Signature elements. It uses the certificate's private key and the digest and
			// signature method URIs set below, and places the Signature element either directly
			// under the root or inside a service element. Placement depends on _xsd: names
			// containing "FCDR" or "FRD" get it under the root, others under root/service, which
			// is created if missing. Failures are reported only through error.
			doc.PreserveWhitespace = true;
            error = string.Empty;

            XmlNode node = null;
            try
            {
                // Schema names are matched by substring, so any _xsd containing "FCDR" or "FRD"
                // anywhere takes the root-level path. A null _xsd throws and is reported through
                // error.
                if (!_xsd.Contains("FCDR") && !_xsd.Contains("FRD"))
                {
                    // The path "RootName/service" is evaluated from the document node, so it finds
                    // a service element that is a direct child of the root. For a root named
                    // report, the path is "report/service".
                    node = doc.SelectSingleNode(doc.DocumentElement.Name + "/service");
                    if (node == null)
                    {
                        // если нет блока service - создаем его (для записей в старых xml-схемах об ответах об успешном получении)
                        node = doc.SelectSingleNode(doc.DocumentElement.Name + "/header");
                        // InsertAfter with a null reference node (no header element) places the
                        // new service element first among the root's children instead of failing.
                        doc.DocumentElement.InsertAfter(doc.CreateElement("service"), node);
                    }
                }
            }
            catch (Exception e)
            {
                error = CommonHelper.AddNewLine(error) + e.Message;
                MemoryManagement.FlushMemory();
                doc = new XmlDocument();
				return;
            }

	        SignedXml signedXml = new SignedXml(doc);
	        try
	        {
		        // Reading PrivateKey can throw when the key cannot be obtained. That ends signing
		        // with error text before any reference is built.
		        signedXml.SigningKey = clientX509.PrivateKey;
	        }
	        catch (Exception c)
	        {
		        error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
				doc = new XmlDocument();
				return;
	        }

	        Reference reference = new Reference();
	        // An empty Uri references the whole containing document. The XPath transform then
	        // drops every Signature element and its content, and C14N canonicalizes the rest
	        // before hashing. Because signatures are excluded, appending this Signature after
	        // ComputeSignature does not change the digest, and a signature added later does not
	        // invalidate this one.
	        reference.Uri = "";
	        reference.DigestMethod = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
            
	        XmlDsigXPathTransform xpathTransform = CreateXPathTransform();
	        reference.AddTransform(xpathTransform);
	        XmlDsigC14NTransform c14Transform = new XmlDsigC14NTransform();
	        reference.AddTransform(c14Transform);

	        signedXml.AddReference(reference);
	        KeyInfo keyInfo = new KeyInfo();
	        // The signer certificate is embedded in KeyInfo. CheckSignature() in XmlVerify takes
	        // the key from there, and the certificate-collecting XmlVerify overload reports it.
	        keyInfo.AddClause(new KeyInfoX509Data(clientX509));
	        signedXml.KeyInfo = keyInfo;
	        signedXml.SignedInfo.SignatureMethod = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411";
	        try
	        {
				// ComputeSignature canonicalizes and hashes the whole document in memory. Any
				// failure here is reported together with the fixed text about file size.
				signedXml.ComputeSignature();
	        }
	        catch (Exception c)
	        {
                error = CommonHelper.AddNewLine(error) + c.Message;
				error = CommonHelper.AddNewLine(error) + "Файл не отправлен из-за слишком большого размера." + Environment.NewLine +
								"Варианты отправки:" + Environment.NewLine +
								"1. Попытаться отправить еще раз, очистив перед этим по максимуму память компьютера, например, перезагрузив его." + 
			                        Environment.NewLine + 
								"2. Уменьшить размер файла, например, заархивировав его или разбив на несколько файлов, каждый из которых будет " + 
								"составной частью исходящего документа."; 
                MemoryManagement.FlushMemory();
				doc = new XmlDocument();
                return;
	        }
	        
            // ImportNode copies the signature element into doc so that it can be appended there.
            XmlElement xmlDigitalSignature = signedXml.GetXml();
	        try
	        {
                if (_xsd.Contains("FCDR") || _xsd.Contains("FRD"))
                {
                    doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
                }
		        else
		        {
			        node = doc.SelectSingleNode(doc.DocumentElement.Name + "/service");
			        // If root/service does not exist at this point, the signature falls back to
			        // the root element.
			        if (node != null)
			        {
						node.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
					}
					else
					{
						doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
					}
                }
	        }
	        catch (Exception c)
	        {
                error = CommonHelper.AddNewLine(error) + c.Message;
				MemoryManagement.FlushMemory();
				doc = new XmlDocument();
				return;
	        }
			MemoryManagement.FlushMemory();
		}

		/// <summary>
		/// Подписать сообщение в формате XML.
		/// </summary>
		/// <param name="contentFile">Подписываемый документ.</param>
		/// <param name="messageFile">Подписанный документ.</param>
		/// <param name="clientX509">Сертификат.</param>
		/// <param name="_xsd">Тип файла.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		public static void XmlSign(string contentFile, string messageFile, X509Certificate2 clientX509, string _xsd, out string error)
		{
            // File-to-file variant of the XmlDocument overload. It reads contentFile with an
            // XmlTextReader whose resolver is off, applies the same service-element handling and
            // signature construction, and writes the signed document to messageFile as UTF-8
            // without a byte order mark. Unlike the byte-array overload, it does not run XmlVerify
            // on the result.
            error = string.Empty;
            XmlDocument doc = new XmlDocument();
		    XmlNode node = null;
			doc.PreserveWhitespace = true;
			try
			{
				using (XmlTextReader xmlReader = new XmlTextReader(contentFile))
				{
					xmlReader.XmlResolver = null;
					// Whitespace is preserved during loading, so the signed text matches the file
					// byte for byte apart from the inserted elements.
					doc.Load(xmlReader);
				}
			}
			catch (Exception c)
			{
                error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
				return;
			}

            try
            {
                // Same service-element rule as the XmlDocument overload: a missing service element
                // is created after header, or first among the root's children when header is
                // absent.
                if (!_xsd.Contains("FCDR") && !_xsd.Contains("FRD"))
                {
                    node = doc.SelectSingleNode(doc.DocumentElement.Name + "/service");
                    if (node == null)
                    {
                        // если нет блока service - создаем его (для записей в старых xml-схемах об ответах об успешном получении)
                        node = doc.SelectSingleNode(doc.DocumentElement.Name + "/header");
                        doc.DocumentElement.InsertAfter(doc.CreateElement("service"), node);
                    }
                }
            }
            catch (Exception c)
            {
                error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
                return;
            }

			SignedXml signedXml = new SignedXml(doc);
			try
			{
    			signedXml.SigningKey = clientX509.PrivateKey;
			}
			catch (Exception c)
			{
                error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
                return;
			}
			Reference reference = new Reference();
			reference.Uri = "";
			reference.DigestMethod = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
			
            XmlDsigXPathTransform xpathTransform = CreateXPathTransform();
			reference.AddTransform(xpathTransform);
			XmlDsigC14NTransform c14Transform = new XmlDsigC14NTransform();
			reference.AddTransform(c14Transform);

			signedXml.AddReference(reference);
			KeyInfo keyInfo = new KeyInfo();
			keyInfo.AddClause(new KeyInfoX509Data(clientX509));
			signedXml.KeyInfo = keyInfo;
			signedXml.SignedInfo.SignatureMethod = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411";
			try
			{
				signedXml.ComputeSignature();
			}
			catch (Exception c)
			{
                error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
                return;
            }
			XmlElement xmlDigitalSignature = signedXml.GetXml();
			try
			{
                // Here the non-FCDR/FRD path appends the signature only when root/service is
                // found, with no fallback to the root.
                if (!_xsd.Contains("FCDR") && !_xsd.Contains("FRD"))
                {
                    node = doc.SelectSingleNode(doc.DocumentElement.Name + "/service");
                    if (node != null)
                    {
                        node.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
                    }
                }
                if (_xsd.Contains("FCDR") || _xsd.Contains("FRD"))
                {
                    doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
                }

				// Canonical XML leaves the declaration out, so removing it does not touch the
				// digest. WriteStartDocument below writes a fresh declaration that matches the
				// writer's UTF-8 encoding, so the file gets exactly one.
				if (doc.FirstChild is XmlDeclaration)
				{
					doc.RemoveChild(doc.FirstChild);
				}
			}
			catch (Exception c)
			{
                error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
				return;
			}
			try
			{
// ReSharper disable AssignNullToNotNullAttribute
				using (XmlTextWriter xmlwriter = new XmlTextWriter(messageFile, new UTF8Encoding(false)))
				{
					xmlwriter.WriteStartDocument();
					doc.WriteTo(xmlwriter);
				}
// ReSharper restore AssignNullToNotNullAttribute
			}
			catch (Exception c)
			{
                error = CommonHelper.AddNewLine(error) + c.Message;
			}
			MemoryManagement.FlushMemory();
		}

		/// <summary>
		/// Снятие подписи в формате XML.
		/// </summary>
		/// <param name="_message">Подписанный документ.</param>
		/// <param name="_error">Сообщение об ошибке.</param>
		/// <returns>Данные.</returns>
		public static byte[] XmlDeSign(byte[] _message, out string _error)
		{
            // Removes every Signature element from the document and returns the remaining XML as
            // bytes. Signatures are not checked first. Returns null with the exception text on any
            // failure.
            _error = "";
            byte[] data = null;
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.PreserveWhitespace = true;
				doc.XmlResolver = null;
				using (MemoryStream mStream = new MemoryStream(_message))
				{
					using (StreamReader reader = new StreamReader(mStream))
					{
						doc.LoadXml(reader.ReadToEnd());
					}
				}
				// GetElementsByTagName returns a live list that shrinks as nodes are removed. The
				// count is therefore captured first and element 0 is removed on each pass, so with
				// 3 signatures the loop runs 3 times and each pass takes the current first one.
				XmlNodeList nodeList = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
				int count = nodeList.Count;
				for (int i = 0; i < count; i++)
				{
					XmlNode node = nodeList[0];
					// ReSharper disable PossibleNullReferenceException
					node.ParentNode.RemoveChild(node);
					// ReSharper restore PossibleNullReferenceException
				}

				// ReSharper disable AssignNullToNotNullAttribute
				using (MemoryStream mStream = new MemoryStream())
				{
					// Save uses the encoding named in the document's declaration when there is
					// one. The output bytes follow that declaration rather than necessarily being
					// UTF-8.
					doc.Save(mStream);
					data = mStream.ToArray();
				}
				// ReSharper restore AssignNullToNotNullAttribute
			}
			catch (Exception c)
			{
				_error = c.Message;
			}
			MemoryManagement.FlushMemory();
			return data;
		}

		/// <summary>
		/// Reads a public property by name through reflection. A missing property makes GetProperty
		/// return null, so the call throws NullReferenceException; a null src throws as well. Here
		/// it is used to reach SignedXml's SafeCanonicalizationMethods.
		/// </summary>
		public static object GetPropValue(object src, string propName)
		{
			return src.GetType().GetProperty(propName).GetValue(src, null);
        }

		/// <summary>
		/// Создаем XPath-трансформацию, позволяющую определить,
		/// не появились ли в XML-файле новые теги позднее - т.е.,
		/// проверить, был ли файл переподписан без нашего ведома.
		/// </summary>
		/// <returns>XPath-трансформация.</returns>
		private static XmlDsigXPathTransform CreateXPathTransform()
        {
            // The transform is built from a small XML fragment because XmlDsigXPathTransform takes
            // its expression and namespace declarations as nodes. The dsig prefix is declared on
            // the XPath element so the expression can name Signature in the signature namespace.
            XmlDocument xmlDoc = new XmlDocument();
            // not(ancestor-or-self::dsig:Signature) keeps every node that is not a Signature
            // element or inside one. The selected content is therefore the same however many
            // signatures the document carries.
            xmlDoc.LoadXml("<XPath xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\">not(ancestor-or-self::dsig:Signature)</XPath>");
            XmlElement xpathElem = (XmlElement)xmlDoc.SelectSingleNode("/XPath");

            XmlDsigXPathTransform xpathTransform = new XmlDsigXPathTransform();
            // LoadInnerXml receives the XPath element itself, selected with ".". The transform
            // reads the expression text and the in-scope prefix declarations from it.
            xpathTransform.LoadInnerXml(xpathElem.SelectNodes("."));
            return xpathTransform;
        }

        /// <summary>
		/// Проверка наличия электронной подписи в формат XML.
		/// </summary>
		/// <param name="_message">Подписанный документ.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns><see langword="true" /> - Подписи есть;
		/// <para><see langword="false" /> - Подписей нет.</para></returns>
		public static bool XmlVerify(byte[] _message, out string error)
        {
			// Parses the bytes with resolution off and checks every Signature element against the
			// document, using the key in each signature's KeyInfo. Returns true only when at least
			// one signature exists and every one loads and checks successfully. Examples: no
			// signatures gives false, two valid signatures give true, and one valid plus one
			// broken give false.
			error = string.Empty;
	        string _error = "";
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            try
            {
				using (MemoryStream mStream = new MemoryStream(_message))
				{
					using (StreamReader reader = new StreamReader(mStream))
					{
						doc.LoadXml(reader.ReadToEnd());
					}
				}
            }
            catch (Exception c)
            {
                error = CommonHelper.AddNewLine(error) + c.Message;
                MemoryManagement.FlushMemory();
                return false;
            }

			XmlNodeList nodeList = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
			bool result = true;
            bool exit = false;
            SignedXml signedXml = null;
			// exit records whether the loop ran at all. It is combined with result at the end, so
			// a document without signatures is not reported as verified.
			for (int i = 0; i < nodeList.Count; i++)
			{
                exit = true;
				try
				{
					signedXml = new SignedXml(doc);
					// A Signature element that cannot be loaded counts as a failed check, and the
					// loop moves on to the next one.
					signedXml.LoadXml((XmlElement)nodeList[i]);
				}
				catch (Exception c)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
					result = false;
					continue;
				}
			    // The XPath transform's URI is added to the accepted methods before
			    // CheckSignature, so signatures made by XmlSign, which use that transform, can be
			    // checked.
			    CorrectSafeCanonicalizationMethods(signedXml, out _error);
				// CheckSignature() takes the key from the signature's KeyInfo. It checks the
				// signature value and references, not the certificate's validity.
				if (!signedXml.CheckSignature())
				{
					result = false;
				}
			}

		    // _error holds only what the most recent CorrectSafeCanonicalizationMethods call
		    // reported, because each call resets it. That text is placed after any load errors.
		    if (_error.Length > 0)
		    {
                if (error.Length > 0)
                {
                    error = CommonHelper.AddNewLine(error) + _error;
                }
                else
                {
                    error = _error;
                }
		    }

			MemoryManagement.FlushMemory();
			// & on two bools gives the same result as && here; both flags must be true.
			return result & exit;
		}
		
		/// <summary>
		/// Проверка наличия электронной подписи в формат XML.
		/// </summary>
		/// <param name="doc">Документ.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns><see langword="true" /> - Подписи есть;
		/// <para><see langword="false" /> - Подписей нет.</para></returns>
		public static bool XmlVerify(XmlDocument doc, out string error)
        {
			// Runs the same checks as the byte-array overload on an already loaded document.
			// Setting PreserveWhitespace here does not bring back whitespace dropped when doc was
			// loaded, so doc must have been loaded with it on for the digests to match.
			error = string.Empty;
		    string _error = "";
            doc.PreserveWhitespace = true;
			XmlNodeList nodeList = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
			bool result = true;
            bool exit = false;
			SignedXml signedXml = null;
			for (int i = 0; i < nodeList.Count; i++)
			{
                exit = true;
				try
				{
					signedXml = new SignedXml(doc);
					signedXml.LoadXml((XmlElement)nodeList[i]);
				}
				catch (Exception c)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
					result = false;
					continue;
				}
			    CorrectSafeCanonicalizationMethods(signedXml, out _error);
				if (!signedXml.CheckSignature())
				{
					result = false;
				}
			}

		    if (_error.Length > 0)
		    {
                if (error.Length > 0)
                {
                    error = CommonHelper.AddNewLine(error) + _error;
                }
                else
                {
                    error = _error;
                }
		    }

			MemoryManagement.FlushMemory();
			return result & exit;
		}
		
		/// <summary>
		/// Проверка наличия электронной подписи в формат XML.
		/// </summary>
		/// <param name="doc">Документ.</param>
		/// <param name="certX509s">Сертификаты подписывающих.</param>
		/// <param name="error">Сообщение об ошибке.</param>
		/// <returns><see langword="true" /> - Подписи есть;
		/// <para><see langword="false" /> - Подписей нет.</para></returns>
		public static bool XmlVerify(XmlDocument doc, out X509CertificateList certX509s, out string error)
        {
			// Works like the other overloads and also collects the certificates found in each
			// checked signature's KeyInfo X509Data into certX509s, one list entry per certificate.
			// Self-issued certificates, whose Issuer equals Subject, are skipped.
			error = string.Empty;
			certX509s = new X509CertificateList();
			Valdeto.Mig.Model.X509Certificate x509;
			X509CertificateAtom x509atom;

		    string _error = "";
            doc.PreserveWhitespace = true;
			XmlNodeList nodeList = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
            bool result = true;
            bool exit = false;
			SignedXml signedXml = null;
			for (int i = 0; i < nodeList.Count; i++)
			{
                exit = true;
				try
				{
					signedXml = new SignedXml(doc);
					signedXml.LoadXml((XmlElement)nodeList[i]);
				}
				catch (Exception c)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
                    result = false;
                    continue;
				}
			    CorrectSafeCanonicalizationMethods(signedXml, out _error);
				if (!signedXml.CheckSignature())
				{
					result = false;
				}
				
                // Problems reading KeyInfo are logged but do not change the returned result.
                try
				{
					foreach (KeyInfoClause keyInfo in signedXml.KeyInfo)
					{
						KeyInfoX509Data clause = keyInfo as KeyInfoX509Data;
						if (clause != null)
						{
							foreach (X509Certificate2 candidate in clause.Certificates)
							{
                                if (!candidate.Issuer.Equals(candidate.Subject))
                                {
                                    x509 = new Valdeto.Mig.Model.X509Certificate();

                                    x509atom = new X509CertificateAtom();
                                    x509atom.X509 = candidate;
                                    // Valid takes the running result, which covers this signature
                                    // and every earlier one. With a failed first signature and a
                                    // good second one, both certificates are reported as not
                                    // valid.
                                    x509atom.Valid = result;
                                    x509.SignedX509.Add(x509atom);

                                    certX509s.ListX509.Add(x509);
                                }
							}
						}

					}
				}
				catch (Exception c)
				{
					error = CommonHelper.AddNewLine(error) + c.Message;
				}
			}

            if (_error.Length > 0)
            {
                if (error.Length > 0)
                {
                    error = CommonHelper.AddNewLine(error) + _error;
                }
                else
                {
                    error = _error;
                }
            }

			MemoryManagement.FlushMemory();
			return result & exit;
		}

		/// <summary>
		/// Adds the XPath transform URI to the SignedXml's SafeCanonicalizationMethods collection
		/// when the property exists, holds a Collection&lt;string&gt;, and does not already list
		/// the URI. Any reflection failure is reported only through error and leaves the signature
		/// object unchanged.
		/// </summary>
		private static void CorrectSafeCanonicalizationMethods(SignedXml _signedXml, out string error)
        {
            error = "";

            try
		    {
                object val = GetPropValue(_signedXml, "SafeCanonicalizationMethods");
                Collection<string> list = new Collection<string>();
                // If the property returns something other than a Collection<string>, nothing is
                // changed and no error is reported.
                if (val != null && val is Collection<string>)
                {
                    list = val as Collection<string>; 
                    bool exist = false;
                    // Scanning first keeps repeated calls on the same SignedXml from adding the
                    // URI twice.
                    foreach (var item in list)
                    {
                        if (item == "http://www.w3.org/TR/1999/REC-xpath-19991116")
                        { 
                            exist = true;
                        }
                    }
                    if (!exist)
                    {
                        list.Add("http://www.w3.org/TR/1999/REC-xpath-19991116");
                    }
                }
		    }
		    catch (Exception c)
		    {
                error = c.Message;
		    }
        }

		/// <summary>
		/// Хапись Xml в Byte [].
		/// </summary>
		/// <param name="_xml">XmlDocument.</param>
		/// <param name="_error">Сообщение об ошибке.</param>
		/// <returns>Byte [].</returns>
		public static byte[] Xml2Byte(XmlDocument _xml, out string _error)
		{
			// Serializes through OuterXml and UTF-8 GetBytes, which adds no byte order mark. A
			// declaration naming another encoding is kept as text even though the bytes are UTF-8.
			_error = "";
            byte[] result = null;
            try
		    {
                result = Encoding.UTF8.GetBytes(_xml.OuterXml);
		    }
		    catch (Exception c)
		    {
                _error = CommonHelper.AddNewLine(_error) + c.Message;
                result = null;
		    }
            return result;
        }

        /// <summary>
		/// Хапись Byte [] в Xml.
		/// </summary>
		/// <param name="_message">Byte [].</param>
		/// <param name="_error">Сообщение об ошибке.</param>
		/// <returns>XmlDocument.</returns>
		public static XmlDocument Byte2Xml(byte[] _message, out string _error)
		{
			// Mirror of Xml2Byte. It decodes with StreamReader, parses with whitespace preserved
			// and external resolution off, and returns null with error text when the bytes are not
			// well-formed XML.
			_error = "";
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            try
            {
				using (MemoryStream mStream = new MemoryStream(_message))
				{
					using (StreamReader reader = new StreamReader(mStream))
					{
						doc.LoadXml(reader.ReadToEnd());
					}
				}
            }
            catch (Exception c)
            {
                _error = CommonHelper.AddNewLine(_error) + c.Message;
                doc = null;
            }
            return doc;
        }

		/// <summary>
		/// Получить электронные подписи в формат XML.
		/// </summary>
		/// <param name="_message">Подписанный документ.</param>
		/// <param name="_error">Сообщение об ошибке.</param>
		/// <returns><see langword="null" /> - Подписей нет.</returns>
		public static XmlNodeList XmlSignature(byte[] _message, out string _error)
		{
			// Returns the document's Signature elements only when GetSignature finds at least one
			// and all check out. Otherwise it returns null, with parse errors added to _error.
			_error = "";
            XmlNodeList nodeList = null;

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;

            try
            {
				using (MemoryStream mStream = new MemoryStream(_message))
				{
					using (StreamReader reader = new StreamReader(mStream))
					{
						doc.LoadXml(reader.ReadToEnd());
					}
				}
                nodeList = GetSignature(doc, out _error);
            }
            catch (Exception c)
            {
                _error = CommonHelper.AddNewLine(_error) + c.Message;
                nodeList = null;
            }

            return nodeList;
		}

		/// <summary>
		/// Получить подписи документа в формате XML, если все они корректны.
		/// </summary>
		/// <param name="xmlDoc">Документ.</param>
		/// <param name="_error">Сообщение об ошибке.</param>
		/// <returns>Подписи; <see langword="null" /> - подписей нет или они некорректны.</returns>
		private static XmlNodeList GetSignature(XmlDocument xmlDoc, out string _error)
        {
			// Runs the same verification loop as XmlVerify. It returns the node list on success
			// and null when there is no signature or any check fails. The nodes still belong to
			// the caller's document, so they remain usable after return.
			_error = "";
			MemoryManagement.FlushMemory();
			xmlDoc.PreserveWhitespace = true;

			XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
		    bool result = true;
            bool exit = false;
		    SignedXml signedXml = null;
			for (int i = 0; i < nodeList.Count; i++)
			{
                exit = true;
				try
				{
					signedXml = new SignedXml(xmlDoc);
					signedXml.LoadXml((XmlElement)nodeList[i]);
				}
				catch (Exception c)
				{
					_error = CommonHelper.AddNewLine(_error) + c.Message;
                    result = false;
				}
				// The discard drops the error text from the canonicalization adjustment, so only
				// load errors reach _error.
				CorrectSafeCanonicalizationMethods(signedXml, out _);
				if (!signedXml.CheckSignature())
				{
					result = false;
				}
			}

			MemoryManagement.FlushMemory();

            // Example: one valid signature returns the list, while zero signatures or one failing
            // signature return null.
            if (!result || !exit)
            {
                nodeList = null;
            }

		    return nodeList;
		}

		#endregion
	}
}
