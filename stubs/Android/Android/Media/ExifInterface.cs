// Stands in for Android.Media.ExifInterface (Mono.Android): reads the Orientation tag from a JPEG's EXIF block (the one tag the app reads).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Android.Media
{
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";

        private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>();

        /// <exception cref="FileNotFoundException">No such file.</exception>
        public ExifInterface(string filename)
        {
            var orientation = ReadOrientation(File.ReadAllBytes(filename));
            if (orientation != null)
                _attributes[TagOrientation] = orientation.ToString();
        }

        /// <summary>The tag's value as text, or null when the file has none.</summary>
        public string GetAttribute(string tag)
        {
            return _attributes.TryGetValue(tag, out var value) ? value : null;
        }

        /// <summary>Tag 0x0112 of IFD0 in the APP1 "Exif" segment; null for a non-JPEG, no EXIF or a damaged block.</summary>
        private static int? ReadOrientation(byte[] jpeg)
        {
            try
            {
                if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
                    return null;
                var at = 2;
                while (at + 4 <= jpeg.Length && jpeg[at] == 0xFF)
                {
                    var marker = jpeg[at + 1];
                    var length = BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(at + 2));
                    if (marker == 0xDA || marker == 0xD9 || length < 2)
                        return null;
                    var data = at + 4;
                    if (marker == 0xE1 && length > 8 && Encoding.ASCII.GetString(jpeg, data, 6) == "Exif\0\0")
                        return ReadTiffOrientation(jpeg.AsSpan(data + 6, length - 8));
                    at += 2 + length;
                }

                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static int? ReadTiffOrientation(ReadOnlySpan<byte> tiff)
        {
            var little = tiff[0] == (byte)'I';
            int U16(ReadOnlySpan<byte> s, int o) => little ? BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(o)) : BinaryPrimitives.ReadUInt16BigEndian(s.Slice(o));
            if (U16(tiff, 2) != 42)
                return null;
            var ifd = (int)(little ? BinaryPrimitives.ReadUInt32LittleEndian(tiff.Slice(4)) : BinaryPrimitives.ReadUInt32BigEndian(tiff.Slice(4)));
            var count = U16(tiff, ifd);
            for (var i = 0; i < count; i++)
            {
                var entry = ifd + 2 + 12 * i;
                if (U16(tiff, entry) == 0x0112)
                    return U16(tiff, entry + 8);
            }

            return null;
        }
    }
}
