/*
 * Declares the managed side of the CryptoPro CAdES native interface: sequential structs whose
 * field order mirrors cades.h, and P/Invoke entry points in cades.dll that take them.
 * Message-level structs reach the CAdES-level ones only through IntPtr fields. A caller must
 * therefore place each inner struct in unmanaged memory and keep it there until the call returns.
 * Blobs and verification info come back as native pointers owned by the library until they are
 * released with CadesFreeBlob or CadesFreeVerificationInfo.
 */
using System;
using System.Runtime.InteropServices;

namespace Valdeto.Mig.Utilites
{
    /// <summary>
    /// КриптоПро CAdES (cades.dll): структуры cades.h и вызовы.
    /// </summary>
    public static class CadesHelper
    {
        /// <summary>
        /// Тип подписи CAdES; значения совпадают с TrustHelper.Cades.
        /// </summary>
        public enum CADES_TYPE
        {
            /// <summary>
            /// These values are passed as the uint dwCadesType of CADES_SIGN_PARA or
            /// CADES_VERIFICATION_PARA, so the numbers must stay equal to the native constants.
            /// </summary>
            CADES_BES = 0,
            CADES_X_LONG_TYPE_1 = 1
        }

        /// <summary>
        /// Статус успешной проверки подписи (CADES_VERIFICATION_INFO.dwStatus).
        /// </summary>
        public const uint CADES_VERIFY_SUCCESS = 0;

        /// <summary>
        /// Every struct here starts with dwSize, the CryptoAPI convention where the caller stores
        /// the struct's marshalled size, such as Marshal.SizeOf of the type. Changing field order
        /// or types would make the native side read the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_SERVICE_CONNECTION_PARA
        {
            public uint dwSize;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wszUri;
            public IntPtr pAuthPara;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_SIGN_PARA
        {
            public uint dwSize;
            public uint dwCadesType;
            public IntPtr pSignerCert;
            /// <summary>
            /// Marshalled as a null-terminated ANSI string, unlike wszUri above, which is UTF-16.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string szHashAlgorithm;
            public IntPtr hAdditionalStore;
            public IntPtr pTspConnectionPara;
            public IntPtr pProxyPara;
            public IntPtr pCadesExtraPara;
            public uint cAdditionalOCSPServices;
            public IntPtr rgAdditionalOCSPServices;
        }

        /// <summary>
        /// pCadesSignPara holds the address of a CADES_SIGN_PARA laid out as above.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_SIGN_MESSAGE_PARA
        {
            public uint dwSize;
            public IntPtr pSignMessagePara;
            public IntPtr pCadesSignPara;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_COSIGN_PARA
        {
            public uint dwSize;
            public IntPtr pSigner;
            public IntPtr pCadesSignPara;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_ENCODE_INFO
        {
            public uint dwSize;
            public IntPtr pSignedEncodeInfo;
            public uint cSignerCerts;
            public IntPtr rgSignerCerts;
            public uint cHashAlgorithms;
            public IntPtr rgHashAlgorithms;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_ENHANCE_MESSAGE_PARA
        {
            public uint dwSize;
            public uint dwMsgEncodingType;
            public IntPtr pCadesSignPara;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_VERIFICATION_PARA
        {
            public uint dwSize;
            public IntPtr pProxyPara;
            public IntPtr hStore;
            /// <summary>
            /// A bool field marshals as a four-byte Win32 BOOL by default, which keeps the
            /// following dwCadesType at the native offset.
            /// </summary>
            public bool bReserved2;
            public uint dwCadesType;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_VERIFY_MESSAGE_PARA
        {
            public uint dwSize;
            public IntPtr pVerifyMessagePara;
            public IntPtr pCadesVerifyPara;
        }

        /// <summary>
        /// Filled by the library and returned by pointer from the verify calls. Read it with
        /// Marshal.PtrToStructure and compare dwStatus with CADES_VERIFY_SUCCESS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_VERIFICATION_INFO
        {
            public uint dwSize;
            public uint dwStatus;
            public IntPtr pSignerCert;
            public IntPtr pSigningTime;
            public IntPtr pReserved;
            public IntPtr pSignatureTimeStampTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CADES_VIEW_SIGNATURE_PARA
        {
            public uint dwSize;
            public uint dwMsgEncodingType;
            public IntPtr hCryptProv;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error return the native error code after a false
        /// result. rgpbToBeSigned and rgcbToBeSigned are parallel arrays of cToBeSigned pointers
        /// and lengths. ppSignedBlob receives a library-owned blob to be released with
        /// CadesFreeBlob.
        /// </summary>
        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesSignMessage(ref CADES_SIGN_MESSAGE_PARA pSignPara, bool fDetachedSignature, uint cToBeSigned, IntPtr[] rgpbToBeSigned, int[] rgcbToBeSigned, out IntPtr ppSignedBlob);

        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesFreeBlob(IntPtr pBlob);

        /// <summary>
        /// Returns a message handle; pvMsgEncodeInfo carries the address of a CADES_ENCODE_INFO.
        /// </summary>
        [DllImport("cades.dll", SetLastError = true)]
        public static extern IntPtr CadesMsgOpenToEncode(uint dwMsgEncodingType, uint dwFlags, IntPtr pvMsgEncodeInfo, uint pszInnerContentObjID, IntPtr pStreamInfo);

        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesMsgEnhanceSignature(IntPtr hCryptMsg, uint dwSignerIndex, IntPtr pCadesSignPara);

        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesMsgAddEnhancedSignature(IntPtr hCryptMsg, ref CADES_COSIGN_PARA pCadesCosignPara);

        /// <summary>
        /// Enhances the one signer chosen by dwSignerIndex, while CadesEnhanceMessageAll below
        /// enhances every signer; both hand back a new blob through ppEnhancedBlob.
        /// </summary>
        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesEnhanceMessage(ref CADES_ENHANCE_MESSAGE_PARA pEnhancePara, uint dwSignerIndex, IntPtr pbSignedBlob, uint cbSignedBlob, out IntPtr ppEnhancedBlob);

        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesEnhanceMessageAll(ref CADES_ENHANCE_MESSAGE_PARA pEnhancePara, IntPtr pbSignedBlob, uint cbSignedBlob, out IntPtr ppEnhancedBlob);

        /// <summary>
        /// ppContent receives the embedded content, freed with CadesFreeBlob. ppVerificationInfo
        /// receives a CADES_VERIFICATION_INFO, freed with CadesFreeVerificationInfo.
        /// </summary>
        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesVerifyMessage(ref CADES_VERIFY_MESSAGE_PARA pVerifyPara, int dwSignerIndex, IntPtr pbSignedBlob, uint cbSignedBlob, out IntPtr ppContent, out IntPtr ppVerificationInfo);

        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesVerifyDetachedMessage(ref CADES_VERIFY_MESSAGE_PARA pVerifyPara, int dwSignerIndex, IntPtr pbDetachedSignBlob, uint cbDetachedSignBlob, uint cToBeSigned, IntPtr[] rgpbToBeSigned, int[] rgcbToBeSigned, out IntPtr ppVerificationInfo);

        [DllImport("cades.dll", SetLastError = true)]
        public static extern bool CadesFreeVerificationInfo(IntPtr pVerificationInfo);

        /// <summary>
        /// CharSet.Unicode marshals title as UTF-16 for this and the detached variant.
        /// </summary>
        [DllImport("cades.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CadesUIDisplaySignatures(ref CADES_VIEW_SIGNATURE_PARA pDisplayPara, IntPtr pbSignedBlob, uint cbSignedBlob, IntPtr hwndParent, string title);

        [DllImport("cades.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CadesUIDisplaySignaturesDetached(ref CADES_VIEW_SIGNATURE_PARA pDisplayPara, IntPtr pbDetachedSignBlob, uint cbDetachedSignBlob, uint cToBeSigned, IntPtr[] rgpbToBeSigned, int[] rgcbToBeSigned, IntPtr hwndParent, string title);
    }
}
