/*
 * Reads an XACT file and, for .xwb wave banks, writes each uncompressed PCM entry as a WAV, naming
 * those whose audio hash appears in Reference. Other extensions are only searched for the
 * reference names. For .xwb files, the header gives endianness and version, and five segments
 * locate the bank metadata, entry table, names and wave data, with offsets and lengths
 * range-checked. Decoded entries go to Sounds/XactExperimental, reference matches are also copied
 * to Sounds under their name, and the count of such names is returned.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PixelBoarderStandalone;

internal static class XactAnalyzer
{
    /// <summary>
    /// Keys are lowercase hex SHA-256 digests of PCM payloads, matched case-insensitively; the
    /// values become output file names and are the only strings searched for in non-.xwb files.
    /// </summary>
    private static readonly Dictionary<string, string> Reference = new(StringComparer.OrdinalIgnoreCase)
    {
        ["07dcd4b2cd0e1e977b602378691e41d9c45a295d5db7f586bbc9902e416dfe1a"] = "BoardRail",
        ["c4c1cda63c42651fe9abe959cbfa05e60ff09b2581267fb91b827381f4b05ef4"] = "GotRocket",
        ["50303ac3503ec633a109fe5b2df5a00ea9ee43b089d9244196e5aeceecd90988"] = "BoardSlide",
        ["e3cb165eaf1485c78ac0ff57d5467bccb9f8a69a4a06e526588cfe87175ff11e"] = "MenuClick",
        ["60ba32ebb5c219377b19a99bfbfff3c810021e1d83d11eaed8fcb3460ad225b2"] = "LandNICE",
        ["328e762c0b757fe2efd797864371c71c03d9bf1ffc231b1b48078005e22cc9eb"] = "Hit5",
        ["1770dc9db64b020554ae49e9dec43c5bafb9c8b501ff8bc507994788690c0c7c"] = "Hit2",
        ["3041b2ba388db7e2a13124839b757317a72016e7479fb15da21a84c60a4d7821"] = "Hit1",
        ["3766d28f59e9e04760fc52d5d033f63a1e113d92216aa4269b1e8404dc927341"] = "MenuToggle",
        ["92c687c4300e796197e28187267342a2b559359304e1405f86615709eb613426"] = "MenuBack",
        ["98823c74f8294edaf46d1107eec699f44388f4adc0cf1ceb69025599186e3ba7"] = "Hit4",
        ["8b6e39ec8cd83a97816bf8d5c2758b147339cdd2ba9c34e035f9ffde2a06ef85"] = "Rocket",
        ["f103762a92561f7a5935df609bc7a78cbaf58ce5e53b71a81f1fab36a18c296f"] = "LandGREAT",
        ["c73b8170627334408e8250702b1be1a250ed88e87651acadf0d626d68e81131c"] = "LandOK",
        ["e12850c92366cd35198df169508e273d4e05f0a11ec9bdbca68cac661b5acee9"] = "Hit3",
    };

    /// <summary>
    /// Appends lines to the caller's log and returns how many distinct reference names were copied,
    /// not how many WAVs were written.
    /// </summary>
    internal static int Inspect(string file, string outputRoot, List<string> log)
    {
        var data = File.ReadAllBytes(file);
        if (data.Length < 4) throw new InvalidDataException("XACT header truncated");
        string magic = Encoding.ASCII.GetString(data, 0, 4);
        log.Add($"XACT HEADER : {Path.GetFileName(file)} ; magic={magic} ; bytes={data.Length} ; hex={Convert.ToHexString(data.AsSpan(0, Math.Min(128, data.Length)))}");
        // Any file not ending in .xwb is only searched for the ASCII bytes of each reference name,
        // and the method returns 0.
        if (!Path.GetExtension(file).Equals(".xwb", StringComparison.OrdinalIgnoreCase))
        {
            foreach (string value in Reference.Values.OrderBy(n => n))
            {
                if (data.AsSpan().IndexOf(Encoding.ASCII.GetBytes(value)) >= 0)
                    log.Add($"XACT NOM CANDIDAT : {Path.GetFileName(file)} ; {value} ; mapping non valide");
            }
            return 0;
        }
        // DNBW selects big-endian reads, I's checked cast throws OverflowException above
        // int.MaxValue, and S cuts a fixed-length field at its first NUL.
        bool big = magic == "DNBW";
        uint U(int off) => big ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(off, 4)) : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(off, 4));
        int I(int off) => checked((int)U(off));
        string S(int off, int len) => Encoding.ASCII.GetString(data, off, len).Split('\0')[0];
        // Long arithmetic keeps offset + length from overflowing before the comparison.
        void Bounds(int off, int len) { if (off < 0 || len < 0 || (long)off + len > data.Length) throw new InvalidDataException("XWB plage invalide"); }
        if (!big && magic != "WBND") throw new InvalidDataException("XWB signature inconnue");
        Bounds(0, 12);
        uint version = U(4); log.Add($"XWB VERSION : {version} ; endian={(big ? "BE" : "LE")}");
        // Versions outside 42 to 46 are logged and return 0 without writing anything.
        if (version is < 42 or > 46) { log.Add("XWB version non geree ; analyse seule"); return 0; }
        // The 52 bytes cover a 12-byte prefix plus five 8-byte descriptors: segment i has its
        // offset at 12 + 8i and its length at 16 + 8i.
        Bounds(0, 52); log.Add($"XWB HEADER VERSION : {U(8)}");
        var segments = new (int Offset, int Length)[5];
        for (int i = 0; i < 5; i++)
        {
            segments[i] = (I(12 + i * 8), I(16 + i * 8));
            Bounds(segments[i].Offset, segments[i].Length);
            log.Add($"XWB SEGMENT {i} : offset={segments[i].Offset} ; length={segments[i].Length}");
        }
        int bank = segments[0].Offset;
        // Bank fields are read at fixed offsets up to 84, hence the 88-byte minimum. Segment 1
        // holds entries, segment 3 holds names and segment 4 holds wave data.
        if (segments[0].Length < 88) throw new InvalidDataException("XWB bank metadata truncated");
        uint flags = U(bank); int count = I(bank + 4); int stride = I(bank + 72); int nameSize = I(bank + 76); int align = I(bank + 80); uint compactType = U(bank + 84);
        bool compact = (flags & 0x00020000) != 0;
        log.Add($"XWB BANK : {S(bank + 8, 64)} ; flags=0x{flags:X8} ; count={count} ; stride={stride} ; names={nameSize} ; align={align} ; compact={compact}");
        // The entry table must fit segment 1 (count × stride ≤ its length), with a stride of at
        // least 4 in compact form and 24 otherwise.
        if (count is < 0 or > 100000 || stride < (compact ? 4 : 24) || (long)count * stride > segments[1].Length || (compact && align <= 0)) throw new InvalidDataException("XWB metadata incoherent");
        string output = Path.Combine(outputRoot, "Sounds", "XactExperimental"); Directory.CreateDirectory(output);
        int written = 0; var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < count; i++)
        {
            int entry = segments[1].Offset + i * stride;
            uint format = 0, durationRaw = 0, loopStart = 0, loopLength = 0; int off, len;
            // Compact entry: the low 21 bits times align give the offset, and the high 11 bits are
            // subtracted from the gap to the next entry's offset, or to segment 4's end. With
            // align 2048, low bits 3 and a next offset of 8192, off is 6144, and a high value of
            // 100 gives len 1948.
            if (compact) { var raw = U(entry); off = checked((int)((raw & 0x1FFFFF) * align)); int nextOffset = i + 1 < count ? checked((int)((U(entry + stride) & 0x1FFFFF) * align)) : segments[4].Length; len = checked(nextOffset - off - (int)(raw >> 21)); format = compactType; }
            else { durationRaw = U(entry) >> 4; format = U(entry + 4); off = I(entry + 8); len = I(entry + 12); loopStart = U(entry + 16); loopLength = U(entry + 20); }
            if (off < 0 || len < 0 || (long)off + len > segments[4].Length) throw new InvalidDataException($"XWB entry {i} hors limites");
            // The name stays empty when the names segment cannot hold this index's whole slot.
            string name = nameSize > 0 && (long)(i + 1) * nameSize <= segments[3].Length ? S(segments[3].Offset + i * nameSize, nameSize) : "";
            // Format bits: codec in bits 0 to 1, channels in 2 to 4, rate in 5 to 22, block in 23
            // to 30, and bit 31 choosing 16 rather than 8 bits.
            int codec = (int)(format & 3), channels = (int)((format >> 2) & 7), rate = (int)((format >> 5) & 0x3FFFF), block = (int)((format >> 23) & 0xFF), bits = (format >> 31) != 0 ? 16 : 8;
            log.Add($"XWB ENTRY {i:D3} : name={name} ; format=0x{format:X8} ; codec={codec} ; channels={channels} ; rate={rate} ; block={block} ; bitsFlag={bits} ; bytes={len} ; offset={off} ; duration={durationRaw} ; loop={loopStart}+{loopLength}");
            // Only codec 0 is written, and the length must be whole frames, so stereo 16-bit data
            // needs a multiple of 4.
            if (codec != 0 || channels < 1 || rate < 1 || len == 0 || len % (channels * (bits / 8)) != 0) { log.Add($"XWB NON DECODE : {i:D3}"); continue; }
            var pcm = data.AsSpan(segments[4].Offset + off, len).ToArray();
            string Hash() => Convert.ToHexString(SHA256.HashData(pcm)).ToLowerInvariant();
            // Big-endian 16-bit samples are byte-swapped and hashed again. If only the unswapped
            // hash is a reference key, the swap is undone so that the file keeps the byte order
            // that matched.
            string rawHash = Hash();
            if (big && bits == 16) for (int p = 0; p < pcm.Length; p += 2) (pcm[p], pcm[p + 1]) = (pcm[p + 1], pcm[p]);
            string hash = Hash();
            if (big && bits == 16 && !Reference.ContainsKey(hash) && Reference.ContainsKey(rawHash)) { for (int p = 0; p < pcm.Length; p += 2) (pcm[p], pcm[p + 1]) = (pcm[p + 1], pcm[p]); hash = rawHash; }
            // A name is assigned only to mono, 44100 Hz, 16-bit entries whose hash is a reference
            // key.
            bool referenceMatch = channels == 1 && rate == 44100 && bits == 16 && Reference.TryGetValue(hash, out _);
            string detected = referenceMatch ? Reference[hash] : "unknown";
            string path = Path.Combine(output, $"{i:D3}_{detected}.wav");
            using (var wav = new BinaryWriter(File.Create(path)))
            {
                int blockAlign = channels * (bits / 8);
                // Writes a 44-byte RIFF header: the RIFF size is 36 plus the data plus a pad byte
                // for odd lengths, and a 16-byte fmt chunk with tag 1 gives a byte rate of rate ×
                // blockAlign, for example 88200 for mono 16-bit 44100 Hz.
                wav.Write("RIFF"u8); wav.Write(36 + pcm.Length + (pcm.Length & 1)); wav.Write("WAVEfmt "u8); wav.Write(16); wav.Write((short)1); wav.Write((short)channels); wav.Write(rate); wav.Write(rate * blockAlign); wav.Write((short)blockAlign); wav.Write((short)bits); wav.Write("data"u8); wav.Write(pcm.Length); wav.Write(pcm); if ((pcm.Length & 1) != 0) wav.Write((byte)0);
            }
            // named lets only the first entry for each name be copied to Sounds/<name>.wav,
            // overwriting any file already there.
            if (referenceMatch && named.Add(detected))
            {
                string finalPath = Path.Combine(outputRoot, "Sounds", detected + ".wav");
                File.Copy(path, finalPath, overwrite: true);
                log.Add("WAV FINAL OK : " + detected);
            }
            // written counts every WAV produced, whether or not it matched a reference.
            written++; log.Add($"XWB WAV OK : {i:D3} ; sha256={hash} ; reference V296={(referenceMatch ? detected : "non identifie")} ; {path}");
        }
        log.Add($"XWB BILAN : {written}/{count} PCM extraits ; mapping XSB a valider");
        return named.Count;
    }
}
