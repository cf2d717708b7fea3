using System;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace HttpCommander
{
    /// <summary>
    /// An exception as an element of the error log (Errors.xml): named by the exception type, with the date, the URL
    /// of the request, the message, the stack trace (Info) and the inner exception.
    /// </summary>
    public partial class ExceptionXElement
    {
        /// <summary>
        /// The element is named by the exception's full type name, encoded with
        /// XmlConvert.EncodeLocalName because type names can contain characters that are not valid
        /// in XML names, such as '+' or '`'.
        /// </summary>
        public ExceptionXElement(Exception exception, bool isInnerException)
            : base(XmlConvert.EncodeLocalName(exception.GetType().ToString()))
        {
            // Only the outermost exception gets a date and a URL. Inner exceptions nest
            // recursively under InnerException.
            if (!isInnerException)
            {
                Add(new XElement("DateTime", DateTime.Now));
                try
                {
                    if (HttpContext.Current != null)
                        Add(new XElement("Url", HttpContext.Current.Request.Url.ToString()));
                }
                catch (HttpException)
                {
                }
            }
            Add(new XElement("Message", exception.Message));
            var usersExceeded = exception as UniqueUsersCountExceededException;
            if (usersExceeded != null)
                Add(new XElement("AllowedUsersCount", usersExceeded.MaxCount), new XElement("UsersList", usersExceeded.UsersList));
            if (exception.StackTrace != null)
                Add(new XElement("Info", exception.StackTrace));
            if (exception.InnerException != null)
                Add(new XElement("InnerException", new ExceptionXElement(exception.InnerException, true)));
        }
    }
}
