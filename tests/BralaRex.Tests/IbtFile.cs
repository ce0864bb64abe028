/*
 * Builds a minimal .ibt file in the order the TelemetryClient in stubs reads it. The file holds a
 * 144-byte header, then one 144-byte header per variable, the session info YAML, and the records
 * back to back, with variable i at record offset i * 8.
 */
using System.Text;

namespace BralaRex.Tests;

/// <summary>
/// Writes a small .ibt file (layout in shared/ibt-format.md): one 8-byte slot per variable in each record.
/// Types: 1 bool, 2 int, 4 float, 5 double.
/// </summary>
internal static class IbtFile
{
    public static void Write(string path, string sessionInfoYaml, (string Name, int Type)[] vars, IEnumerable<object[]> records)
    {
        var rows = records.ToList();
        var yaml = Encoding.ASCII.GetBytes(sessionInfoYaml);
        // Example with 8 variables: variable headers fill bytes 144 to 1295, the YAML starts at
        // 1296, and each record is 64 bytes.
        int varHeaderOffset = 144, sessionInfoOffset = varHeaderOffset + vars.Length * 144;
        int bufOffset = sessionInfoOffset + yaml.Length, bufLen = vars.Length * 8;

        using var w = new BinaryWriter(File.Create(path));
        // These twelve ints fill header bytes 0 to 47: tick rate 60 at 8, YAML length at 16, YAML
        // offset at 20, variable count at 24, variable header offset at 28 and record length at
        // 36.
        foreach (var v in new[] { 2, 0, 60, 1, yaml.Length, sessionInfoOffset, vars.Length, varHeaderOffset, 1, bufLen, 0, 0 })
            w.Write(v);
        w.Write(rows.Count); w.Write(bufOffset); w.Write(0L);
        w.Write(new byte[48]);
        // Ends at byte 144, with the record count again at offset 140, where the reader takes it
        // from.
        w.Write(0L); w.Write(0.0); w.Write(0.0); w.Write(0); w.Write(rows.Count);

        for (int i = 0; i < vars.Length; i++)
        {
            w.Write(vars[i].Type); w.Write(i * 8); w.Write(1); w.Write(0);
            w.Write(Encoding.ASCII.GetBytes(vars[i].Name.PadRight(32, '\0')));
            w.Write(new byte[96]);
        }
        w.Write(yaml);

        foreach (var row in rows)
        {
            for (int i = 0; i < vars.Length; i++)
            {
                switch (vars[i].Type)
                {
                    // Bool writes 1 byte plus 7 of padding, and int and float write 4 plus 4,
                    // keeping every slot 8 bytes. Type 5, and any other type, is written as a
                    // double.
                    case 1: w.Write((bool)row[i]); w.Write(new byte[7]); break;
                    case 2: w.Write(Convert.ToInt32(row[i])); w.Write(0); break;
                    case 4: w.Write(Convert.ToSingle(row[i])); w.Write(0); break;
                    default: w.Write(Convert.ToDouble(row[i])); break;
                }
            }
        }
    }
}
