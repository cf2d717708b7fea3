/*
 * Turns a Range header value into a list of inclusive byte ranges for a file of known length. init
 * runs three steps in order. parse reads "bytes=" and comma-separated specs, storing an open end
 * as -1 and each spec's header position in pos. resolve clamps every spec to the file or drops it.
 * mergeSafe joins neighbours that touch exactly. Afterwards Ranges is in header order, and each
 * entry has first <= last < fileLength.
 */
using System;
using System.Collections.Generic;

namespace HttpCommander
{
	class RangeHeader
	{
		/// <summary>
		/// A value type, so code that edits a Range copies it out of the list, changes it and
		/// stores it back.
		/// </summary>
		public struct Range
		{
			public long first;
			public long last;
			public int pos;
		}
		
		public enum Result
		{
			Ok,
			InvalidFormat,
			NotSatisfiable
		}
		
		private List<Range> ranges = new List<Range>();
		
		public List<Range> Ranges
		{
			get { return ranges; }
		}

		public Result init(String header, long fileLength)
		{
			// Any syntax error gives InvalidFormat before the file length is looked at.
			if (!parse(header))
			{
				return Result.InvalidFormat;
			}
			
			Result result = resolve(fileLength);
			if (result != Result.Ok)
			{
				return result;
			}
			
			//We don't merge ranges for several reasons:
			//	1. If Range header size is huge any merge will decrease its size
			//	2. If Range header size is small any merge will remove pretty nothing
			//	3. If some merge has occured it conflicts with multipart response
			//	This call only merges ranges that are set in adjacent positions
			//	and follow each other in the header.
			mergeSafe();
			
			return Result.Ok;
		}
		
		private bool parse(String header)
		{
			bool parsed = false;
			int next;
			Range range;

			bool ok = true;
			
			ranges.Clear();
			
			if (String.IsNullOrEmpty(header))
				return parsed;
				
			int pos = 0;
			
			pos = lws(header, pos);
			// The unit must be "bytes"; the check is case-sensitive.
			if (!header.Substring(pos).StartsWith("bytes"))
				return parsed;
		
			pos += "bytes".Length;
			pos = lws(header, pos);
			if (pos >= header.Length || header[pos] != '=')
				return parsed;

			pos++;
			pos = lws(header, pos);
			
			range = new Range();
			
			// Example: "bytes=0-99, 500-, -200" yields (0,99), (500,-1) and (-1,200).
			while(pos < header.Length)
			{
				if (Char.IsDigit(header, pos))
				{
					// integer starts one past pos because that digit was already checked.
					next = integer(header, pos + 1);
					if (!long.TryParse(header.Substring(pos, next - pos), out range.first))
						return parsed;
						
					pos = next;
					
					pos = lws(header, pos);
					if (pos >= header.Length || header[pos] != '-')
						return parsed;

					pos++;
					pos = lws(header, pos);
					if (pos < header.Length && Char.IsDigit(header, pos))
					{
						next = integer(header, pos + 1);
						if (!long.TryParse(header.Substring(pos, next - pos), out range.last))
							return parsed;
						
						pos = next;
					}
					else
					{
						// An open end such as "500-" is stored as last = -1 and resolved later.
						range.last = -1;
					}
				}
				else if(header[pos] == '-')
				{
					range.first = -1;
					
					pos = lws(header, pos + 1);
					if (pos >= header.Length || (!Char.IsDigit(header, pos)))
						return parsed;
					
					next = integer(header, pos + 1);
					if (!long.TryParse(header.Substring(pos, next - pos), out range.last))
						return parsed;
					
					pos = next;
				}
				else
				{
					return parsed;
				}
				
				range.pos = ranges.Count;
				ranges.Add(range);
				
				// ok records whether a comma followed the range. Repeated commas are allowed, but
				// text after a range with no comma is invalid, and so is a comma with nothing
				// after it.
				ok = false;
				while (pos < header.Length)
				{
					pos = lws(header, pos);
					
					if (pos >= header.Length || header[pos] != ',')
						break;
					
					pos++;
					ok = true;
				}
				
				if (pos < header.Length && !ok)
					return parsed;
					
				if (pos >= header.Length && ok)
					return parsed;
			}

			if (ranges.Count == 0)
				return parsed;
			
			return true;
		}
		
		private Result resolve(long fileLength)
		{
			// An empty file can satisfy no range.
			if (fileLength <= 0)
				return Result.NotSatisfiable;
			
			Range range = new Range();
			// i advances only when the entry is kept, because RemoveAt shifts the next entry into
			// slot i.
			for (int i = 0; i < ranges.Count;)
			{
				range = ranges[i];
				if (range.first >= 0 && range.last >= 0)	// first - last
				{
					if (range.first > range.last)
					{
						return Result.InvalidFormat;
					}
					else if (range.first >= fileLength)	//all out of file
					{
						ranges.RemoveAt(i);
						continue;				//to next iteration
					}
					else if (range.last >= fileLength)	//partially out of file
					{
						// For example, 900-1500 on a 1000-byte file becomes 900-999, while
						// 1200-1300 was dropped above.
						range.last = fileLength - 1;
					}
				}
				else if (range.first < 0 && range.last < 0)	// -
				{
					return Result.InvalidFormat;
				}
				else if (range.first < 0)	// - last
				{
					// Suffix form: on a 1000-byte file "-200" becomes 800-999 and "-5000" becomes
					// 0-999, while "-0" is dropped.
					var length = range.last;
					if (length <= 0)
					{
						ranges.RemoveAt(i);
						continue;	//to next iteration
					}
					else
					{
					if (length >= fileLength)	//or out of file
					{
							range.first = 0;
							range.last = fileLength - 1;
					}
					else
					{
							range.first = fileLength - length;
							range.last = fileLength - 1;
					}
				}
				}
				else if (range.last < 0)	// first -
				{
					if (range.first >= fileLength) //all out of file
					{
						ranges.RemoveAt(i);
						continue;	//to next iteration
					}
					else
					{
						// For example, "500-" on a 1000-byte file becomes 500-999.
						range.last = fileLength - 1; //first part in file
					}
				}
				
				// Written back because range is a copy of the struct.
				ranges[i] = range;
				i++;
			}
			
			// Every spec lay beyond the end of the file.
			if (ranges.Count == 0)
				return Result.NotSatisfiable;
			
			return Result.Ok;
		}
		
		/// <summary>
		/// Sorts ranges by ascending first positions and then merges overlaping and close to each other.
		/// </summary>
		private void merge()
		{
			// Sorting by start, then by end, means each range only needs comparing with the one
			// before it. Touching ranges merge too: 0-9 and 10-19 become 0-19, keeping the smaller
			// pos.
			ranges.Sort(RangeComparisionByRange);
			
			Range tmpRange = new Range();
			
			for (int i = 1; i < ranges.Count;)
			{
				if (ranges[i - 1].last + 1 >= ranges[i].first) 
				{
					tmpRange.first = ranges[i - 1].first;
					tmpRange.last = Math.Max(ranges[i - 1].last, ranges[i].last);
					tmpRange.pos = Math.Min(ranges[i - 1].pos, ranges[i].pos);
					ranges[i - 1] = tmpRange;
					ranges.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
		}
		
		/// <summary>
		/// Merges order adjacent ranges
		/// </summary>
		private void mergeSafe()
		{
			Range tmpRange = new Range();
			
			for (int i = 1; i < ranges.Count;)
			{
				// Joins only exact neighbours in header order: "0-99,100-199" becomes 0-199, while
				// "100-199,0-99" and overlapping specs stay separate.
				if (ranges[i - 1].last + 1 == ranges[i].first)
				{
					tmpRange.first = ranges[i - 1].first;
					tmpRange.last = ranges[i].last;
					tmpRange.pos = ranges[i - 1].pos;
					ranges[i - 1] = tmpRange;
					ranges.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
		}

		private void restoreOrder()
		{
			// Sorts back into header order using the pos recorded by parse.
			ranges.Sort(RangeComparisionByPos);
		}
		
		public long Length
		{
			get {
				long length = 0;
				for (int i = 0; i < ranges.Count; i++)
				{
					// Bounds are inclusive: 0-99 counts as 100 bytes.
					length += ranges[i].last - ranges[i].first + 1;
				}
				return length;
			}
		}
		
		private static int RangeComparisionByRange(Range v1, Range v2)
		{
			if(v1.first < v2.first)
			{
				return -1;
			}
			else if (v1.first == v2.first)
			{
				if (v1.last < v2.last)
				{
					return -1;
				}
				else if (v1.last == v2.last)
				{
					return 0;
				}
				else
				{
					return 1;
				}
			}
			else
			{
				return 1;
			}
		}
		
		private static int RangeComparisionByPos(Range v1, Range v2)
		{
			if(v1.pos < v2.pos)
			{
				return -1;
			}
			else if (v1.pos == v2.pos)
			{
				return 0;
			}
			else
			{
				return 1;
			}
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
		
		private static int integer(String str, int pos)
		{
			while (pos < str.Length && Char.IsDigit(str, pos))
			{
				pos++;
			}
			return pos;
		}
	}
}
