// Stand-in for Windows' certificate-enrollment COM library (CERTENROLLLib), which no registry
// serves and which COM would load. It keeps a distinguished name, parsed by .NET's
// X500DistinguishedName, so a malformed name throws.
using System.Security.Cryptography.X509Certificates;

namespace CERTENROLLLib
{
    public enum X500NameFlags
    {
        XCN_CERT_X500_NAME_STR
    }

    public class CX500DistinguishedName
    {
        public string Name { get; private set; }

        public void Encode(string strName, X500NameFlags nameFlags)
        {
            Name = new X500DistinguishedName(strName).Name;
        }
    }
}
