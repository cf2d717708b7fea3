using System.IOSimpleExtension;

namespace HttpCommander
{
    public class XmlWebRequest
    {
        public XmlWebRequest()
        {
        }
    }
}
