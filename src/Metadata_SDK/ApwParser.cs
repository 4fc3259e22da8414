using System;
using System.IO;
using System.Xml;

namespace Metadata_SDK
{
    /// <summary>
    /// Parser for an Aspen Plus document (.apw). The document holds the backup text, which is read
    /// by BkpParser's own parsing; unlike a backup it need not start with the header line that
    /// carries the VERSION, so none is looked for.
    /// </summary>
    public class ApwParser : BkpParser
    {
        public override XmlDocument Open(String filename)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                return Open(file);
            }
        }
    }
}
