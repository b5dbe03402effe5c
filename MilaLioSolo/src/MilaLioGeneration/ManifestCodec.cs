/*
 * Decodes the binary manifest: a 4-byte signature, four Int32 header fields, three length-prefixed
 * strings, a file count, and then that many name and hash string pairs. Nothing may follow the
 * last pair. Every length is bounded before it is read, so malformed input throws
 * InvalidDataException instead of over-reading.
 */
using System.IO;
using System.Text;
using MilaLioSolo;

namespace MilaLioGeneration
{
    public static class ManifestCodec
    {
        static string Text(BinaryReader r)
        {
            int count = r.ReadInt32();
            // The length must be between 1 and 512 and fit in the remaining bytes, so empty
            // strings and prefixes that run past the end are rejected; the strict UTF-8 decoder
            // throws on invalid byte sequences.
            if (count < 1 || count > 512 || count > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Generated manifest string length");
            return new UTF8Encoding(false, true).GetString(r.ReadBytes(count));
        }

        public static GeneratedData.Manifest Read(byte[] bytes)
        {
            // The manifest must be between 32 and 65536 bytes long.
            if (bytes == null || bytes.Length < 32 || bytes.Length > 65536) throw new InvalidDataException("Generated manifest length");
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
            {
                if (r.ReadUInt32() != 0x314D4650u) throw new InvalidDataException("Generated manifest signature");
                GeneratedData.Manifest candidate = new GeneratedData.Manifest
                {
                    schema = r.ReadInt32(), seed = r.ReadInt32(), attempt = r.ReadInt32(), treeCount = r.ReadInt32(),
                    biomeId = Text(r), gameSha256 = Text(r), bundleSha256 = Text(r)
                };
                int files = r.ReadInt32();
                // A manifest must declare between 4 and 20 files.
                if (files < 4 || files > 20) throw new InvalidDataException("Generated manifest file count");
                candidate.files = new GeneratedData.Entry[files];
                for (int i = 0; i < files; i++) candidate.files[i] = new GeneratedData.Entry { name = Text(r), sha256 = Text(r) };
                // Requiring the stream to end exactly at the last entry rejects extra appended
                // bytes.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing generated manifest data");
                return candidate;
            }
        }
    }
}
