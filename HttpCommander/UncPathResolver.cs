/*
 * Resolves a UNC path to the server that hosts it and that server's local path. Slashes are
 * normalised and a leading double backslash is required. DFS roots are then rewritten to their
 * first storage target, and the rewritten path is resolved again until a plain network share
 * matches. The share's local path is then joined with the remaining components. Failures surface
 * as ApplicationException.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.IO;

namespace HttpCommander
{
	internal class UncPathResolver
	{
		/// <summary>
		/// A DFS lookup failing with this code is treated as no DFS root, and resolution moves on.
		/// </summary>
		private const int RPC_S_SERVER_UNAVAILABLE = 1722;

		public static void MapUncPathToPhysicalPath(string uncPath, out string serverName, out string physicalPath)
		{
			uncPath = uncPath.Replace('/', '\\');
			if (!uncPath.StartsWith(@"\\"))
			{
				throw new ArgumentException(string.Format(Utils.LocalizationsManager.GetString("ServerInvalidUncPath"), uncPath));
			}
			MapUncPathToPhysicalPath(uncPath, out serverName, out physicalPath, 0);
		}

		private static void MapUncPathToPhysicalPath(string uncPath, out string serverName, out string physicalPath, int depth)
		{
			// Each DFS rewrite adds one to depth, so at most ten redirections are followed.
			if (depth >= 10)
			{
				// Don't spin if we have a loop in the Dfs.
				throw new ApplicationException(Utils.LocalizationsManager.GetString("ServerUnableResolveUncPath"));
			}

			try
			{
				// Are we domain-based (\\domain\dfsname\...)?
				int prefixLength = PathUtils.UncPathPrefixLength(uncPath, 3);
				// Zero means the path has fewer than three components, so only the two-component
				// root is tried.
				if (prefixLength > 0)
				{
					string rootPath = uncPath.Substring(0, prefixLength);

					DfsShare dfsRoot = null;
					try
					{
						dfsRoot = SharesEnumerator.GetDfsShare(rootPath, true);
					}
					catch (Win32Exception e)
					{
						if (e.NativeErrorCode != RPC_S_SERVER_UNAVAILABLE)
						{
							throw;
						}
					}
					if (dfsRoot != null)
					{
						// Only the first storage target is used, and the text after the prefix is
						// appended: \\dom\dfs\link\a with target \\srv\sh becomes \\srv\sh\a.
						string mappedPath = @"\\" + dfsRoot.Storage[0].ServerName + @"\" + dfsRoot.Storage[0].ShareName;
						if (prefixLength + 1 < uncPath.Length)
						{
							mappedPath = Path.Combine(mappedPath, uncPath.Substring(prefixLength + 1));
						}

						MapUncPathToPhysicalPath(mappedPath, out serverName, out physicalPath, depth + 1);
						return;
					}
				}

				prefixLength = PathUtils.UncPathPrefixLength(uncPath, 2);
				if (prefixLength > 0)
				{
					string rootPath = uncPath.Substring(0, prefixLength);

					// Do we have a DFS share?
					DfsShare dfsRoot = null;
					try
					{
						dfsRoot = SharesEnumerator.GetDfsShare(rootPath, true);
					}
					catch (Win32Exception e)
					{
						if (e.NativeErrorCode != RPC_S_SERVER_UNAVAILABLE)
						{
							throw;
						}
					}

					if (dfsRoot != null)
					{
						string mappedRootPath = @"\\" + dfsRoot.Storage[0].ServerName + @"\" + dfsRoot.Storage[0].ShareName;
						// A root that maps to itself is not followed, since that would recurse
						// without progress; it falls through to the plain share lookup instead.
						if (string.Compare(rootPath, mappedRootPath, true) != 0)
						{
							if (prefixLength + 1 < uncPath.Length)
							{
								mappedRootPath = Path.Combine(mappedRootPath, uncPath.Substring(prefixLength + 1));
							}

							MapUncPathToPhysicalPath(mappedRootPath, out serverName, out physicalPath, depth + 1);
							return;
						}
					}

					// Do we have a regular share?
					NetShare share = SharesEnumerator.GetNetShare(rootPath, true, true);
					if (share != null)
					{
						serverName = share.Server;
						physicalPath = share.Path;
						// Checks that text follows the separator after the prefix before appending
						// it.
						if (prefixLength + 1 < uncPath.Length)
						{
							physicalPath = Path.Combine(physicalPath, uncPath.Substring(prefixLength + 1));
						}

						return;
					}
				}
			}
			catch (ApplicationException)
			{
				// ApplicationExceptions, including those from deeper recursion, pass through
				// unchanged so they are not wrapped twice.
				throw;
			}
			catch (Exception ex)
			{
				throw new ApplicationException(string.Format(Utils.LocalizationsManager.GetString("ServerUnableResolveUncPath"), uncPath), ex);
			}

			// Reached when no DFS root or share matched, or the path has fewer than two
			// components.
			throw new ApplicationException(string.Format(Utils.LocalizationsManager.GetString("ServerUnableResolveUncPath"), uncPath));
		}
	}
}
