/*
 * Copies, byte for byte, every file under the single non-root Content directory of a LIVE
 * container into a folder. ExtractContent checks the container's exact size and magic, has
 * ReadEntries parse the file table, and rebuilds each file's relative path by walking parent ids.
 * It validates the whole list before any output is created. Each block number goes through
 * BlockOffset to find its stream position. After copying, the .xnb and .wma outputs and the
 * texture atlas are checked, and a marker text file records the count.
 */
using System.Text;

namespace PixelBoarderStandalone;

internal static class StfsExtractor
{
    private const int BlockSize = 4096;
    private const int EntrySize = 64;
    private const int EntriesPerBlock = BlockSize / EntrySize;
    /// <summary>
    /// The file table is read from blocks 0 to 4, so at most 5 × 64 = 320 entries can exist.
    /// </summary>
    private const int FileTableBlocks = 5;
    /// <summary>
    /// Any container of a different length is rejected before its header is read.
    /// </summary>
    internal const long ContainerSize = 73_764_864;

    /// <summary>
    /// Id is the entry's slot in the file table (block × 64 + index), which is what Parent values
    /// refer to; BlockCount only bounds the copy loop.
    /// </summary>
    internal sealed record Entry(
        int Id, string Name, bool IsDirectory, ushort Parent,
        int FirstBlock, int Size, int BlockCount);

    internal static void ExtractContent(
        string originalPath, string rawContentRoot, Action<string, int>? progress = null)
    {
        using var source = File.OpenRead(originalPath);
        if (source.Length != ContainerSize) throw new InvalidDataException("Taille du conteneur Xbox inattendue.");
        Span<byte> magic = stackalloc byte[4];
        source.ReadExactly(magic);
        if (!magic.SequenceEqual("LIVE"u8)) throw new InvalidDataException("Le fichier n'est pas un conteneur LIVE valide.");

        var entries = ReadEntries(source);
        // Exactly one directory named Content whose parent is not the root marker 0xFFFF must
        // exist; files outside it are skipped.
        var contentDirs = entries.Where(e => e.IsDirectory && e.Name == "Content" && e.Parent != 0xFFFF).ToList();
        if (contentDirs.Count != 1) throw new InvalidDataException("Le dossier Content du jeu Xbox est introuvable.");
        int contentId = contentDirs[0].Id;
        // Ids come from slot positions, so they are unique and ToDictionary cannot meet a
        // duplicate key.
        var byId = entries.ToDictionary(e => e.Id);
        var extracted = new List<(Entry entry, string relative)>();
        foreach (var entry in entries.Where(e => !e.IsDirectory))
        {
            var names = new List<string> { entry.Name };
            int parent = entry.Parent;
            var seen = new HashSet<int>();
            bool ok = false;
            // Walks upward from the parent, collecting directory names, until Content is reached;
            // seen stops a cycle, and a missing id, the root marker or a non-directory parent
            // leaves ok false so the file is skipped.
            while (parent != 0xFFFF && byId.TryGetValue(parent, out var directory) && seen.Add(parent))
            {
                if (parent == contentId) { ok = true; break; }
                if (!directory.IsDirectory) break;
                names.Add(directory.Name);
                parent = directory.Parent;
            }
            if (!ok) continue;
            // Names were gathered leaf first: for a.xnb in Textures under Content, the list
            // [a.xnb, Textures] becomes Textures/a.xnb, with Content itself left out.
            names.Reverse();
            // A dot segment, separator or colon aborts the whole extraction rather than skipping
            // the file.
            if (names.Any(s => s is "." or ".." || s.Contains('/') || s.Contains('\\') || s.Contains(':')))
                throw new InvalidDataException("Chemin STFS non valide.");
            extracted.Add((entry, Path.Combine([.. names])));
        }
        // Fewer than 200 files, or no path ending in sprite_atlas.xnb, aborts before any directory
        // is created.
        if (extracted.Count < 200 || !extracted.Any(e => e.relative.EndsWith("sprite_atlas.xnb", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("La liste de ressources est incomplète.");

        Directory.CreateDirectory(rawContentRoot);
        for (int index = 0; index < extracted.Count; index++)
        {
            var (entry, relative) = extracted[index];
            // The resolved path must stay inside the root, compared case-insensitively against the
            // root plus a trailing separator so that a sibling such as root2 does not match.
            var destination = Path.GetFullPath(Path.Combine(rawContentRoot, relative));
            var root = Path.GetFullPath(rawContentRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Chemin d'extraction non sûr.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using (var output = File.Create(destination))
            {
                // Blocks are read consecutively from FirstBlock, each one mapped through
                // BlockOffset; a size of 5000 reads 4096 bytes and then 904, and needs a
                // BlockCount of at least 2.
                int remaining = entry.Size, currentBlock = 0;
                while (remaining > 0)
                {
                    if (currentBlock >= entry.BlockCount) throw new InvalidDataException("Nombre de blocs incohérent : " + relative);
                    int block = entry.FirstBlock + currentBlock;
                    source.Position = BlockOffset(block);
                    int length = Math.Min(remaining, BlockSize);
                    var data = new byte[length];
                    source.ReadExactly(data);
                    output.Write(data);
                    remaining -= length;
                    currentBlock++;
                }
            }
            // ReadExactly throws if an .xnb or .wma output is shorter than 10 bytes. For .xnb,
            // bytes 6 to 9 must equal the entry size read as an Int32 in the machine's byte order;
            // a .wma file must start with a fixed four-byte signature.
            if (relative.EndsWith(".xnb", StringComparison.OrdinalIgnoreCase) || relative.EndsWith(".wma", StringComparison.OrdinalIgnoreCase))
            {
                using var check = File.OpenRead(destination);
                Span<byte> head = stackalloc byte[10];
                check.ReadExactly(head);
                if (relative.EndsWith(".xnb", StringComparison.OrdinalIgnoreCase) &&
                    (!head[..4].SequenceEqual("XNBx"u8) || BitConverter.ToInt32(head.Slice(6, 4)) != entry.Size))
                    throw new InvalidDataException("Fichier XNB extrait invalide : " + relative);
                if (relative.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) && !head[..4].SequenceEqual(new byte[] { 0x30, 0x26, 0xB2, 0x75 }))
                    throw new InvalidDataException("Fichier WMA extrait invalide : " + relative);
            }
            // The percentage uses integer division: file 1 of 200 reports 0, and the last file
            // reports 100.
            progress?.Invoke(relative.Replace('\\', '/'), (index + 1) * 100 / extracted.Count);
        }
        // This opens the exact Textures/sprite_atlas.xnb path, and OpenRead throws if no file
        // exists there.
        using (var atlas = File.OpenRead(Path.Combine(rawContentRoot, "Textures", "sprite_atlas.xnb")))
        {
            Span<byte> head = stackalloc byte[4];
            atlas.ReadExactly(head);
            if (!head.SequenceEqual("XNBx"u8)) throw new InvalidDataException("Les textures Xbox extraites ne sont pas valides.");
        }
        // The marker file is written only after every earlier check has passed.
        File.WriteAllText(Path.Combine(rawContentRoot, "_extraction_v302.ok"),
            $"STFS raw extraction validated: {extracted.Count} files.\n" +
            $"No XNB/WMA conversion performed.\n");
    }

    /// <summary>
    /// Scans all 64-byte slots of blocks 0 to 4 and keeps only those that parse as plausible
    /// entries, silently skipping the rest.
    /// </summary>
    private static List<Entry> ReadEntries(FileStream source)
    {
        var result = new List<Entry>();
        for (int block = 0; block < FileTableBlocks; block++)
        {
            source.Position = BlockOffset(block);
            var data = new byte[BlockSize];
            source.ReadExactly(data);
            for (int i = 0; i < EntriesPerBlock; i++)
            {
                var b = data.AsSpan(i * EntrySize, EntrySize);
                byte flags = b[40];
                // The low six bits of byte 40 hold the name length, which must be 1 to 40 bytes
                // with no NUL or slash.
                int length = flags & 0x3F;
                if (length == 0 || length > 40 || b[..length].IndexOfAny((byte)0, (byte)'/', (byte)'\\') >= 0) continue;
                string name = Encoding.ASCII.GetString(b[..length]);
                if (name.Any(c => c < 32 || c > 126)) continue;
                // Block count and first block are 24-bit little-endian, while parent and size are
                // read big-endian.
                int blockCount = b[41] | (b[42] << 8) | (b[43] << 16);
                int firstBlock = b[47] | (b[48] << 8) | (b[49] << 16);
                ushort parent = (ushort)((b[50] << 8) | b[51]);
                int size = (b[52] << 24) | (b[53] << 16) | (b[54] << 8) | b[55];
                bool dir = (flags & 0x80) != 0;
                // The conditional binds loosest: a directory is kept only with size 0, and a file
                // needs a positive size, a positive first block and enough blocks, for example
                // size 5000 needs blockCount ≥ (5000 + 4095) / 4096 = 2.
                if (dir ? size != 0 : size <= 0 || firstBlock <= 0 || blockCount < (size + BlockSize - 1L) / BlockSize) continue;
                result.Add(new(block * EntriesPerBlock + i, name, dir, parent, firstBlock, size, blockCount));
            }
        }
        return result;
    }

    /// <summary>
    /// Offsets start at 0xC000 and add one extra block for every 170, plus one more once the block
    /// number reaches 170. Block 169 maps to 0xC000 + 169 × 4096, and block 170 maps to 0xC000 +
    /// 172 × 4096.
    /// </summary>
    private static long BlockOffset(int block)
    {
        if (block < 0) throw new InvalidDataException("Numéro de bloc STFS invalide.");
        return 0xC000L + (block + block / 170 + (block >= 170 ? 1 : 0)) * (long)BlockSize;
    }
}
