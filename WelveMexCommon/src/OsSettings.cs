/*
 * Holds the shared text encoding, UTF-8 by default, that OsFile uses when reading XML.
 */
using System.Text;

namespace WelveMex.Common
{
    public static class OsSettings
    {
        public static Encoding Encoding { get; set; } = Encoding.UTF8;
    }
}
