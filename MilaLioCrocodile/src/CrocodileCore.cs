/*
 * Loads a fixed-shape binary crocodile model into per-part mesh arrays. It also converts the
 * shared state of a group of crocodiles into a binary packet, carries that packet as prefixed
 * Base64 text, and converts it back. ModelData.Read checks every count, index, normal and total as
 * it reads, and throws InvalidDataException on any mismatch. Encode validates and then writes,
 * Room wraps the bytes as text, Packet unwraps them, and Decode reads the fields in the exact
 * order Encode wrote them before validating again. Candidate chains Packet, Decode and Rejection,
 * and turns any failure into a null result with a reason string.
 */
namespace MilaLioCrocodile
{
    public enum Mode { Wander, Chase, Windup, Drag, Return, Cooldown, Lunge }
    public sealed class MeshData { public string name; public float[] positions; public float[] normals; public float[] colors; public int[] triangles; }
    public static class ModelData
    {
        /// <summary>
        /// Reads count floats in sequence and rejects the whole model as soon as one is NaN or
        /// infinite.
        /// </summary>
        static float[] Floats(System.IO.BinaryReader reader, int count)
        {
            var values = new float[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = reader.ReadSingle();
                if (float.IsNaN(values[i]) || float.IsInfinity(values[i])) throw new System.IO.InvalidDataException("Non-finite model coordinate");
            }
            return values;
        }
        public static MeshData[] Read(byte[] bytes)
        {
            // The size cap keeps the buffer small before any parsing starts.
            if (null == bytes || bytes.Length > 2000000) throw new System.IO.InvalidDataException("Model byte size");
            using (var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes), System.Text.Encoding.UTF8))
            {
                if ("PFCM" != new string(reader.ReadChars(4))) throw new System.IO.InvalidDataException("Model signature");
                int parts = reader.ReadInt32();
                // The part count, the combined vertex and index totals, and the required part
                // names are all fixed, so any other model layout is refused.
                if (42 != parts) throw new System.IO.InvalidDataException("Expected 42 model parts, received " + parts);
                var meshes = new MeshData[parts]; var names = new System.Collections.Generic.HashSet<string>();
                int totalVertices = 0, totalIndices = 0;
                for (int i = 0; i < parts; i++)
                {
                    int nameLength = reader.ReadInt32();
                    if (nameLength < 1 || nameLength > 64) throw new System.IO.InvalidDataException("Part name length");
                    var raw = reader.ReadBytes(nameLength);
                    if (raw.Length != nameLength) throw new System.IO.EndOfStreamException();
                    string name = System.Text.Encoding.UTF8.GetString(raw);
                    // Part names must be unique within the model.
                    if (!names.Add(name)) throw new System.IO.InvalidDataException("Duplicate model part");
                    int vertices = reader.ReadInt32(), indices = reader.ReadInt32();
                    // The index count must be a multiple of three because indices are grouped into
                    // triangles: 6 indices make two triangles, while 7 are rejected.
                    if (vertices < 3 || vertices > 10000 || indices < 3 || indices > 60000 || indices % 3 != 0) throw new System.IO.InvalidDataException("Model mesh size");
                    totalVertices += vertices; totalIndices += indices;
                    var mesh = new MeshData { name = name };
                    // The per-vertex layout is three position floats, then three normal floats,
                    // then four colour floats.
                    mesh.positions = Floats(reader, vertices * 3); mesh.normals = Floats(reader, vertices * 3); mesh.colors = Floats(reader, vertices * 4);
                    mesh.triangles = new int[indices];
                    // Each index must point into this part's own vertices, so indices in every
                    // part are local and start at zero.
                    for (int t = 0; t < indices; t++) { mesh.triangles[t] = reader.ReadInt32(); if (mesh.triangles[t] < 0 || mesh.triangles[t] >= vertices) throw new System.IO.InvalidDataException("Model index out of range"); }
                    // This compares the squared length of each normal, so a magnitude between
                    // roughly 0.894 and 1.095 is accepted. For example, (0,1,0) passes, but
                    // (0,0.5,0) gives 0.25 and fails.
                    for (int v = 0; v < vertices; v++) { float nx = mesh.normals[v * 3], ny = mesh.normals[v * 3 + 1], nz = mesh.normals[v * 3 + 2], length = nx * nx + ny * ny + nz * nz; if (length < 0.8f || length > 1.2f) throw new System.IO.InvalidDataException("Model normal length"); }
                    meshes[i] = mesh;
                }
                // Requiring the stream position to equal its length rejects files with trailing
                // bytes after the last part.
                if (3444 != totalVertices || 19080 != totalIndices || !names.Contains("Tail") || !names.Contains("LowerJaw") || reader.BaseStream.Position != reader.BaseStream.Length) throw new System.IO.InvalidDataException("Model totals or trailing bytes");
                return meshes;
            }
        }
    }
    [System.Serializable]
    public sealed class Flock { public string epoch; public string protocol; public Agent[] agents; public int owner; public double at; }
    public static class CrocodileSnapshot
    {
        /// <summary>
        /// Uses no byte-order mark and throws on invalid UTF-8, so a malformed string in a packet
        /// fails the decode instead of being silently replaced.
        /// </summary>
        static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        public const int MaximumBytes = 32768;
        public const string Prefix = "PFC2:";
        /// <summary>
        /// Writes an int32 byte count followed by the bytes. A null string is written as empty, and
        /// max limits the byte count, not the character count.
        /// </summary>
        static void Text(System.IO.BinaryWriter w, string s, int max)
        { var b = Utf8.GetBytes(s ?? ""); if (b.Length > max) throw new System.IO.InvalidDataException("Crocodile text length"); w.Write(b.Length); w.Write(b); }
        /// <summary>
        /// Checking the length against the bytes left in the stream stops a corrupt length from
        /// reading past the end of the packet.
        /// </summary>
        static string Text(System.IO.BinaryReader r, int max) { int n = r.ReadInt32(); if (n < 0 || n > max || n > r.BaseStream.Length - r.BaseStream.Position) throw new System.IO.InvalidDataException("Crocodile text length"); return Utf8.GetString(r.ReadBytes(n)); }
        static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        static void Point(System.IO.BinaryWriter w, P p) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
        static P Point(System.IO.BinaryReader r) { return new P(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        static bool Finite(P p) { return Finite(p.x) && Finite(p.y) && Finite(p.z); }
        public static void Validate(Flock f)
        {
            // A snapshot needs a non-empty epoch and protocol, an owner of at least 1, a finite
            // timestamp and between 4 and 12 agents.
            if (null == f || string.IsNullOrEmpty(f.epoch) || string.IsNullOrEmpty(f.protocol) || f.owner < 1 || !Finite(f.at) || null == f.agents || f.agents.Length < 4 || f.agents.Length > 12) throw new System.IO.InvalidDataException("Crocodile snapshot header");
            // Each agent's id must equal its array index. Its mode must be a declared Mode value,
            // speed must be between 0 and 15, hop between 0 and 3, and every point and time must
            // be finite.
            for (int i = 0; i < f.agents.Length; i++) { var ag = f.agents[i]; if (null == ag || ag.id != i || !System.Enum.IsDefined(typeof(Mode), ag.mode) || ag.serial < 0 || ag.releaseSerial < 0 || !Finite(ag.pos) || !Finite(ag.nest) || !Finite(ag.lungeFrom) || !Finite(ag.lungeEnd) || !Finite(ag.lastProgressPos) || !Finite(ag.yaw) || !Finite(ag.speed) || ag.speed < 0f || ag.speed > 15f || !Finite(ag.hop) || ag.hop < 0f || ag.hop > 3f || !Finite(ag.releasedAt) || !Finite(ag.lungeAt) || !Finite(ag.attackReadyAt) || !Finite(ag.until) || !Finite(ag.captureAt) || !Finite(ag.lastProgress) || !Finite(ag.cooldownUntil)) throw new System.IO.InvalidDataException("Crocodile snapshot agent"); }
        }
        public static byte[] Encode(Flock f)
        {
            // Field order here is the wire format, and Decode must read the fields in the same
            // order. The size limit is checked after writing, because long reason strings can push
            // a valid flock past MaximumBytes.
            Validate(f); using (var ms = new System.IO.MemoryStream()) { using (var w = new System.IO.BinaryWriter(ms, Utf8, true)) { w.Write(0x32434650u); Text(w, f.epoch, 128); Text(w, f.protocol, 256); w.Write(f.owner); w.Write(f.at); w.Write(f.agents.Length); foreach (var ag in f.agents) { w.Write(ag.id); w.Write(ag.target); w.Write(ag.serial); w.Write(ag.releasedView); w.Write(ag.releaseSerial); w.Write(ag.releasedAtNest); w.Write(ag.releasedAt); w.Write((int)ag.mode); Point(w, ag.pos); Point(w, ag.nest); w.Write(ag.yaw); w.Write(ag.speed); w.Write(ag.hop); Point(w, ag.lungeFrom); Point(w, ag.lungeEnd); w.Write(ag.lungeAt); w.Write(ag.attackReadyAt); w.Write(ag.until); w.Write(ag.captureAt); w.Write(ag.lastProgress); w.Write(ag.cooldownUntil); Point(w, ag.lastProgressPos); Text(w, ag.reason, 512); } } if (ms.Length > MaximumBytes) throw new System.IO.InvalidDataException("Crocodile packet length"); return ms.ToArray(); }
        }
        public static Flock Decode(byte[] bytes)
        {
            // 32 bytes is a lower bound for the header, so packets that are obviously truncated
            // are refused before any reading starts.
            if (null == bytes || bytes.Length < 32 || bytes.Length > MaximumBytes) throw new System.IO.InvalidDataException("Crocodile packet length");
            // Mode is cast from any int here and checked only by the final Validate call, which
            // also covers every other agent rule.
            using (var r = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes), Utf8)) { if (0x32434650u != r.ReadUInt32()) throw new System.IO.InvalidDataException("Crocodile packet signature"); var f = new Flock { epoch = Text(r, 128), protocol = Text(r, 256), owner = r.ReadInt32(), at = r.ReadDouble() }; int count = r.ReadInt32(); if (count < 4 || count > 12) throw new System.IO.InvalidDataException("Crocodile population"); f.agents = new Agent[count]; for (int i = 0; i < count; i++) f.agents[i] = new Agent { id = r.ReadInt32(), target = r.ReadInt32(), serial = r.ReadInt32(), releasedView = r.ReadInt32(), releaseSerial = r.ReadInt32(), releasedAtNest = r.ReadBoolean(), releasedAt = r.ReadDouble(), mode = (Mode)r.ReadInt32(), pos = Point(r), nest = Point(r), yaw = r.ReadSingle(), speed = r.ReadSingle(), hop = r.ReadSingle(), lungeFrom = Point(r), lungeEnd = Point(r), lungeAt = r.ReadDouble(), attackReadyAt = r.ReadDouble(), until = r.ReadDouble(), captureAt = r.ReadDouble(), lastProgress = r.ReadDouble(), cooldownUntil = r.ReadDouble(), lastProgressPos = Point(r), reason = Text(r, 512) }; if (r.BaseStream.Position != r.BaseStream.Length) throw new System.IO.InvalidDataException("Trailing crocodile data"); Validate(f); return f; }
        }
        public static string Room(byte[] bytes) { return Prefix + System.Convert.ToBase64String(bytes); }
        /// <summary>
        /// Limits the text length before Base64 decoding. FromBase64String throws on malformed
        /// text, and Candidate catches that exception.
        /// </summary>
        public static byte[] Packet(string value) { if (null == value || !value.StartsWith(Prefix, System.StringComparison.Ordinal) || value.Length > Prefix.Length + 43692) throw new System.IO.InvalidDataException("Crocodile room format"); return System.Convert.FromBase64String(value.Substring(Prefix.Length)); }
        /// <summary>
        /// A null epoch makes the snapshot's own epoch the expected one. A snapshot in the same
        /// epoch with an at value no later than the current one returns null with no rejection, so
        /// stale packets are dropped silently. Every exception becomes the rejection message.
        /// </summary>
        public static Flock Candidate(string raw, Flock current, string protocol, string epoch, int master, NavGrid nav, out string rejection)
        { rejection = null; if (string.IsNullOrEmpty(raw)) return null; try { var f = Decode(Packet(raw)); rejection = Rejection(f, protocol, epoch ?? f.epoch, master, nav); if (null != rejection) return null; if (null != current && current.epoch == f.epoch && f.at <= current.at) return null; return f; } catch (System.Exception ex) { rejection = ex.Message; return null; } }
        /// <summary>
        /// Checks are applied in order: protocol, epoch, owner, then each agent's pos and nest
        /// against the navigation grid. The first failing check gives the returned reason, and null
        /// means the snapshot is accepted.
        /// </summary>
        public static string Rejection(Flock f, string protocol, string epoch, int master, NavGrid nav)
        { if (f.protocol != protocol) return "protocol mismatch"; if (string.IsNullOrEmpty(epoch) || f.epoch != epoch) return "world epoch mismatch"; if (f.owner != master) return "snapshot owner mismatch"; foreach (var ag in f.agents) if (nav.Index(ag.pos) < 0 || nav.Index(ag.nest) < 0) return "position outside navigation"; return null; }
    }
}
