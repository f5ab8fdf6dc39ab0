using System.Security.Cryptography;
using System.Windows.Forms;

namespace War3MapCheck
{
    /// <summary>
    /// Fields default to empty strings so readers never see null for fields that were never filled.
    /// </summary>
    internal sealed class UpdateInfo
    {
        public string VersionText = "";
        public string Url = "";
        public string UrlAlt = "";
        public string Sha256 = "";
        public string Notes = "";
        public string Date = "";
    }
}
