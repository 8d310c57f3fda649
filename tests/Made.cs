/*
 * Builds the inputs that the tests feed to the program: temporary folders, XNB textures, WMA
 * audio, LIVE containers, XACT wave banks, PNG files and a complete converted content folder, each
 * written byte by byte in the layout the readers expect. It also runs every test window on a
 * single background STA thread. Helpers read from that thread through Invoke and poll a condition
 * against a deadline. Several builders read private static tables of AssetConverter and
 * RuntimeContent by reflection, so the files they make match those tables.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text;

namespace PixelBoarderStandalone.Tests;

/// <summary>
/// Files that the tests make themselves: LIVE containers, XNB textures and XACT wave banks laid
/// out the way the program reads them.
/// </summary>
internal static class Made
{
    internal static string Folder()
    {
        // A GUID name keeps repeated runs apart; the folder is not removed afterwards.
        var path = Path.Combine(Path.GetTempPath(), "pb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A header "XNBx" (or another platform) storing the file's total size at bytes 6 to 9.</summary>
    internal static byte[] Xnb(byte[] body, char platform = 'x', byte flags = 0)
    {
        // Ten header bytes: the magic, the platform letter, the value 5, the flags, then the total
        // size, which is little-endian whatever the platform; a 5000-byte body gives 5010.
        var data = new byte[10 + body.Length];
        "XNB"u8.CopyTo(data);
        data[3] = (byte)platform;
        data[4] = 5;
        data[5] = flags;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(6), data.Length);
        body.CopyTo(data, 10);
        return data;
    }

    /// <summary>A Texture2D XNB whose 32-bit fields and pixel words follow the platform's byte order.</summary>
    internal static byte[] Texture(char platform, int width, int height, uint[] words, int format = 0, byte flags = 0)
    {
        var body = new MemoryStream();
        var reader = Encoding.UTF8.GetBytes("Microsoft.Xna.Framework.Content.Texture2DReader, Microsoft.Xna.Framework.Graphics");
        body.WriteByte(1);
        // The reader name's length is written as a single byte, so names longer than 255 bytes
        // would wrap.
        body.WriteByte((byte)reader.Length);
        body.Write(reader, 0, reader.Length);
        body.Write(new byte[4], 0, 4);
        body.WriteByte(0);
        body.WriteByte(1);
        // Five fields precede the pixels: format, width, height, the value 1 and the pixel data
        // length in bytes, so 48 by 16 words give 3072. A words array shorter than width times
        // height, as in the failure test, makes a texture with too little data.
        foreach (var value in new[] { (uint)format, (uint)width, (uint)height, 1u, (uint)words.Length * 4 }.Concat(words))
        {
            var bytes = new byte[4];
            // Only 'x' selects big-endian; any other platform letter writes little-endian.
            if (platform == 'x') BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            else BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            body.Write(bytes, 0, 4);
        }
        return Xnb(body.ToArray(), platform, flags);
    }

    /// <summary>Half a second of sine that Debian's FFmpeg encodes as WMA.</summary>
    internal static byte[] Song(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Needs an ffmpeg with the wmav2 encoder on the path; -y overwrites an existing file, and
        // the output path is quoted in case it holds spaces.
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-y -v error -f lavfi -i sine=frequency=440:duration=0.5 -c:a wmav2 \"{path}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Created once for the whole run: a background thread makes a control and creates its handle
    /// so Invoke can target it, then runs a message loop that never ends; as a background thread,
    /// it does not keep the process alive.
    /// </summary>
    private static readonly Lazy<Control> Ui = new(() =>
    {
        Control? parking = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            parking = new Control();
            parking.CreateControl();
            ready.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        // Returning before the handle exists would make the first Invoke on the control fail.
        ready.Wait();
        return parking!;
    });

    /// <summary>
    /// Shows the form on the one STA thread that runs every test window (Mono's Windows Forms
    /// posts async continuations to the first UI thread), and returns it once shown; the test
    /// reads and acts on it through Invoke.
    /// </summary>
    internal static T Show<T>(Func<T> create) where T : Form
    {
        using var shown = new ManualResetEventSlim();
        var form = On(Ui.Value, () =>
        {
            var made = create();
            made.Shown += (_, _) => shown.Set();
            made.Show();
            return made;
        });
        // Fails the test if the form has not raised Shown within 30 seconds.
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
        return form;
    }

    /// <summary>
    /// Runs read on the control's thread and waits for its result, so form state is only touched on
    /// the UI thread.
    /// </summary>
    internal static T On<T>(Control form, Func<T> read) => (T)form.Invoke(read);

    internal static void Until(Func<bool> condition, int seconds = 120)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 100 ms; the default allows two minutes, and passing the deadline fails the
        // test with the message Temps depasse.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Temps depasse");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Only ten bytes, too short for FFmpeg to decode, unless a test replaces it with Song's
    /// output.
    /// </summary>
    internal static byte[] Wma() => [0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11, 0xA6, 0xD9];

    /// <summary>
    /// Exactly 200 files under Content, the fewest accepted, with the sprite atlas and a song.
    /// </summary>
    internal static Dictionary<string, byte[]> ContentFiles()
    {
        // Two named files plus 198 data files spread over Data/0, Data/1 and Data/2 make 200.
        var files = new Dictionary<string, byte[]>
        {
            ["Textures/sprite_atlas.xnb"] = Xnb(new byte[5000]),
            ["Songs/song.wma"] = Wma()
        };
        for (var i = 0; i < 198; i++) files[$"Data/{i % 3}/file{i}.txt"] = Encoding.ASCII.GetBytes("donnee " + i);
        return files;
    }

    /// <summary>
    /// A 73,764,864-byte LIVE container: the entry table in blocks 0 to 4, a folder Game holding
    /// Content (or Content at the root), then each file's data in consecutive blocks.
    /// </summary>
    internal static string Container(string path, Dictionary<string, byte[]> files, bool contentAtRoot = false)
    {
        using var stream = File.Create(path);
        // The file is sized to the full container length first, so every offset written below lies
        // inside it.
        stream.SetLength(StfsExtractor.ContainerSize);
        stream.Write("LIVE"u8.ToArray(), 0, 4);
        var folders = new Dictionary<string, int>();
        int next = 0, block = 5;
        // Writes entry number next into the table at 64 entries per 4096-byte block, so entry 70
        // lands in block 1 at slot 6, 384 bytes in. Byte 40 holds the name length, with 0x80 added
        // for a folder. Bytes 41 to 43 hold the block count and 47 to 49 the first block, both
        // little-endian; the big-endian parent index and size follow.
        void Entry(string name, bool folder, int parent, int size, int first)
        {
            var entry = new byte[64];
            Encoding.ASCII.GetBytes(name).CopyTo(entry, 0);
            // Rounds the size up to whole 4096-byte blocks: the 5000-byte atlas takes 2, and an
            // empty file takes 0.
            int count = (size + 4095) / 4096;
            entry[40] = (byte)(name.Length | (folder ? 0x80 : 0));
            entry[41] = (byte)count; entry[42] = (byte)(count >> 8); entry[43] = (byte)(count >> 16);
            entry[47] = (byte)first; entry[48] = (byte)(first >> 8); entry[49] = (byte)(first >> 16);
            BinaryPrimitives.WriteUInt16BigEndian(entry.AsSpan(50), (ushort)parent);
            BinaryPrimitives.WriteInt32BigEndian(entry.AsSpan(52), size);
            stream.Position = Offset(next / 64) + next % 64 * 64;
            stream.Write(entry, 0, 64);
            next++;
        }
        // Returns a folder's entry index, creating its parents first, so Game/Content/Data/0 makes
        // Game with parent 0xFFFF, then Content, Data and 0; each folder is made once.
        int Folder(string relative)
        {
            if (folders.TryGetValue(relative, out var id)) return id;
            var cut = relative.LastIndexOf('/');
            var parent = cut < 0 ? 0xFFFF : Folder(relative[..cut]);
            Entry(relative[(cut + 1)..], true, parent, 0, 0);
            // An entry's index is its position in the table, which Entry has just advanced past.
            return folders[relative] = next - 1;
        }
        var content = contentAtRoot ? "Content" : "Game/Content";
        foreach (var file in files)
        {
            string relative = file.Key;
            var data = file.Value;
            var cut = relative.LastIndexOf('/');
            // Folder is evaluated before Entry runs, so a folder always gets a lower index than
            // the files in it.
            Entry(relative[(cut + 1)..], false, Folder(cut < 0 ? content : content + "/" + relative[..cut]), data.Length, block);
            // Data blocks follow one another from block 5 with no gaps between files; the last
            // block of a file may be partly filled, and an empty file advances nothing.
            for (var done = 0; done < data.Length; done += 4096, block++)
            {
                stream.Position = Offset(block);
                stream.Write(data, done, Math.Min(4096, data.Length - done));
            }
        }
        return path;
    }

    /// <summary>
    /// Turns a block number into a byte offset from 0xC000, skipping one extra block for every 170
    /// and one more once the number reaches 170. Block 5 sits at 0x11000, while block 170 sits
    /// where block 172 would.
    /// </summary>
    private static long Offset(int block) => 0xC000L + (block + block / 170 + (block >= 170 ? 1 : 0)) * 4096L;

    /// <summary>
    /// Packs the channels from bit 2, the sample rate from bit 5 and 16-bit samples into the top
    /// bit, so Pcm(1, 22050, true) is 0x800AC444.
    /// </summary>
    internal static uint Pcm(int channels, int rate, bool sixteen) =>
        (uint)(channels << 2) | (uint)(rate << 5) | (sixteen ? 0x80000000 : 0);

    /// <summary>
    /// An XACT wave bank (WBND, or DNBW for big-endian) with five segments: bank data, entries,
    /// nothing, names and wave data. Compact entries hold their offset in units of 4 bytes.
    /// </summary>
    internal static byte[] Bank(bool big, uint format, byte[][] waves, bool compact = false)
    {
        // For one 4-byte wave with full entries, the entries start at 140, the names at 164 and
        // the wave data at 228, and the bank is 232 bytes long.
        int stride = compact ? 4 : 24, entries = 52 + 88, names = entries + waves.Length * stride, data = names + waves.Length * 64;
        var bank = new byte[data + waves.Sum(w => w.Length)];
        // Writes a 32-bit value in the bank's byte order, which is big-endian for DNBW.
        void U(int offset, uint value)
        {
            if (big) BinaryPrimitives.WriteUInt32BigEndian(bank.AsSpan(offset), value);
            else BinaryPrimitives.WriteUInt32LittleEndian(bank.AsSpan(offset), value);
        }
        Encoding.ASCII.GetBytes(big ? "DNBW" : "WBND").CopyTo(bank, 0);
        U(4, 46);
        U(8, 44);
        // Offset and length pairs for the five segments; the third is empty and shares the names'
        // offset.
        int[] segments = [52, 88, entries, waves.Length * stride, names, 0, names, waves.Length * 64, data, bank.Length - data];
        for (var i = 0; i < 10; i++) U(12 + i * 4, (uint)segments[i]);
        // Compact banks set 0x00020000 in the first word of the bank data; the wave count, the
        // name Banque, the entry stride, then 64, 4 and the format follow at fixed offsets.
        U(52, compact ? 0x00020000u : 0);
        U(56, (uint)waves.Length);
        Encoding.ASCII.GetBytes("Banque").CopyTo(bank, 60);
        U(124, (uint)stride);
        U(128, 64);
        U(132, 4);
        U(136, format);
        for (int i = 0, offset = 0; i < waves.Length; offset += waves[i].Length, i++)
        {
            // A compact entry holds only the wave's offset divided by 4, so a wave that does not
            // start on a multiple of 4 cannot be located exactly. A full entry holds the format,
            // offset and length at bytes 4, 8 and 12.
            if (compact) U(entries + i * 4, (uint)offset / 4);
            else
            {
                U(entries + i * 24 + 4, format);
                U(entries + i * 24 + 8, (uint)offset);
                U(entries + i * 24 + 12, (uint)waves[i].Length);
            }
            // Names go into 64-byte slots as onde0, onde1 and so on, while the waves lie end to
            // end in the data segment.
            Encoding.ASCII.GetBytes("onde" + i).CopyTo(bank, names + i * 64);
            waves[i].CopyTo(bank, data + offset);
        }
        return bank;
    }

    /// <summary>
    /// Reads a private static field by name; a missing field throws because the lookup result is
    /// dereferenced.
    /// </summary>
    internal static T Field<T>(Type type, string name) =>
        (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    internal static void Png(string path, int width, int height, Func<int, int, Color>? paint = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        // Without paint, the bitmap is saved as created: right size, nothing drawn.
        if (paint is not null)
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, paint(x, y));
        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// A converted folder as RuntimeContent.Prepare expects it: every texture at its reference
    /// size, a snowboard whose left half lies under the mask in the three reds, the songs, sounds,
    /// font, sprites, menu, scenes and tutorial.
    /// </summary>
    internal static AssetConverter.Result Converted(string root)
    {
        void Text(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, relative))!);
            File.WriteAllText(Path.Combine(root, relative), text);
        }
        // Sizes and file lists come from the program's own tables, so changing those tables
        // changes what is made here.
        var sizes = Field<Dictionary<string, (int Width, int Height)>>(typeof(AssetConverter), "ReferenceDimensions");
        var textures = Field<string[]>(typeof(RuntimeContent), "Textures");
        foreach (var texture in textures)
        {
            var size = sizes[Path.GetFileNameWithoutExtension(texture)];
            Png(Path.Combine(root, "Textures", texture), size.Width, size.Height);
        }
        int[] reds = [0x90, 0xB3, 0xD8];
        // Column x takes the red of shade x mod 3 with alpha 200, green 0x10 and blue 0x20; the
        // mask is red on the left 24 columns and black on the right.
        Png(Path.Combine(root, "Textures", "snowboard.png"), 48, 16, (x, y) => Color.FromArgb(200, reds[x % 3], 0x10, 0x20));
        Png(Path.Combine(root, "Textures", "snowboard_mask.png"), 48, 16, (x, _) => x < 24 ? Color.Red : Color.Black);
        var songs = Field<string[]>(typeof(RuntimeContent), "Songs");
        var sounds = Field<string[]>(typeof(RuntimeContent), "Sounds");
        foreach (var song in songs) Text($"Songs/{song}.ogg", "OggS");
        foreach (var sound in sounds) Text($"Sounds/{sound}.wav", "RIFF");
        // Glyphs for characters 32 to 126, 95 in all, each 8 by 8 with its left equal to its
        // character code.
        Text("Fonts/font_main.xml", "<Font>" + string.Concat(Enumerable.Range(32, 95).Select(c =>
            $"<Glyph value=\"&#{c};\" left=\"{c}\" top=\"0\" width=\"8\" height=\"8\" />")) + "</Font>");
        foreach (var sprite in "catapult-platform sign-rb rocket girder sign-right lift-wire plinko1 sign-caution banner-pfs plinko2 tree-02 tree-01 sign-down catapult-lift redline ramp-top sign-left banner-mesh sign-up lift-pole banner-pf pf-logo catapult-side phone rock-01 ramp-side level-end lift-chair tree-03".Split(' '))
            Text($"Sprites/{sprite.ToUpperInvariant()}.pixelsprite", "<Sprite><Settings diffuserect=\"0 0 4 2\" depthScale=\"1.5\" /></Sprite>");
        Text("Menus/Main.menu", "<Menu name=\"Main\"><Item name=\"Play\" /><Item name=\"Settings\"><Item name=\"Sound\" /><Item name=\"Screen Setup\" />" +
            "<Item name=\"Music\" /><Item name=\"Storage Device\" /><Item name=\"Controls\" /><Item name=\"Back\" back=\"true\" /></Item></Menu>");
        const string scene = "<Scene><Curve Type=\"Rail\" Position=\"10 20\"><Point center=\"0 0\" handle1=\"-1 0\" handle2=\"1 0\" />" +
            "<Point center=\"40 10\" /></Curve><AABB Name=\"rampe\" Position=\"5 5\" Size=\"10 4\" /><Node Type=\"Start\" Position=\"0 0\" /></Scene>";
        // All twenty scenes share the same content: one rail curve of two points, one box and a
        // start node.
        foreach (var file in ("easy/01_olympic_jump easy/05_not_too_bad easy/08_wooden_ramp easy/11_keep_it_smooth easy/15_ramps_and_rails medium/20_big_loop " +
            "medium/22_bigger_and_higher medium/25_step_up medium/30_blast_off medium/33_zig_zag medium/36_blue_run medium/40_chasm hard/45_spines " +
            "hard/50_steep_start hard/55_rocket_site hard/60_lift_me_up hard/90_master_thesis unique/91_crash_course unique/92_plinko unique/93_free_flight").Split(' '))
            Text($"Scenes/{file}.xml", scene);
        Text("Tutorial/tutorial.xml", scene);
        Text("Tutorial/steps.xml", "<Steps>" + string.Concat(new[] { "Control Basics", "Controls Quiz", "Basic Jumping", "Advanced Jumping", "Rockets and Lifts" }.Select(series =>
            $"<Series name=\"{series}\" /><TutorialStep spawn=\"1 2\" text=\"{series}\"><Arrow x=\"3\" /></TutorialStep>")) + "</Steps>");
        // The Result carries only the texture, song and sound counts, the report path and Ready
        // set to true.
        return new AssetConverter.Result(0, 0, 0, 0, textures.Length, songs.Length, 0, Path.Combine(root, "report.txt"), true, sounds.Length);
    }
}
