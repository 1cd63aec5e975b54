/*
 * Runs a sign, verify and unsign round trip from the command line. It loads the file's bytes and a
 * certificate from the PFX with its password, passes them to TrustHelper.PkcsSign, and writes the
 * returned signature next to the file with a .p7s suffix. The same bytes and signature then go to
 * PkcsVerify, whose signer list is printed. The signature alone then goes to PkcsDeSign, whose
 * output is compared with the file. Exit code 2 means wrong arguments, 1 means any failure or
 * mismatch, and 0 means a matching round trip.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Valdeto.Mig.Model;
using Valdeto.Mig.Utilites;

namespace Example
{
    /// <summary>
    /// Signs FILE with the PFX's certificate into FILE.p7s, verifies the signature and takes the content back.
    /// Usage: Example.exe FILE PFX PASSWORD
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Example.exe FILE PFX PASSWORD");
                return 2;
            }

            byte[] content;
            X509Certificate2 certificate;
            try
            {
                content = File.ReadAllBytes(args[0]);
                certificate = new X509Certificate2(args[1], args[2]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            string error;
            byte[] signature = TrustHelper.PkcsSign(content, certificate, false, out error);
            // Each TrustHelper call here reports failure by a null result, with the reason left in
            // error.
            if (signature == null)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
            File.WriteAllBytes(args[0] + ".p7s", signature);

            X509CertificateList signers;
            bool valid = TrustHelper.PkcsVerify(content, signature, false, out error, out signers);
            // Flattens every entry's SignedX509 into one sequence, so nested signers print on one
            // level.
            foreach (X509CertificateAtom signer in signers.ListX509.SelectMany(x => x.SignedX509))
            {
                // A signer without a certificate prints an empty name.
                string name = signer.X509 != null ? TrustHelper.GetValueFromSubjectX509(signer.X509.Subject, TrustHelper.Subject.CN) : "";
                Console.WriteLine("{0}: {1}", name, signer.Valid ? "valid" : "not valid");
            }
            // error is printed to standard output even when verification passed.
            Console.WriteLine(error);
            if (!valid)
            {
                return 1;
            }

            byte[] signedContent = TrustHelper.PkcsDeSign(signature, out error);
            if (signedContent == null)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
            // The comparison is byte by byte, so exit code 0 needs exactly the original content.
            bool same = signedContent.SequenceEqual(content);
            Console.WriteLine(same ? "The signed content equals the file." : "The signed content differs from the file.");
            return same ? 0 : 1;
        }
    }
}
