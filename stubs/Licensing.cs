// Stand-in for the maker's licensing library, which can't be had here: a licence check that
// always refuses. It holds only the member that Config.LicenseCheck calls.
using System.Xml;

namespace Donaubauer
{
    public class Licensing
    {
        /// <summary>
        /// Refuses every licence: returns false and hands back no document.
        /// </summary>
        public bool CheckLicenceSignatureOnly(string licence, out XmlDocument document)
        {
            document = null;
            return false;
        }
    }
}
