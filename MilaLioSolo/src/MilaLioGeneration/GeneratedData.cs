/*
 * Loads a binary manifest from a data folder once, checks each declared file and the terrain
 * bundle against their SHA-256 hashes, and then serves verified file bytes by name. Ensure lazily
 * fills the shared static manifest, folder and content hash. UseFolder clears the manifest, so the
 * next Seed, ContentHash or Read call reloads from the new folder. Inspect decodes the manifest
 * through ManifestCodec, Validate enforces its header values and hashes, and the hash of the raw
 * manifest bytes becomes the content identity. File hashes are memoized per full path and stay
 * valid only while the file's length and UTC write time are unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MilaLioGeneration
{
    public static class GeneratedData
    {
        /// <summary>
        /// The bundle check accepts one extra pairing: a bundle hashing to TextureReferenceTemplate
        /// passes when the manifest declares OriginalTemplate.
        /// </summary>
        const string OriginalTemplate = "DD87D13B07623BE404C890619ABF65D7DB0A6D679B5C771110362F673A490518";
        const string TextureReferenceTemplate = "2D0E0B6FD6D57EB649A4731AFA5AA39F5A1749DFF9E88A877ACDC30C12333A5E";

        [Serializable]
        public sealed class Entry
        {
            public string name;
            public string sha256;
        }

        [Serializable]
        public sealed class Manifest
        {
            public int schema;
            public int seed;
            public int attempt;
            public int treeCount;
            public string biomeId;
            public string gameSha256;
            public string bundleSha256;
            public Entry[] files;
        }

        /// <summary>
        /// A null manifest means nothing is loaded yet; folder and contentHash hold useful values
        /// only once manifest is set.
        /// </summary>
        static Manifest manifest;
        static string folder;
        static string overrideFolder;
        static string contentHash;

        internal static int Seed
        {
            get { Ensure(); return manifest.seed; }
        }

        internal static string ContentHash
        {
            get { Ensure(); return contentHash; }
        }

        public static void UseFolder(string value)
        {
            // Setting the same folder again keeps the loaded manifest, while any change forces
            // Ensure to reload on next use.
            if (overrideFolder == value) return;
            overrideFolder = value;
            manifest = null;
        }

        static string Hash(byte[] bytes)
        {
            // Produces uppercase hex without separators, 64 characters long, which is the form
            // Validate requires of manifest hashes.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        sealed class FileIdentity
        {
            public long length;
            public DateTime written;
            public string sha256;
        }

        static readonly Dictionary<string, FileIdentity> fileHashes = new Dictionary<string, FileIdentity>(StringComparer.OrdinalIgnoreCase);

        static string FileHash(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("Mivanix data file missing", path);
            FileIdentity cached;
            // The cached hash is reused only if both size and last write time still match, so an
            // edited file is hashed again.
            lock (fileHashes) if (fileHashes.TryGetValue(info.FullName, out cached) && cached.length == info.Length && cached.written == info.LastWriteTimeUtc) return cached.sha256;
            string value;
            using (FileStream s = File.OpenRead(info.FullName))
            using (SHA256 sha = SHA256.Create()) value = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
            lock (fileHashes) fileHashes[info.FullName] = new FileIdentity { length = info.Length, written = info.LastWriteTimeUtc, sha256 = value };
            return value;
        }

        public static byte[] Read(string name)
        {
            Ensure();
            // SingleOrDefault throws if two entries share the exact same name, but Validate has
            // already rejected duplicates that differ only by case.
            Entry entry = manifest.files.SingleOrDefault(e => e.name == name);
            if (entry == null) throw new InvalidDataException("Generated data not declared: " + name);
            byte[] bytes = File.ReadAllBytes(Path.Combine(folder, entry.name));
            // The bytes are hashed again on every read, so a file changed after validation is
            // still rejected here.
            if (Hash(bytes) != entry.sha256) throw new InvalidDataException("Generated data mismatch: " + name);
            return bytes;
        }

        static void Ensure()
        {
            if (manifest != null) return;
            // Without an override, the folder comes from ContentPaths.Baseline.
            folder = overrideFolder ?? MilaLioSolo.ContentPaths.Baseline;
            manifest = Inspect(folder, out contentHash);
        }

        internal static Manifest Inspect(string dataFolder, out string identity)
        {
            string bundleName = MilaLioSolo.ContentPaths.Bundle;
            byte[] manifestBytes = File.ReadAllBytes(Path.Combine(dataFolder, "manifest.pfm"));
            Manifest candidate = ManifestCodec.Read(manifestBytes);
            Validate(candidate, dataFolder, bundleName);
            // identity is assigned only after Validate succeeds; any failure throws out of Ensure
            // and leaves manifest null, so the next access retries.
            identity = Hash(manifestBytes);
            return candidate;
        }

        static void Validate(Manifest candidate, string dataFolder, string bundle)
        {
            if (candidate.schema != 1 || candidate.biomeId != "prototype/first-ridge" ||
                candidate.treeCount < 1 || candidate.treeCount > 512)
                throw new InvalidDataException("Invalid Mivanix generation manifest: schema=" + candidate.schema +
                    ", biome=" + candidate.biomeId + ", trees=" + candidate.treeCount);
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry entry in candidate.files)
            {
                // Each name must be a bare file name with no directory part and unique ignoring
                // case, and each hash must be 64 characters.
                if (string.IsNullOrEmpty(entry.name) || Path.GetFileName(entry.name) != entry.name ||
                    !names.Add(entry.name) || entry.sha256.Length != 64)
                    throw new InvalidDataException("Unsafe or duplicate catalog name");
                if (FileHash(Path.Combine(dataFolder, entry.name)) != entry.sha256)
                    throw new InvalidDataException("Mixed generated biome data: " + entry.name);
            }
            if (string.IsNullOrEmpty(candidate.gameSha256) || candidate.gameSha256.Length != 64) throw new InvalidDataException("Generated biome has no PEAK provenance hash");
            string actual = FileHash(bundle);
            // Hashes are compared ordinally and case-sensitively, so hashes in the manifest must
            // be uppercase hex.
            if (actual != candidate.bundleSha256 &&
                (actual != TextureReferenceTemplate || candidate.bundleSha256 != OriginalTemplate))
                throw new InvalidDataException("Terrain bundle does not match generated catalogs");
        }
    }
}
