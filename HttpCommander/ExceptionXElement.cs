/*
 * Builds an XML element from an exception by passing false to the two-argument constructor.
 */
using System;
using System.Xml.Linq;

namespace HttpCommander
{
    public partial class ExceptionXElement : XElement
    {
        public ExceptionXElement(Exception exception)
            : this(exception, false)
        {
        }
    }
}
