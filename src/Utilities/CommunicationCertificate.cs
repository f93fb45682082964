/*
 * Creates an RSA key pair when constructed, turns it into a PEM certificate signing request, then
 * builds the user certificate from a returned certificate PEM and key PEM, and installs it or an
 * embedded root certificate into an X509 certificate store. The constructor loads the root and
 * creates the key, so PrepareCsr works at once. CreateCert must run before any member that reads
 * _userCert: GetCert, GetCertAsBytes, the instance AddCertToStore, GetCertyficateStr and
 * GetCertyficateThumbprint.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AppUI.Utilities;

public class CommunicationCertificate
{
    private RSA _rsa { get; set; }

    private string _certRequest { get; set; }
    private string _privateKey { get; set; }
    private string _publicKey { get; set; }

    private X509Certificate2 _userCert { get; set; }
    private X509Certificate2 _rootCert { get; set; }

    public CommunicationCertificate(int keySize)
    {
        CreateRootCert();
        // One key serves every request from PrepareCsr. The PEM strings are exported once, right
        // after creation, so they always describe this key.
        _rsa = RSA.Create(keySize);
        _privateKey = _rsa.ExportPkcs8PrivateKeyPem();
        _publicKey = _rsa.ExportSubjectPublicKeyInfoPem();
    }

    public string PrepareCsr(string CN)
    {
        // Only CN varies; the other subject attributes are fixed. The request is signed with
        // SHA-256 and PKCS#1 v1.5 padding by the key from the constructor.
        var csRequest = new CertificateRequest(
            $"CN={CN}, O=Northwind Trust Ltd, OU=RalmeLin Biznes, L=HLB, C=PL",
            _rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Each call overwrites the previous request.
        _certRequest = csRequest.CreateSigningRequestPem();

        return _certRequest;
    }

    public X509Certificate2 CreateCert(string certPem, string keyPem, string? friendlyName = null)
    {
        // keyPem must hold the private key that matches the public key in certPem, or
        // CreateFromPem throws. An example is GetPrivateKeyPem's output paired with a certificate
        // issued for this object's CSR.
        _userCert = X509Certificate2.CreateFromPem(certPem, keyPem);

        if (friendlyName is not null)
        {
            _userCert.FriendlyName = "RalmeLin Biznes: " + friendlyName;
        }
        else
        {
            _userCert.FriendlyName = "RalmeLin Biznes";
        }

        return _userCert;
    }

    private void CreateRootCert()
    {
        var rootCertPem =
            @"-----BEGIN CERTIFICATE-----
MIIDLjCCAhagAwIBAgIJAPL4/u4wFijhMA0GCSqGSIb3DQEBDQUAMCcxEzARBgNV
BAMMCkRlZmF1bHQgQ0ExEDAOBgNVBAoMB0RlZmF1bHQwHhcNMTMwNjI2MTI1MjAw
WhcNMzMwNjI2MTI1MjAwWjAnMRMwEQYDVQQDDApEZWZhdWx0IENBMRAwDgYDVQQK
DAdEZWZhdWx0MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtPPXEAFC
0Jub3fF4Zj8LigA7II4LiyKIj6/7hUtcUzoALHQSlsshSRYE+DP3spGpXMMgHWMQ
fpDNrWyM82FAd6NlGpSEXKFVjW6QOcU348tQAWDQO4IaOQt9kADBSjvSPWsdE3u5
XRQHZYLxCjC0avDV9DHaWnVpuenwi5mlAU06oLzKCmWCbm80RyvJlM34PW6l8Zvm
utL7azZ2+MwnuOUCKYs646jfmyQHzCFI8ycRHnSh9URZpskmFDSi/c2KinCp7nwY
zKY6ZqAFAm8gCnQqva7Cu1cERQU6EG6xy62k8vOo3u03zyKbK3HO5BjCU1omyztu
Cuz/AZw22YFX5QIDAQABo10wWzAdBgNVHQ4EFgQUq/ynniJ4FHO5uqEVInGQfKXk
u9wwHwYDVR0jBBgwFoAUq/ynniJ4FHO5uqEVInGQfKXku9wwDAYDVR0TBAUwAwEB
/zALBgNVHQ8EBAMCAQYwDQYJKoZIhvcNAQENBQADggEBAHUYHiIk+pioUO3KXksq
ljo2/AHgDXyavBy+T7569UZhyvo6JLQgBbXVzZYXdlIk1H0C0669Z0Cq0GirTTtW
9oFl/gt55M9ce8krIKJy3lOV+hQi8K60pwRYjQPwfgdOgOXbOEd6Ddtnje/jj4zQ
DFHyFzF1wEVU9CS7HZ4EBWgAYPldx2xYXg7h9OC8rPg3hGFGnPPuttpAiXZyn3pO
20rqi52OT6gmRKOpTdo5Yp6+EtK5MksnSgiP8MIWOAQixDG9i0/P7Ul9PZ0yahcz
lTNwajI7gaacC4++2psHAbgKkRMSnApvs6LQtEJOTDEhcjReE36ByCWSEjyA7sNb
3lM=
-----END CERTIFICATE-----";

        // Parsed from the certificate alone, so it has no private key. Only AddRootCertToStore
        // uses it.
        _rootCert = X509Certificate2.CreateFromPem(rootCertPem);
    }

    public X509Certificate2 GetCert()
    {
        return _userCert;
    }

    public byte[] GetCertAsBytes(string certPswd)
    {
        // If CreateCert has not run, _userCert is null and the static overload throws
        // ArgumentNullException.
        return GetCertAsBytes(_userCert, certPswd);
    }

    public static byte[] GetCertAsBytes(X509Certificate2 cert, string certPswd)
    {
        ArgumentNullException.ThrowIfNull(cert);

        // A PFX export includes the private key when the certificate has one, protected by
        // certPswd.
        return cert.Export(X509ContentType.Pfx, certPswd);
    }

    public void AddRootCertToStore(StoreLocation storeLocation)
    {
        AddCertToStore(_rootCert, StoreName.Root, storeLocation);
    }

    public void AddCertToStore(StoreName storeName, StoreLocation storeLocation)
    {
        AddCertToStore(_userCert, storeName, storeLocation);
    }

    public static void AddCertToStore(string pathToFile, StoreName storeName)
    {
        AddCertToStore(pathToFile, storeName, StoreLocation.CurrentUser);
    }

    public static void AddCertToStore(string pathToFile, StoreName storeName, StoreLocation storeLocation)
    {
        AddCertToStore(new X509Certificate2(pathToFile), storeName, storeLocation);
    }

    public static void AddCertToStore(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
    {
        ArgumentNullException.ThrowIfNull(cert);

        // A certificate from CreateFromPem carries an ephemeral key. Round-tripping through PFX
        // with PersistKeySet keeps the key attached to the stored certificate after this process
        // ends.
        if (cert.HasPrivateKey)
        {
            byte[] pkcs12Bytes = cert.Export(X509ContentType.Pfx, "");

            X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;
            // A machine store needs the key in the machine key set rather than in the user's
            // profile.
            if (storeLocation == StoreLocation.LocalMachine)
            {
                keyStorageFlags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;
            }

            cert = new X509Certificate2(pkcs12Bytes, "", keyStorageFlags);
        }

        var store = new X509Store(storeName, storeLocation);
        // OpenExistingOnly makes Open throw for a store that does not exist instead of creating
        // it.
        store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

        // A certificate with the same thumbprint is left as it is, so adding it again does
        // nothing.
        if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0)
        {
            store.Add(cert);
        }

        store.Close();
    }

    public string GetPrivateKeyPem()
    {
        return _privateKey;
    }

    public string GetPublicKeyPem()
    {
        return _publicKey;
    }

    public string GetCertyficateStr()
    {
        return _userCert.ToString(true);
    }

    public string GetCertyficateThumbprint()
    {
        // A 40-character thumbprint becomes 20 pairs, which joined with spaces make 59 characters.
        // Splitting at 30 gives a first line of 10 pairs plus a trailing space and a second line
        // of the last 10 pairs.
        var splittedParts = _userCert.Thumbprint.SplitInParts(2);
        splittedParts = string.Join(" ", splittedParts).SplitInParts(30);

        return string.Join(Environment.NewLine, splittedParts);
    }
}
