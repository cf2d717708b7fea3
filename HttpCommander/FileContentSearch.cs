/*
 * Finds the byte offset of the first occurrence of a text in a file by searching for the text's
 * UTF-8, little-endian UTF-16 and big-endian UTF-16 byte forms. The constructor encodes the text
 * once, sizes a reusable chunk buffer and precomputes Boyer-Moore bad-character and good-suffix
 * tables for each encoded form. search then streams the file through that buffer one chunk at a
 * time. Between chunks the last bytes are moved to the buffer's front, so a match split across a
 * chunk boundary is still found. The chunk buffer is instance state reused by every search call.
 */
using System;
using System.IO;
using System.Text;

namespace HttpCommander
{
    class FileContentSearch {
        /// <summary>
        /// The three encoded forms are tried in this order: UTF-8, UTF-16 little-endian, UTF-16
        /// big-endian. GetBytes emits no byte-order mark, so only the text's own bytes are matched.
        /// </summary>
        private byte[][] needle_arrs;
        private int needle_arrs_min_len;
        /// <summary>
        /// One byte less than this length is carried from one chunk to the next.
        /// </summary>
        private int needle_arrs_max_len;
        /// <summary>
        /// Read buffer; after the first chunk, its front holds the bytes carried over from the
        /// previous chunk.
        /// </summary>
        private byte[] chunk;
        /// <summary>
        /// At least 102400 bytes, or ten times the longest needle if that is larger, so a chunk
        /// always has room for new data after the carried tail.
        /// </summary>
        private int chunkSize;
        private int fileBufferSize;
        /// <summary>
        /// One table per needle, indexed by byte value: the last position of that byte in the
        /// needle, ignoring the final byte, or -1.
        /// </summary>
        private int[][] bm_bad_char_tbls;
        /// <summary>
        /// One table per needle, indexed by mismatch position: how far to shift after the bytes to
        /// the right of that position have matched.
        /// </summary>
        private int[][] bm_good_suffix_tbls;

        public FileContentSearch(string needle_str) {
            this.needle_arrs = new byte[3][];
            Encoding enc1 = Encoding.UTF8;
            this.needle_arrs[0] = enc1.GetBytes(needle_str);
            Encoding enc2 = Encoding.Unicode;
            this.needle_arrs[1] = enc2.GetBytes(needle_str);
            Encoding enc3 = Encoding.BigEndianUnicode;
            this.needle_arrs[2] = enc3.GetBytes(needle_str);
            // The bounds start at the extremes so the first needle sets both. For example, "abc"
            // gives lengths 3, 6 and 6, so the minimum is 3 and the maximum is 6.
            this.needle_arrs_min_len = Int32.MaxValue;
            this.needle_arrs_max_len = -1;
            for (int i = 0; i < this.needle_arrs.Length; i++) {
                int len = this.needle_arrs[i].Length;
                if (len < this.needle_arrs_min_len) {
                    this.needle_arrs_min_len = len;
                }
                if (len > this.needle_arrs_max_len) {
                    this.needle_arrs_max_len = len;
                }
            }
            // Example: a 6-byte longest needle gives 102400, and a 20000-byte one gives 200000.
            this.chunkSize = Math.Max(10240 * 10, this.needle_arrs_max_len * 10);
            this.chunk = new byte[this.chunkSize];
            this.fileBufferSize = this.chunkSize;
            this.init_Boyer_Moore();
        }

        /// <summary>
        /// Tables are stored at the same index as their needle, so search_chunk_mult_Boyer_Moore
        /// selects all three with one index.
        /// </summary>
        private void init_Boyer_Moore()
        {
            this.bm_bad_char_tbls = new int[this.needle_arrs.Length][];
            for (int i = 0; i < this.needle_arrs.Length; ++i)
            {
                this.bm_bad_char_tbls[i] = calc_bad_char_tbl(this.needle_arrs[i]);
            }
            this.bm_good_suffix_tbls = new int[this.needle_arrs.Length][];
            for (int i = 0; i < this.needle_arrs.Length; ++i)
            {
                this.bm_good_suffix_tbls[i] = calc_good_suffix_tbl(this.needle_arrs[i]);
            }
        }

        /// <summary>
        /// Opens the file read-only, lets other readers share it and hints sequential access.
        /// Returns the offset from search_mult_impl, or -1. Exceptions from opening or reading
        /// reach the caller.
        /// </summary>
        public long search(string filePath)
        {
            using (FileStream fs = new FileStream(
                filePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, fileBufferSize, FileOptions.SequentialScan))
            {
                return search_mult_impl(fs);
            }
        }

        /// <summary>
        /// offset is the file position of chunk[0]; copylen is the number of carried bytes at the
        /// start of the chunk before the next read.
        /// </summary>
        private long search_mult_impl(FileStream fs)
        {
            int copylen = 0;
            long offset = 0;
            while (true)
            {
                // get file portion
                int readcnt = fs.Read(this.chunk, copylen, this.chunkSize - copylen);
                // A zero-byte read means end of file. The carried tail was already searched as
                // part of the previous chunk, so no match remains.
                if (readcnt == 0)
                {
                    break;
                }
                // Valid data runs from 0 to chunkend: the carried bytes followed by the bytes just
                // read.
                int chunkend = readcnt + copylen;
                // search in portions
                int indInChunk = this.search_chunk_mult_Boyer_Moore(0, chunkend);
                // The first encoding with any hit in this chunk wins. The result is that
                // encoding's leftmost match in the chunk, not necessarily the earliest match
                // across all three encodings.
                if (indInChunk >= 0)
                {
                    return offset + indInChunk;
                }
                // copy needle_arr.Length - 1 bytes to the beginning of chunk
                copylen = Math.Min(chunkend, this.needle_arrs_max_len - 1);
                // Any match not yet found must start within the last max-length-minus-one bytes,
                // because a needle starting earlier would have fit wholly in this chunk. Example:
                // with a 102400-byte chunk and a 6-byte longest needle, 5 bytes move to the front.
                this.copy_tail(chunkend - copylen, chunkend);
                // offset grows by the bytes dropped (102395 in that example), so index 0 still
                // maps to the file position of the first carried byte.
                offset += ((chunkend - copylen));
            }
            return -1;
        }

        private int search_chunk_mult_naive(int startind, int endind)
        {
            for (int templateind = 0; templateind < this.needle_arrs.Length; ++templateind)
            {
                byte[] needle_arr = this.needle_arrs[templateind];
                int needle_arr_len = needle_arr.Length;
                for (int i = startind; i <= endind - needle_arr_len; ++i)
                {
                    int j = 0;
                    for (; j < needle_arr_len; ++j)
                    {
                        if (this.chunk[i + j] != needle_arr[j])
                        {
                            break;
                        }
                    }
                    if (j == needle_arr_len)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Runs Boyer-Moore for each needle over chunk[startind..endind). Returns the chunk index
        /// of the first hit for the first needle that has one, or -1.
        /// </summary>
        private int search_chunk_mult_Boyer_Moore(int startind, int endind)
        {
            for (int templateind = 0; templateind < this.needle_arrs.Length; ++templateind)
            {
                byte[] needle_arr = this.needle_arrs[templateind];
                int needle_arr_len = needle_arr.Length;
                int[] bad_char_tbl = this.bm_bad_char_tbls[templateind];
                int[] good_suffix_tbl = this.bm_good_suffix_tbls[templateind];
                int curind = startind;
                // This is the last start index at which the whole needle still fits before endind.
                int lastind = endind - needle_arr_len;
                while (curind <= lastind)
                {
                    int j = needle_arr_len - 1;
                    // Bytes are compared right to left; reaching j == 0 with equal bytes means the
                    // whole needle matched at curind.
                    for (; needle_arr[j] == this.chunk[curind + j]; --j)
                    {
                        if (j == 0)
                        {
                            return curind;
                        }
                    }
                    // The good-suffix shift is always at least 1, because the table stores the
                    // needle length minus a value smaller than the length.
                    int bm_good_suffix_jump = good_suffix_tbl[j];
                    // Aligns the needle's last occurrence of the mismatched chunk byte under
                    // position j. Example: at j = 2, a byte absent from the needle gives 2 - (-1)
                    // = 3. The result is zero or negative when that occurrence lies at or right of
                    // j.
                    int bm_bad_char_jump = j - bad_char_tbl[this.chunk[curind + j]];
                    // The larger of the two shifts is taken, so a zero or negative bad-character
                    // shift is always overridden.
                    if (bm_good_suffix_jump < bm_bad_char_jump)
                    {
                        curind += bm_bad_char_jump;
                    }
                    else
                    {
                        curind += bm_good_suffix_jump;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Moves chunk[startind..endind) to the front. Copying upward from index 0 works despite
        /// the overlap, because every source index is at or beyond its target.
        /// </summary>
        private void copy_tail(int startind, int endind)
        {
            for (int i = 0; i < endind - startind; ++i)
            {
                this.chunk[i] = this.chunk[startind + i];
            }
        }

        /// <summary>
        /// Bytes absent from the needle keep -1, and the final byte is left out. Example: for bytes
        /// "abca" the table holds a→0, b→1, c→2, and the trailing a does not overwrite a's 0.
        /// </summary>
        private static int[] calc_bad_char_tbl(byte[] needle)
        {
            int[] tbl = new int[256];
            for (int i = 0; i < tbl.Length; ++i)
            {
                tbl[i] = -1;
            }
            for (int i = 0; i < needle.Length - 1; ++i)
            {
                tbl[needle[i]] = i;
            }
            return tbl;
        }

        /// <summary>
        /// Tests whether the needle's last suffixlen bytes also end at position offset. When offset
        /// &gt; suffixlen, the byte before that earlier copy must also differ from the byte before
        /// the suffix. When offset ≤ suffixlen, only the first offset bytes must equal the last
        /// offset bytes, which is a prefix that is also a suffix.
        /// </summary>
        private static bool suffix_match(byte[] needle, int offset, int suffixlen)
        {
            int needlelen = needle.Length;
            if (offset > suffixlen)
            {
                if (needle[needlelen - suffixlen - 1] == needle[offset - suffixlen - 1])
                {
                    return false;
                }
                for (int i = 1; i <= suffixlen; ++i)
                {
                    if (needle[needlelen - i] != needle[offset - i])
                    {
                        return false;
                    }
                }
                return true;
            }
            for (int i = 1; i <= offset; ++i)
            {
                if (needle[offset - i] != needle[needlelen - i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For each count j of matched trailing bytes, scans i down from length-1 to the rightmost
        /// place where those bytes recur. It stores the shift length - i at mismatch position
        /// length-j-1. If there is no such place, i reaches 0 and the shift is the full length.
        /// Example "ab": tbl[1] = 1 and tbl[0] = 2.
        /// </summary>
        private static int[] calc_good_suffix_tbl(byte[] needle)
        {
            int needlelen = needle.Length;
            int[] tbl = new int[needlelen];
            for (int j = 0; j < needlelen; ++j)
            {
                int i = needlelen - 1;
                while (i > 0 && !suffix_match(needle, i, j))
                {
                    --i;
                }
                tbl[needlelen - j - 1] = needlelen - i;
            }
            return tbl;
        }
    }
}
