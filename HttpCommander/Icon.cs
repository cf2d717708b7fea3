/*
 * Holds three icon strings, Small, Normal and Large, as public fields.
 */
using System;
using System.Web;

namespace HttpCommander
{
    public class Icon
    {
        public String Small, Normal, Large;
    }
}
