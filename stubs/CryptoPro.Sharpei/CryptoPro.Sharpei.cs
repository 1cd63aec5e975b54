// Stand-in for CryptoPro .NET (CryptoPro.Sharpei), not the vendor's library.
// It holds only the members that Valdeto.Mig.Utilites.TrustHelper.Encrypt and Decrypt use.
// Every call that would need the CryptoPro CSP GOST provider throws CryptographicException,
// as the real library does on a machine where CryptoPro CSP is not installed.
using System;
using System.Security.Cryptography;

namespace CryptoPro.Sharpei
{
    internal static class Csp
    {
        internal static CryptographicException NotInstalled()
        {
            return new CryptographicException("CryptoPro CSP is not installed.");
        }
    }

    /// <summary>
    /// Параметры ключа ГОСТ Р 34.10.
    /// </summary>
    [Serializable]
    public class Gost3410Parameters
    {
    }

    /// <summary>
    /// Метод экспорта (обёртки) симметричного ключа.
    /// </summary>
    public enum GostKeyWrapMethod
    {
        CryptoProKeyWrap
    }

    /// <summary>
    /// Асимметричный алгоритм ГОСТ Р 34.10.
    /// </summary>
    public abstract class Gost3410 : AsymmetricAlgorithm
    {
        public abstract Gost3410Parameters ExportParameters(bool includePrivateParameters);
    }

    /// <summary>
    /// Симметричный алгоритм ГОСТ 28147-89.
    /// </summary>
    public abstract class Gost28147 : SymmetricAlgorithm
    {
        public static new Gost28147 Create()
        {
            throw Csp.NotInstalled();
        }
    }

    /// <summary>
    /// Общий секрет согласования ключей ГОСТ Р 34.10.
    /// </summary>
    public abstract class GostSharedSecretAlgorithm
    {
        public abstract byte[] Wrap(SymmetricAlgorithm alg, GostKeyWrapMethod method);

        public abstract SymmetricAlgorithm Unwrap(byte[] wrapped, GostKeyWrapMethod method);
    }

    /// <summary>
    /// Ключ ГОСТ Р 34.10 в контейнере криптопровайдера.
    /// </summary>
    public sealed class Gost3410CryptoServiceProvider : Gost3410
    {
        public Gost3410CryptoServiceProvider(CspParameters parameters)
        {
            throw Csp.NotInstalled();
        }

        public override Gost3410Parameters ExportParameters(bool includePrivateParameters)
        {
            throw Csp.NotInstalled();
        }

        public GostSharedSecretAlgorithm CreateAgree(Gost3410Parameters alg)
        {
            throw Csp.NotInstalled();
        }
    }
}
