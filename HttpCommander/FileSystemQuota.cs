/*
 * Reads and sets the quota limit on a directory through the FSRM COM quota manager, binding late
 * by reflection instead of through typed interop. The public GetQuotaLimit and SetQuotaLimit
 * validate and normalise the path. Prepare then chooses between this machine and a remote server
 * named by a UNC path, finds the quota manager COM type and creates an instance. The private
 * overloads call GetQuota, CreateQuota, QuotaLimit and Commit by name. Known COM error codes
 * become ApplicationException with localized messages, and other errors are rethrown unchanged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using static HttpCommander.Utils;

namespace HttpCommander
{
    internal class FileSystemQuota
    {
        /// <summary>
        /// Compared against COMException.ErrorCode below; unchecked lets these values, which exceed
        /// int.MaxValue as unsigned numbers, be stored as the signed ints that ErrorCode returns.
        /// </summary>
        const int errCodeNotFound = unchecked((int)0x80045301); //-2147200255
        const int errCodeClassNotRegistered = unchecked((int)0x80040154); //-2147221164
        const int errCodePathNotFound = unchecked((int)0x80045304); //-2147200252
        const int errRPCNotAvailable = unchecked((int)0x800706BA); //-2147023174

        /// <summary>
        /// Tries the Fsrm name first and then the Srmsvc one; it throws a localized
        /// ApplicationException instead of returning null when neither resolves.
        /// </summary>
        internal static Type GetLocalLibraryQuotaManagerType()
        {
            Type quotaManagerType = null;

            //try to find new FSRM library
            quotaManagerType = COMHelper.TryGetTypeLocal("Fsrm.FsrmQuotaManager");
            if (quotaManagerType == null) //try to find Windows Server 2003 SrmSvc library
                quotaManagerType = COMHelper.TryGetTypeLocal("Srmsvc.SrmQuotaManager");

            if (quotaManagerType == null)
                throw new ApplicationException(LocalizationsManager.GetString("FsrmUnableLoadLibraryLocal"));

            return quotaManagerType;
        }

        /// <summary>
        /// Same lookup order as the local version, resolved on the given server; the server name is
        /// put into the failure message.
        /// </summary>
        internal static Type GetRemoteLibraryQuotaManagerType(string server)
        {
            Type quotaManagerType = null;

            quotaManagerType = COMHelper.TryGetTypeRemote("Fsrm.FsrmQuotaManager", server);
            if (quotaManagerType == null)
                quotaManagerType = COMHelper.TryGetTypeRemote("Srmsvc.SrmQuotaManager", server);

            if (quotaManagerType == null)
                throw new ApplicationException(String.Format(LocalizationsManager.GetString("FsrmUnableLoadLibraryRemote"), server));

            return quotaManagerType;
        }

        /// <summary>
        /// Creates the COM object from the type, using the server argument only in error messages.
        /// Class-not-registered and RPC-not-available are mapped to localized messages, with the
        /// COM error kept as the inner exception; any other COM error is rethrown.
        /// </summary>
        internal static object GetQuotaManager(Type quotaManagerType, string server)
        {
            try
            {
                return Activator.CreateInstance(quotaManagerType);
            }
            catch (COMException e)
            {
                if (e.ErrorCode == errCodeClassNotRegistered) //-2147221164
                    throw new ApplicationException(String.Format(LocalizationsManager.GetString("FsrmNotInstalledEitherEnd"), server), e);
                else if (e.ErrorCode == errRPCNotAvailable) //-2147023174
                    throw new ApplicationException(String.Format(LocalizationsManager.GetString("FsrmUnableLoadLibraryRemote"), server), e);
                else
                    throw;
            }
        }

        //GetQuota may return quota or template, depends on FSRM version
        private static UInt64 GetQuotaLimit(object quotaManagerObj, string dirPath)
        {
            // Members are invoked by name on the runtime type of the returned object, so the same
            // code works whether GetQuota yields a quota or a template.
            Type quotaManagerType = quotaManagerObj.GetType();

            object quotaObj = null;
            Type quotaType = null;

            try
            {
                quotaObj = quotaManagerType.InvokeMember("GetQuota", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, quotaManagerObj, new object[] { dirPath });
                if (quotaType == null)
                    quotaType = quotaObj.GetType(); //quota or template

                object quotaLimitObj = quotaType.InvokeMember("QuotaLimit", BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public, null, quotaObj, null);
                // Convert.ToUInt64 turns whatever convertible value the property returns into the
                // unsigned limit.
                UInt64 quotaLimit = Convert.ToUInt64(quotaLimitObj);

                return quotaLimit;
            }
            catch (TargetInvocationException e)
            {
                // InvokeMember wraps errors from the invoked member in TargetInvocationException,
                // so the COM error is read from InnerException; anything that isn't a COM error is
                // rethrown as is.
                COMException ce = e.InnerException as COMException;
                if (ce == null)
                    throw;

                // The not-found code maps to the FsrmQuotaNotSpecified message and the
                // path-not-found code to ServerPathNotFound.
                if (ce.ErrorCode == errCodeNotFound)
                    throw new ApplicationException(LocalizationsManager.GetString("FsrmQuotaNotSpecified"), e);
                else if (ce.ErrorCode == errCodePathNotFound)
                    throw new ApplicationException(LocalizationsManager.GetString("ServerPathNotFound"), e);
                else
                    throw;
            }
        }

        //GetQuota may return quota or template, depends on FSRM version
        private static void SetQuotaLimit(object quotaManagerObj, string dirPath, UInt64 quotaLimit)
        {
            Type quotaManagerType = quotaManagerObj.GetType();

            object quotaObj = null;
            Type quotaType = null;

            try
            {
                quotaObj = quotaManagerType.InvokeMember("GetQuota", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, quotaManagerObj, new object[] { dirPath });
            }
            catch (TargetInvocationException e)
            {
                COMException ce = e.InnerException as COMException;
                if (ce == null)
                    throw;

                // A missing quota is not an error when setting: CreateQuota makes one for the
                // path, and the steps below fill it in and commit it. Other COM errors propagate.
                if (ce.ErrorCode == errCodeNotFound)
                    quotaObj = quotaManagerType.InvokeMember("CreateQuota", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, quotaManagerObj, new object[] { dirPath }); //may throw exception with -2147200252 code
                else if (ce.ErrorCode == errCodePathNotFound)
                    throw new ApplicationException(LocalizationsManager.GetString("ServerPathNotFound"), e);
                else
                    throw;
            }

            if (quotaType == null)
                quotaType = quotaObj.GetType(); //quota or template

            // The limit is set before Commit so the committed object carries the new value.
            quotaType.InvokeMember("QuotaLimit", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.Public, null, quotaObj, new object[] { quotaLimit });
            quotaType.InvokeMember("Commit", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, quotaObj, null); //may throw exception if "Quota exists"
        }

        /// <summary>
        /// A path starting with two backslashes is treated as UNC: it is mapped to a server and
        /// that server's physical path, and the remote library is used. Any other path is used
        /// unchanged on this machine, with the machine name standing as the server in error
        /// messages.
        /// </summary>
        private static void Prepare(string dirPath, out object quotaManagerObj, out string physicalPath)
        {
            Type quotaManagerType = null;
            string server;

            if (dirPath.StartsWith(@"\\"))
            {
                UncPathResolver.MapUncPathToPhysicalPath(dirPath, out server, out physicalPath);
                quotaManagerType = GetRemoteLibraryQuotaManagerType(server);
            }
            else
            {
                physicalPath = dirPath;
                server = Environment.MachineName;
                quotaManagerType = GetLocalLibraryQuotaManagerType();
            }
            quotaManagerObj = GetQuotaManager(quotaManagerType, server);
        }

        public static UInt64 GetQuotaLimit(string dirPath)
        {
            object quotaManagerObj;
            string physicalPath;

            // Validation runs before GetFullPath, so an invalid path is reported as the caller
            // gave it; GetFullPath then resolves relative segments such as "..".
            if (!Utils.VerifyAbsolutePhysicalPath(dirPath))
                throw new ArgumentException(String.Format(LocalizationsManager.GetString("ServerInvalidPath"), dirPath));

            dirPath = System.IO.Path.GetFullPath(dirPath);

            Prepare(dirPath, out quotaManagerObj, out physicalPath);
            return GetQuotaLimit(quotaManagerObj, physicalPath);
        }

        /// <summary>
        /// Same validation and preparation as GetQuotaLimit; creates a quota when the directory has
        /// none.
        /// </summary>
        public static void SetQuotaLimit(string dirPath, UInt64 quotaLimit)
        {
            object quotaManagerObj;
            string physicalPath;

            if (!Utils.VerifyAbsolutePhysicalPath(dirPath))
                throw new ArgumentException(String.Format(LocalizationsManager.GetString("ServerInvalidPath"), dirPath));

            dirPath = System.IO.Path.GetFullPath(dirPath);

            Prepare(dirPath, out quotaManagerObj, out physicalPath);
            SetQuotaLimit(quotaManagerObj, physicalPath, quotaLimit);
        }
    }
}
