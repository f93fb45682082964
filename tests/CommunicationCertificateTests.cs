/*
 * Tests for CommunicationCertificate cover key generation, CSR creation for a user id, joining a
 * CA-signed certificate with the private key, installing certificates into CurrentUser stores, and
 * PFX export. SignCsr acts as a throwaway CA that turns a CSR into a signed certificate PEM.
 * JoinedCert chains PrepareCsr, SignCsr and CreateCert to give the later tests a certificate that
 * holds its private key. Off Windows, setting FriendlyName throws PlatformNotSupportedException,
 * so tests either expect that exception or swallow it after the key is already joined.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AppUI.Utilities;
using Xunit;

namespace AppUI.Tests
{
    public class CommunicationCertificateTests
    {
        /// <summary>
        /// Thumbprint of the root CA that AddRootCertToStore installs; the store test searches for
        /// it and removes it by it during cleanup.
        /// </summary>
        private const string RootCaThumbprint = "DA2CB7342A364E3604C80C82A2060AE0FE23CC84";

        [Fact]
        public void PrepareCsr_SignsRequestForUserIdWithOwnKey()
        {
            var userCert = new CommunicationCertificate(2048);

            // Loading with the default options also checks the CSR's own signature, so a request
            // not signed by the matching key would fail here.
            var request = CertificateRequest.LoadSigningRequestPem(userCert.PrepareCsr("abc"), HashAlgorithmName.SHA256);

            Assert.Equal("CN=abc, O=Northwind Trust Ltd, OU=RalmeLin Biznes, L=HLB, C=PL", request.SubjectName.Name);
            // The CSR must carry this object's own public key, not a newly generated one.
            Assert.Equal(userCert.GetPublicKeyPem(), request.PublicKey.GetRSAPublicKey().ExportSubjectPublicKeyInfoPem());
        }

        [Fact]
        public void CreateCert_JoinsSignedCertWithPrivateKey()
        {
            var userCert = new CommunicationCertificate(2048);
            string certPem = SignCsr(userCert.PrepareCsr("abc"));

            // On Windows the friendly name is the fixed prefix followed by the given name;
            // elsewhere the same call throws.
            if (OperatingSystem.IsWindows())
            {
                Assert.Equal("RalmeLin Biznes: x", userCert.CreateCert(certPem, userCert.GetPrivateKeyPem(), "x").FriendlyName);
            }
            else
            {
                Assert.Throws<PlatformNotSupportedException>(() => userCert.CreateCert(certPem, userCert.GetPrivateKeyPem(), "x"));
            }

            // This holds on every platform, because the key is joined before the FriendlyName step
            // that can throw.
            Assert.True(userCert.GetCert().HasPrivateKey);
            // The 40 hex digits are shown as 20 space-separated pairs over two lines: 10 pairs
            // each followed by a space give 30 characters, and the last 10 pairs give 29.
            string[] lines = userCert.GetCertyficateThumbprint().Split(Environment.NewLine);
            Assert.Equal(new[] { 30, 29 }, lines.Select(line => line.Length));
            // Joining the lines and removing the spaces must give back the real thumbprint.
            Assert.Equal(userCert.GetCert().Thumbprint, string.Concat(lines).Replace(" ", ""));
        }

        [Fact]
        public void CreateCert_CertSignedForAnotherKeyPair_Throws()
        {
            // This certificate is signed for a different key pair than userCert's.
            string otherCertPem = SignCsr(new CommunicationCertificate(2048).PrepareCsr("abc"));
            var userCert = new CommunicationCertificate(2048);
            // This gives userCert the same steps as in the success case, so the key mismatch is
            // the only difference.
            userCert.PrepareCsr("abc");

            // CreateCert must reject a certificate whose public key does not match the private
            // key.
            Assert.Throws<CryptographicException>(() => userCert.CreateCert(otherCertPem, userCert.GetPrivateKeyPem()));
        }

        [Fact]
        public void AddToStores_InstallsRootCaAndCertWithKeyOnce()
        {
            var userCert = JoinedCert();
            // On Linux the CurrentUser stores may not exist yet; see CreateStore.
            if (OperatingSystem.IsLinux())
            {
                CreateStore(StoreName.Root);
                CreateStore(StoreName.My);
            }

            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // Installing twice checks that repeated calls do not add duplicates, which
                // Assert.Single confirms.
                for (int i = 0; i < 2; i++)
                {
                    userCert.AddRootCertToStore(StoreLocation.CurrentUser);
                    userCert.AddCertToStore(StoreName.My, StoreLocation.CurrentUser);
                }

                root.Open(OpenFlags.ReadWrite);
                my.Open(OpenFlags.ReadWrite);
                Assert.Single(root.Certificates.Find(X509FindType.FindByThumbprint, RootCaThumbprint, false));
                Assert.True(Assert.Single(my.Certificates.Find(X509FindType.FindByThumbprint, userCert.GetCert().Thumbprint, false)).HasPrivateKey);
            }
            finally
            {
                // Cleanup runs even if the asserts fail, because these are the user's real stores.
                root.RemoveRange(root.Certificates.Find(X509FindType.FindByThumbprint, RootCaThumbprint, false));
                my.RemoveRange(my.Certificates.Find(X509FindType.FindByThumbprint, userCert.GetCert().Thumbprint, false));
            }
        }

        [Fact]
        public void GetCertAsBytes_SavesPfxThatOpensWithPasswordOnly()
        {
            var userCert = JoinedCert();
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "abc.pfx");

            // Writes the exported PFX bytes to a new file.
            FileHelper.CreateNewFileAndWriteTextUsingStream(path, userCert.GetCertAsBytes("pw"));

            using var loaded = X509CertificateLoader.LoadPkcs12FromFile(path, "pw");
            Assert.True(loaded.HasPrivateKey);
            Assert.Equal(userCert.GetCert().Thumbprint, loaded.Thumbprint);
            // Any other password must fail to open the file.
            Assert.ThrowsAny<CryptographicException>(() => X509CertificateLoader.LoadPkcs12FromFile(path, "wrong"));
        }

        /// <summary>
        /// Windows has the CurrentUser stores from the start; on Linux a store exists once .NET has
        /// written to it, so a placeholder is added and removed.
        /// </summary>
        private static void CreateStore(StoreName storeName)
        {
            // The placeholder is a one-day self-signed certificate that is added and then removed
            // at once, so the store is left empty.
            using var store = new X509Store(storeName, StoreLocation.CurrentUser);
            using var key = RSA.Create(2048);
            using var placeholder = new CertificateRequest("CN=Placeholder", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
            store.Open(OpenFlags.ReadWrite);
            store.Add(placeholder);
            store.Remove(placeholder);
        }

        private static CommunicationCertificate JoinedCert()
        {
            var userCert = new CommunicationCertificate(2048);
            string certPem = SignCsr(userCert.PrepareCsr("abc"));
            try
            {
                // The exception filter swallows the error only off Windows; on Windows it still
                // fails the test.
                userCert.CreateCert(certPem, userCert.GetPrivateKeyPem());
            }
            catch (PlatformNotSupportedException) when (!OperatingSystem.IsWindows())
            {
                // The key is joined before the FriendlyName that Linux refuses.
            }

            return userCert;
        }

        private static string SignCsr(string csrPem)
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Basic constraints mark this certificate as a CA, so it can issue the signed
            // certificate.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

            // PKCS#1 padding is needed because the RSA CA key signs the new certificate in Create.
            var request = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1);
            // The validity window from one hour ago to 30 days ahead lies inside the CA's window
            // of one day ago to one year ahead, which Create requires. The bytes are the serial
            // number.
            using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30), new byte[] { 1, 2, 3, 4 });

            return signed.ExportCertificatePem();
        }
    }
}
