using System.Text;

namespace BBCMicroTools.Tests;

/// <summary>The bytes of the files the tools read: tokenized programs, PRINT# data and DFS disk images.</summary>
public static class Samples
{
    public static byte[] Bytes(string latin1) => Encoding.Latin1.GetBytes(latin1);

    /// <summary>An Acorn program: 0D hi lo len tokens… for each line, then 0D FF.</summary>
    public static byte[] Acorn(params (int Number, string Tokens)[] lines)
    {
        var program = new List<byte>();
        foreach (var (number, tokens) in lines)
        {
            program.AddRange([0x0d, (byte)(number >> 8), (byte)number, (byte)(tokens.Length + 4)]);
            program.AddRange(Bytes(tokens));
        }
        program.AddRange([0x0d, 0xff]);
        return program.ToArray();
    }

    /// <summary>A BBC BASIC for Windows program: len lo hi tokens… 0D for each line, then 00 FF FF.</summary>
    public static byte[] Windows(params (int Number, string Tokens)[] lines)
    {
        var program = new List<byte>();
        foreach (var (number, tokens) in lines)
        {
            program.AddRange([(byte)(tokens.Length + 4), (byte)number, (byte)(number >> 8)]);
            program.AddRange(Bytes(tokens));
            program.Add(0x0d);
        }
        program.AddRange([0x00, 0xff, 0xff]);
        return program.ToArray();
    }

    /// <summary>A PRINT# data file; a string is 00 len reversed bytes, an int 40 and four bytes, a real FF and five.</summary>
    public static byte[] Data(params object[] values)
    {
        var data = new List<byte>();
        foreach (object value in values)
        {
            byte[] bytes = value switch
            {
                string text => [0x00, (byte)text.Length, .. Bytes(text).Reverse()],
                int number => [0x40, (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number],
                byte[] real => [0xff, .. real.Reverse()],
                _ => throw new ArgumentException("no such PRINT# value")
            };
            data.AddRange(bytes);
        }
        return data.ToArray();
    }

    /// <summary>A file in a DFS catalogue; HighBits is the entry's byte 6 (bits of exec, length, load and start sector).</summary>
    public record DfsFile(string Name, char Directory, int Load, int Exec, byte[] Contents, int StartSector, bool Locked = false, byte HighBits = 0);

    /// <summary>One side of a DFS disk, sector by sector: the catalogue in sectors 0 and 1, then each file's contents.</summary>
    public static byte[] Side(string title, int cycle, int bootOption, int sectors, params DfsFile[] files)
    {
        byte[] side = new byte[sectors * 256];
        byte[] name = Bytes(title.PadRight(12));
        Array.Copy(name, 0, side, 0, 8);
        Array.Copy(name, 8, side, 256, 4);
        side[256 + 4] = (byte)cycle;
        side[256 + 5] = (byte)(files.Length * 8);
        side[256 + 6] = (byte)((bootOption << 4) | (sectors >> 8));
        side[256 + 7] = (byte)sectors;
        for (int i = 0; i < files.Length; i++)
        {
            DfsFile file = files[i];
            Array.Copy(Bytes(file.Name.PadRight(7)), 0, side, 8 + 8 * i, 7);
            side[15 + 8 * i] = (byte)(file.Directory | (file.Locked ? 0x80 : 0));
            int length = file.Contents.Length;
            byte[] entry = [(byte)file.Load, (byte)(file.Load >> 8), (byte)file.Exec, (byte)(file.Exec >> 8), (byte)length, (byte)(length >> 8), file.HighBits, (byte)file.StartSector];
            Array.Copy(entry, 0, side, 256 + 8 + 8 * i, 8);
            Array.Copy(file.Contents, 0, side, file.StartSector * 256, length);
        }
        return side;
    }

    /// <summary>A .dsd image: the tracks of the two sides taken in turn, track 0 of side 0, track 0 of side 1, and so on; each side must be whole tracks (sectors a multiple of 10).</summary>
    public static byte[] DoubleSided(byte[] side0, byte[] side1)
    {
        var image = new List<byte>();
        for (int track = 0; track * 2560 < side0.Length; track++)
        {
            image.AddRange(side0.Skip(track * 2560).Take(2560));
            image.AddRange(side1.Skip(track * 2560).Take(2560));
        }
        return image.ToArray();
    }
}
