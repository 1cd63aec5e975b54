using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests
{
    /// <summary>
    /// RSA test certificates in Data/ (PFX, password "test"): Signer is "CN=Иван Петров, O=Valdeto", issued by
    /// "Valdeto Test CA"; Other is self-signed "CN=Other, O=Other".
    /// </summary>
    internal static class Certs
    {
        /// <summary>
        /// Both certificates load once, on first use of Certs. A missing file or a wrong password
        /// fails the type initializer for every test that touches Certs.
        /// </summary>
        public static readonly X509Certificate2 Signer = Load("signer.pfx");
        public static readonly X509Certificate2 Other = Load("other.pfx");

        private static X509Certificate2 Load(string name)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
            var collection = new X509Certificate2Collection();
            collection.Import(path, "test", X509KeyStorageFlags.Exportable);
            // A PFX can also carry chain certificates, so pick the one with a private key. First
            // throws if there is none.
            return collection.Cast<X509Certificate2>().First(c => c.HasPrivateKey);
        }
    }
}
