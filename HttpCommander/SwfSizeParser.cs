using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace HttpCommander
{
    /// <summary>
    /// Reads the stage size of an SWF movie from the RECT that follows the 8-byte header.
    /// </summary>
    internal sealed class SwfSizeParser
    {
        internal struct Size
        {
            internal Size(int w, int h){ this.Width = w; this.Height = h; }
            internal int Width;
            internal int Height;
        }

        //read SWF data, determine movie dimensions
        internal Size GetSize(string filePath)
        {
            using (FileStream fs = File.OpenRead(filePath))
            {
                return GetSize(fs);
            }
        }

        private Size GetSize(Stream stream)
        {
            Stream _stream = null;
            // 17 bytes cover the largest RECT: 5 bits of Nbits plus 4 fields of up to 31 bits is
            // 129 bits, within 136.
            byte[] byteArray = new byte[17];
            //start reading first 64 bits of file
            byte[] bFileData = new byte[8];
            // Bytes 0-2 are the signature. "CWS" means everything after these 8 bytes is
            // zlib-compressed, so the RECT has to be read through the inflater.
            stream.Read(bFileData, 0, 8);

            //are we dealing with a comnpressed file?
            if (String.Compare(Encoding.ASCII.GetString(bFileData, 0, 3), "CWS", true) == 0)
            {
                _stream = new InflaterInputStream(stream);
            }
            else
            {
                _stream = stream;
            }
            _stream.Read(byteArray, 0, byteArray.Length);
            //read the first 5 bits of the RECT data, byteNbits becomes the size of each piece of data
            Int32 byteNbits = (byteArray[0] >> 3);
            // Clears the 5 Nbits bits and keeps the low 3 bits, which already belong to Xmin.
            byteArray[0] = (byte)(byteArray[0] & 0x7);

            //convert the byte array into a bit string
            String strTags = ByteArrayToBitString(byteArray);

            //result contains our movie information 
            strTags = strTags.Remove(0, 5);

            int[] result = { 0, 0, 0, 0 };
            for (int count = 0; count < 4; count++)
            {
                char[] chTemp = new char[byteNbits];
                // Copies at most the remaining bits, so a short string leaves trailing zero chars.
                strTags.CopyTo(0, chTemp, 0, strTags.Length > byteNbits ? byteNbits : strTags.Length);
                strTags = strTags.Remove(0, strTags.Length > byteNbits ? byteNbits : strTags.Length);
                // Coordinates are in twips, 1/20 pixel. Each one is divided on its own before
                // subtracting, e.g. Xmax 11000 gives 550.
                result[count] = BitStringToInteger(new String(chTemp)) / 20;
            }

            //return the size for each item, movies are measured in 1/20 pixels
            return new Size(Convert.ToInt32(result[1] - result[0]),
                            Convert.ToInt32(result[3] - result[2]));
        }

        //converts a byte array into a string of bits, for example: 
        //00101010 = "00101010"
        private String ByteArrayToBitString(byte[] byteArray)
        {
            byte[] byteTemp = new byte[byteArray.Length];
            Array.Copy(byteArray, byteTemp, byteArray.Length);
            String strTemp = "";
            for (int i = 0; i < byteTemp.Length; i++)
            {
                for (int k = 0; k < 8; k++)
                {
                    strTemp += (byteTemp[i] & 0x80) > 0 ? "1" : "0";
                    byteTemp[i] <<= 1;
                }
            }
            return strTemp;
        }

        //converts a bit string into integers
        private Int32 BitStringToInteger(String bits)
        {
            int total = 0;
            for (int count = 0; count < bits.Length; count++)
            {
                total = (total << 1) + (bits[count] == '1' ? 0x1 : 0x0);
            }
            return total;
        }
    }
}
