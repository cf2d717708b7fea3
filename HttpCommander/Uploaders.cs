/*
 * Names the supported upload methods as int-backed enumeration values.
 */
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;

namespace HttpCommander
{
    public enum Uploaders : int
    {
        /// <summary>
        /// Values are implicit from zero, so Simple is 0 and Box is 10; reordering members shifts
        /// them.
        /// </summary>
        Simple,
        DragNDrop,
        Java,
        Flash,
        Silverlight,
        GoogleDocsDrive,
        Dropbox,
        SkyDrive,
        FromUrl,
        iOS,
        Box
    }
}
