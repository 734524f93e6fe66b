using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using CERTENROLLLib;

namespace PrxCertificateLib
{
    /// <summary>
    /// Creates self-signed certificates in the local machine's personal store (My), where IIS
    /// finds them, and lets accounts read their private keys. Both need Windows.
    /// </summary>
    public class CertificateUtils
    {
        public enum ProviderType
        {
            RSA
        }

        // The CNG key property that holds the key's security descriptor, and the option that reads
        // and writes only its access list (DACL_SECURITY_INFORMATION).
        private const string SecurityDescriptorProperty = "Security Descr";
        private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;

        // IIS's worker process group, IIS_IUSRS, and the read right on a key (GENERIC_READ).
        private const string IisWorkerGroupSid = "S-1-5-32-568";
        private const int GenericRead = unchecked((int)0x80000000);

        /// <summary>
        /// Returns the new certificate's thumbprint. The RSA key is persisted as a machine key
        /// under a new name, so the stored certificate keeps its private key.
        /// </summary>
        public string CreateSelfSignedCertificate(CX500DistinguishedName subjectName, List<string> dnsNames, string friendlyName, bool exportable, ProviderType providerType, int keyLength, int validityDays)
        {
            CngKeyCreationParameters keyParameters = new CngKeyCreationParameters();
            keyParameters.KeyCreationOptions = CngKeyCreationOptions.MachineKey;
            keyParameters.ExportPolicy = exportable ? CngExportPolicies.AllowExport : CngExportPolicies.None;
            keyParameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(keyLength), CngPropertyOptions.None));

            using (CngKey key = CngKey.Create(CngAlgorithm.Rsa, Guid.NewGuid().ToString(), keyParameters))
            using (RSACng rsa = new RSACng(key))
            {
                CertificateRequest request = new CertificateRequest(new X500DistinguishedName(subjectName.Name), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder alternativeNames = new SubjectAlternativeNameBuilder();
                foreach (string dnsName in dnsNames)
                {
                    alternativeNames.AddDnsName(dnsName);
                }
                request.CertificateExtensions.Add(alternativeNames.Build());

                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(validityDays)))
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    certificate.FriendlyName = friendlyName;
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                    return certificate.Thumbprint;
                }
            }
        }

        public void SetPrivateKeyAccessRightReadForTheIIS(string thumbprint)
        {
            AddPrivateKeyReadRule(thumbprint, new SecurityIdentifier(IisWorkerGroupSid));
        }

        public void SetPrivateKeyAccessRightReadForTheUser(string thumbprint, string userName)
        {
            AddPrivateKeyReadRule(thumbprint, (SecurityIdentifier)new NTAccount(userName).Translate(typeof(SecurityIdentifier)));
        }

        private void AddPrivateKeyReadRule(string thumbprint, SecurityIdentifier account)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                using (X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)[0])
                using (RSACng rsa = (RSACng)certificate.GetRSAPrivateKey())
                {
                    CommonSecurityDescriptor security = new CommonSecurityDescriptor(false, false, rsa.Key.GetProperty(SecurityDescriptorProperty, DaclSecurityInformation).GetValue(), 0);
                    security.DiscretionaryAcl.AddAccess(AccessControlType.Allow, account, GenericRead, InheritanceFlags.None, PropagationFlags.None);
                    byte[] descriptor = new byte[security.BinaryLength];
                    security.GetBinaryForm(descriptor, 0);
                    rsa.Key.SetProperty(new CngProperty(SecurityDescriptorProperty, descriptor, DaclSecurityInformation));
                }
            }
        }
    }
}
