/*
 * Parses an If-Match header value into its list of entity tags, or records the single "*" form in
 * AnyEntity.
 */
using System;
using System.Collections.Generic;

namespace HttpCommander
{
	class IfMatchHeader
	{
		public IfMatchHeader()
		{
		}
		
		public enum Result
		{
			Ok,
			InvalidFormat
		}
		
		List<String> tags;

		public List<String> Tags {
			get { return tags; }
		}
		
		private bool anyEntity;
		
		public bool AnyEntity {
			get { return anyEntity; }
			private set { anyEntity = value; }
		}
		
		public Result Parse(String header)
		{
			if (header == null)
				throw new ArgumentNullException();
			
			// Tags are reset on every call, so a failed parse leaves only the tags read before the
			// error.
			tags = new List<String>();
			header = header.Trim();
			AnyEntity = header == "*";
			if (AnyEntity)
			{
				return Result.Ok;
			}
			
			// After each comma, i++ steps past it and lws skips whitespace. A trailing comma is
			// accepted: "a" followed by a comma yields one tag and Ok.
			for (int i = 0; i < header.Length; i++, i = lws(header, i))
			{
				int next = entityTag(header, i);
				if (next < 0)
				{
					return Result.InvalidFormat;
				}
				// Tags keep their quotes and any W/ prefix, so W/"y" is stored exactly as written.
				tags.Add(header.Substring(i, next - i));
				i = next;
				i = lws(header, i);
				if (i >= header.Length)
				{
					break;
				}
				if (header[i] != ',')
				{
					return Result.InvalidFormat;
				}
			}
			
			// An empty or all-whitespace header runs no loop iterations and ends here.
			if (tags.Count == 0)
				return Result.InvalidFormat;
			
			return Result.Ok;
		}
		
		private static int lws(String str, int pos)
		{
			while ( pos < str.Length &&
			       ( str[pos] == ' ' ||
			        str[pos] == '\t' ||
			        str[pos] == '\n' ||
			        str[pos] == '\r' ))
			{
				pos++;
			}
			return pos;
		}
		
		private static int entityTag(String str, int pos)
		{
			// Called only with pos inside the string. Returns the index just past the closing
			// quote, or -1 if no quote or W/" starts at pos or the tag is never closed.
			if (str[pos] == '"')
			{
				pos++;
			}
			else if (pos + 2 < str.Length &&
			         str[pos] == 'W' &&
			         str[pos + 1] == '/' &&
			         str[pos + 2] == '"')
			{
				pos += 3;
			}
			else
			{
				return -1;
			}
			
			while (pos < str.Length && str[pos] != '"')
			{
				pos++;
			}
			
			if (pos >= str.Length)
				return -1;
			
			return pos + 1;
		}
	}
}
