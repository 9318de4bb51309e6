/*
 * Writes gzip map files in the byte layout of a chosen format version, so the loader can be tested
 * against every version. The header is the version and the shot count. Each shot is then its time,
 * its repaid count, its body length and the body. The body is built in its own MemoryStream so its
 * length is known before it is written. The body holds the same two land records in every shot,
 * then the objects, with extra fields appended from version 2 up to 8.
 */
using System.IO;
using System.IO.Compression;

namespace LwfEconomy.Tests;

/// <summary>Writes a run's .map.gz in the layout of a format version: owned lands and objects per shot.</summary>
internal static class MapFile
{
    public sealed class Obj
    {
        /// <summary>
        /// Defaults describe a crafter with an empty Demands, so versions 2 and up write a demand
        /// count of 0.
        /// </summary>
        public string Kind = "CrafterObject", Name = "Smith", Recipe = "", Id = "", Reward = "";
        public int Fam, Dir, Harvest, X, Y;
        public (string Id, int Current, int Goal)[] Demands = new (string, int, int)[0];
    }

    public static void Write(string path, int version, params (float Time, int Repaid, Obj[] Objs)[] shots)
    {
        // The using declarations dispose w, then gz, then file, so the gzip footer is flushed
        // before the file closes.
        using var file = File.Create(path);
        using var gz = new GZipStream(file, CompressionMode.Compress);
        using var w = new BinaryWriter(gz);
        w.Write(version);
        w.Write(shots.Length);
        foreach (var shot in shots)
        {
            var body = new MemoryStream();
            var b = new BinaryWriter(body);
            // A land count of 2 and two fixed land records come first; they are identical in every
            // shot and every version.
            b.Write(2);
            b.Write((short)0); b.Write((short)0); b.Write(3); b.Write(true);
            b.Write((short)1); b.Write((short)0); b.Write(2); b.Write(false);
            b.Write(shot.Objs.Length);
            foreach (Obj o in shot.Objs)
            {
                // BinaryWriter writes strings with a length prefix and ints as four bytes, in the
                // exact field order the layout requires.
                b.Write(o.Kind); b.Write(o.Name); b.Write(o.Fam); b.Write(o.Dir); b.Write(o.Recipe); b.Write(o.Harvest);
                // X and Y are cast to short, so coordinates must fit in 16 bits.
                b.Write((ushort)1); b.Write((short)o.X); b.Write((short)o.Y);
                if (version >= 2)
                {
                    b.Write(short.MinValue); b.Write((short)0); b.Write(o.Id); b.Write(-1); b.Write(-1); b.Write(o.Reward);
                    // The demand count is a ushort, and version 4 later writes two empty strings
                    // per demand, so that count governs both lists.
                    b.Write((ushort)o.Demands.Length);
                    foreach (var d in o.Demands) { b.Write(d.Id); b.Write(d.Current); b.Write(d.Goal); }
                }
                if (version >= 3) { b.Write(0); b.Write(""); b.Write(false); }
                if (version >= 4) foreach (var d in o.Demands) { b.Write(""); b.Write(""); }
                if (version >= 5) b.Write((ushort)0);
                if (version >= 6) b.Write((ushort)0);
                if (version >= 7) b.Write(0f);
                if (version >= 8) b.Write(false);
            }
            w.Write(shot.Time); w.Write(shot.Repaid);
            // Write(byte[]) writes no length of its own, so the int before the body is what lets a
            // reader skip to the next shot.
            w.Write((int)body.Length); w.Write(body.ToArray());
        }
    }
}
