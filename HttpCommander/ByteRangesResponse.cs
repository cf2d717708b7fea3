/*
 * Builds the headers and body of a partial-content reply to an HTTP Range request.
 * ByteRangesResponse picks the format in its constructor. With one range it answers itself with a
 * Content-Range header and the raw bytes. With more than one it creates a
 * MultipartByteRangesResponse and forwards AddHeaders, BodySize and Send to it. The multipart
 * class generates one random boundary per instance, so the header, the size and the body written
 * by that instance all agree on it. BodySize recomputes, piece by piece, the exact text that Send
 * writes, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;

namespace HttpCommander
{
	/// <summary>
	/// Represents response to "byte-ranges" request.
	/// Incapsulates multipart/byte-ranges and other formats.
	/// </summary>
	class ByteRangesResponse
	{
		private HttpContext context;
		private NameValueCollection optionalHeaders;
		private Stream stream;
		/// <summary>
		/// Inclusive byte offsets. The code reads ranges[0] without a check, so the list must hold
		/// at least one range with first &lt;= last.
		/// </summary>
		private List<RangeHeader.Range> ranges;
		private string contentType;
		private long fileLength;
		private int packSize;
		
		private MultipartByteRangesResponse multipartResponse;
		
		public ByteRangesResponse(HttpContext context, NameValueCollection optionalHeaders, Stream stream, List<RangeHeader.Range> ranges, string contentType, long fileLength, int packSize)
		{
			this.context = context;
			this.optionalHeaders = optionalHeaders;
			this.stream = stream;
			this.ranges = ranges;
			this.contentType = contentType;
			this.fileLength = fileLength;
			this.packSize = packSize;
			
			// With exactly one range, multipartResponse stays null; that null is the flag the
			// other three methods test.
			if (ranges.Count > 1)
			{
				multipartResponse = new MultipartByteRangesResponse(context, optionalHeaders, stream, ranges, contentType, fileLength, packSize);
			}
		}
		
		public void AddHeaders()
		{
			if (multipartResponse != null)
			{
				multipartResponse.AddHeaders();
			}
			else
			{
				// Single-range form: first 0 and last 499 of a 1000-byte file give "bytes
				// 0-499/1000". The value goes into optionalHeaders, not onto the response itself.
				optionalHeaders.Set(
					"Content-Range", 
					string.Format("bytes {0}-{1}/{2}", ranges[0].first, ranges[0].last, fileLength));
			}
		}
		
		public long BodySize()
		{
			if (multipartResponse != null)
			{
				return multipartResponse.BodySize();
			}
			else
			{
				// Bounds are inclusive, hence the +1: 0-499 is 500 bytes.
				return ranges[0].last - ranges[0].first + 1;
			}
		}
		
		public bool Send()
		{
			if (multipartResponse != null)
			{
				return multipartResponse.Send();
			}
			else
			{
				long size = ranges[0].last - ranges[0].first + 1;
				// Streams size bytes starting at offset first, and returns that call's result
				// unchanged.
				return DownloadOneFile.SendByteRange(context, stream, ranges[0].first, size, packSize);
			}
		}
	}
	
	class MultipartByteRangesResponse
	{
		/// <summary>
		/// The boundary is 27 hyphens followed by 20 random letters or digits, 47 characters in
		/// all, as summed by BoundaryLength.
		/// </summary>
		public const int BoundaryHyphenCnt = 27;
		public const int BoundaryRandomCnt = 20;
		
		private HttpContext context;
		private NameValueCollection optionalHeaders;
		private Stream stream;
		private List<RangeHeader.Range> ranges;
		private string contentType;
		private long fileLength;
		private int packSize;
		string BoundaryStr;
		
		public MultipartByteRangesResponse (HttpContext context, NameValueCollection optionalHeaders, Stream stream, List<RangeHeader.Range> ranges, string contentType, long fileLength, int packSize)
		{
			this.context = context;
			this.optionalHeaders = optionalHeaders;
			this.stream = stream;
			this.ranges = ranges;
			this.contentType = contentType;
			this.fileLength = fileLength;
			this.packSize = packSize;
			
			// Generated once here so the Content-Type header and every delimiter written by Send
			// use the same string.
			BoundaryStr = GenerateBoundaryString();
		}
		
		public void AddHeaders()
		{
			optionalHeaders.Set("Content-Type", "multipart/byteranges; boundary=" + BoundaryStr);
		}
		
		public bool Send()
		{
			bool ok = false;
			
			string CRLF = "\r\n";
			
			var sp = new StringBuilder();
			UTF8Encoding enc = new UTF8Encoding();

			long totalLen = 0;
			byte[] buffer;
			
			// Each part is "--boundary" and CRLF, a Content-type line, a Content-range line, a
			// blank line, the raw bytes, then CRLF.
			for (int i = 0; i < ranges.Count; i++)
			{
				sp.Remove(0, sp.Length);
				
				sp.Append("--");
				sp.Append(BoundaryStr);
				sp.Append(CRLF);
				
				sp.Append("Content-type: ");
				sp.Append(contentType);
				sp.Append(CRLF);
				
				string ContentRangeStr = string.Format("Content-range: bytes {0}-{1}/{2}", ranges[i].first, ranges[i].last, fileLength);
				sp.Append(ContentRangeStr);
				sp.Append(CRLF);
				
				sp.Append(CRLF);
				
				buffer = enc.GetBytes(sp.ToString());
				totalLen += buffer.Length;
				context.Response.BinaryWrite(buffer);
				
				long size = ranges[i].last - ranges[i].first + 1;
				totalLen += size;
				// ok holds the result of the latest part only; the loop still goes on to the
				// closing delimiter whatever it returns.
				ok = DownloadOneFile.SendByteRange(context, stream, ranges[i].first, size, packSize);

				buffer = enc.GetBytes(CRLF);
				totalLen += buffer.Length;
				context.Response.BinaryWrite(buffer);
			}
			
			sp.Remove(0, sp.Length);
				
			// The closing delimiter has an extra "--" after the boundary and ends the multipart
			// body.
			sp.Append("--");
			sp.Append(BoundaryStr);
			sp.Append("--");
			sp.Append(CRLF);
			
			buffer = enc.GetBytes(sp.ToString());
			totalLen += buffer.Length;
			context.Response.BinaryWrite(buffer);
			
			return ok;
		}
		
		/// <summary>
		/// Returns the full length of response body
		/// </summary>
		/// <returns>Bytes almount</returns>
		public long BodySize()
		{
			// Mirrors Send term by term. For one part 0-99 of a 1000-byte file of type
			// "text/plain": 51 for the delimiter line, 14 + 12 for Content-type, 30 + 2 for
			// Content-range, 2 for the blank line, 100 of data and 2 for the trailing CRLF give
			// 213, plus 53 for the closing line.
			long length = 0;

			for (long i = 0; i < ranges.Count; i++)
			{
				// Two hyphens, the boundary, then CRLF.
				length += 2 + BoundaryLength + 2;
				
				length += "Content-type: ".Length;
				length += contentType.Length + 2;

				string ContentRangeStr = string.Format("Content-range: bytes {0}-{1}/{2}", ranges[(int)i].first, ranges[(int)i].last, fileLength);
				length += ContentRangeStr.Length;
				length += 2;

				length += 2;

				length += ranges[(int)i].last - ranges[(int)i].first + 1;
				
				length += 2;
			}

			// Closing line: two hyphens, the boundary, two trailing hyphens and CRLF.
			length += 2 + BoundaryLength + 2 + 2;
				
			return length;
		}
		
		private static string GenerateBoundaryString()
		{
			// 62 characters, so each random position takes one of 62 values.
			string Dict = @"abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			var sp = new StringBuilder(BoundaryLength);
			
			for (int i = 0; i < BoundaryHyphenCnt; i++)
			{
				sp.Append('-');
			}
			
			Random r = new Random();
			int cnt = BoundaryRandomCnt;
			while (cnt-- > 0)
			{
				sp.Append(Dict[r.Next(Dict.Length)]);
			}
			
			return sp.ToString();
		}
		
		private static int BoundaryLength
		{
			get {
				return BoundaryHyphenCnt + BoundaryRandomCnt;
			}
		}
	}
}
