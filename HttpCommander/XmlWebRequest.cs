/*
 * Declares a public class holding nothing but an empty constructor.
 */
namespace HttpCommander
{
    public class XmlWebRequest
    {
        public XmlWebRequest()
        {
        }
    }
}
