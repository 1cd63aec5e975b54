/*
 * Declares the CryptoAPI constants, structures and crypt32/advapi32 entry points needed to sign,
 * decode and verify PKCS #7 messages by P/Invoke. The structures are laid out sequentially so
 * their fields line up with the native ones. Each cbSize field must hold Marshal.SizeOf of its own
 * struct, because the IntPtr fields make that size differ between 32-bit and 64-bit processes. A
 * decode runs CryptMsgOpenToDecode, then CryptMsgUpdate, then CryptMsgGetParam, and ends with
 * CryptMsgClose on the same handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Valdeto.Mig.Utilites
{
    /// <summary>
    /// Windows CryptoAPI (crypt32.dll, advapi32.dll): структуры wincrypt.h и вызовы.
    /// </summary>
    public static class CryptoApiHelper
    {
        /// <summary>
        /// PKCS_7_ASN_ENCODING | X509_ASN_ENCODING.
        /// </summary>
        public const uint MY_ENCODING_TYPE = 0x00010000 | 0x00000001;

        /// <summary>
        /// Алгоритм хеширования ГОСТ Р 34.11-94.
        /// </summary>
        public const string szOID_CP_GOST_R3411 = "1.2.643.2.2.9";

        /// <summary>
        /// Marks a signed message as detached: the content is not carried inside it and has to be
        /// supplied again on verification.
        /// </summary>
        public const uint CMSG_DETACHED_FLAG = 0x00000004;
        /// <summary>
        /// Parameter type for CryptMsgGetParam that asks for the message content itself.
        /// </summary>
        public const uint CMSG_CONTENT_PARAM = 2;

        /// <summary>
        /// Count-and-pointer pair for any run of bytes; pbData points into unmanaged memory that
        /// the caller keeps alive while the blob is in use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPTOAPI_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_SIGN_MESSAGE_PARA
        {
            public int cbSize;
            public uint dwMsgEncodingType;
            public IntPtr pSigningCert;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public IntPtr pvHashAuxInfo;
            /// <summary>
            /// Each c... field is a count, and the rg... field after it points to an array of that
            /// many entries; a zero count goes with IntPtr.Zero.
            /// </summary>
            public int cMsgCert;
            public IntPtr rgpMsgCert;
            public int cMsgCrl;
            public IntPtr rgpMsgCrl;
            public int cAuthAttr;
            public IntPtr rgAuthAttr;
            public int cUnauthAttr;
            public IntPtr rgUnauthAttr;
            public uint dwFlags;
            public uint dwInnerContentType;
        }

        /// <summary>
        /// pbCertEncoded points to cbCertEncoded bytes of DER data owned by the native context, not
        /// by managed code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public int cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CMSG_SIGNER_ENCODE_INFO
        {
            public int cbSize;
            public IntPtr pCertInfo;
            public IntPtr hCryptProv;
            public int dwKeySpec;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public IntPtr pvHashAuxInfo;
            public int cAuthAttr;
            public IntPtr rgAuthAttr;
            public int cUnauthAttr;
            public IntPtr rgUnauthAttr;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CMSG_SIGNED_ENCODE_INFO
        {
            public int cbSize;
            public int cSigners;
            public IntPtr rgSigners;
            public int cCertEncoded;
            public IntPtr rgCertEncoded;
            public int cCrlEncoded;
            public IntPtr rgCrlEncoded;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_VERIFY_MESSAGE_PARA
        {
            public uint cbSize;
            public uint dwMsgAndCertEncodingType;
            public IntPtr hCryptProv;
            public IntPtr pfnGetSignerCertificate;
            public IntPtr pvGetArg;
        }

        /// <summary>
        /// Unicode entry point; on false the cause is read with Marshal.GetLastWin32Error, and a
        /// handle obtained here is given back with CryptReleaseContext.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, int dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        /// <summary>
        /// Returns IntPtr.Zero on failure; any other handle must reach CryptMsgClose once decoding
        /// is done.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr hCryptProv, IntPtr pRecipientInfo, IntPtr pStreamInfo);

        /// <summary>
        /// fFinal must be true on the last or only block, otherwise the message is unfinished and
        /// its parameters cannot be read.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgUpdate(IntPtr hCryptMsg, byte[] pbData, uint cbData, bool fFinal);

        /// <summary>
        /// Usually called twice: first with pvData as IntPtr.Zero to learn the size in pcbData,
        /// then with a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex, IntPtr pvData, ref uint pcbData);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgClose(IntPtr hCryptMsg);
    }
}
