/*
 * Builds a complete converted folder with Made.Converted, then checks that RuntimeContent.Prepare
 * writes the 41 tinted board images and the runtime script. It also checks that Prepare throws
 * InvalidDataException with a specific message when counts disagree, files are missing or empty,
 * or the snowboard holds an unknown shade.
 */
namespace PixelBoarderStandalone.Tests;

public class RuntimeContentTests
{
    [Fact]
    public void PrepareWritesTheBoardVariantsAndTheRuntimeScript()
    {
        var root = Made.Folder();
        var result = Made.Converted(root);
        var atlas = Path.Combine(root, "Textures", "sprite_atlas.png");
        var size = Made.Field<Dictionary<string, (int Width, int Height)>>(typeof(AssetConverter), "ReferenceDimensions")["sprite_atlas"];
        // The atlas is transparent except for pixel (1,0), whose alpha is only 9 yet which still
        // appears in the sprite data.
        Made.Png(atlas, size.Width, size.Height, (x, y) => x == 1 && y == 0 ? Color.FromArgb(9, 1, 2, 3) : Color.Transparent);
        RuntimeContent.Prepare(root, result);

        Assert.Equal(41, Directory.GetFiles(Path.Combine(root, "Textures", "board108"), "*.png").Length);
        using (var variant = new Bitmap(Path.Combine(root, "Textures", "board108", "5.png")))
        {
            // Row 5's middle shade is 0xB3A800; the body keeps its alpha, and outside the mask its colour.
            Assert.Equal(Color.FromArgb(200, 0xB3, 0xA8, 0x00), variant.GetPixel(1, 0));
            // Column 31 lies past the mask's 24 red columns, and 31 mod 3 is 1, so it keeps red
            // 0xB3 with green 0x10 and blue 0x20.
            Assert.Equal(Color.FromArgb(200, 0xB3, 0x10, 0x20), variant.GetPixel(31, 0));
        }
        var script = File.ReadAllText(Path.Combine(root, "Generated", "runtime316.js"));
        foreach (var constant in new[] { "GLYPHS98", "VOXEL_PIXELS", "ORIGINAL_SPRITE_RECTS", "SCENES", "MENU98" })
            Assert.Contains($"\nconst {constant}=", "\n" + script);
        // Each opaque sprite pixel carries its colour as three numbers.
        Assert.Contains("""{"p":[[1,0,1,1,[1,2,3],0]],"w":4,"h":2}""", script);
        // Key Bindings and Others are not in the Main.menu that Made writes, so Prepare adds them.
        Assert.Contains("""[{"name":"Sound","children":[]},{"name":"Music","children":[]},{"name":"Key Bindings","id":"249","children":[]},{"name":"Controls","children":[]},{"name":"Others",""", script);
        Assert.Contains("""{"spawn":[1,2],"values":{"spawn":"1 2","text":"Rockets and Lifts"},"children":[{"x":"3","type":"Arrow"}]}""", script);
    }

    [Fact]
    public void PrepareRefusesIncompleteConversions()
    {
        var root = Made.Folder();
        var result = Made.Converted(root);
        Assert.Equal("Conversion incomplete : voir le rapport.",
            Assert.Throws<InvalidDataException>(() => RuntimeContent.Prepare(root, result with { AudioConverted = 14 })).Message);

        File.Delete(Path.Combine(root, "Songs", "Youdo_Living_In_A_Dream.ogg"));
        // An empty file counts as missing just like a deleted one, and the message lists both in
        // this order.
        File.WriteAllText(Path.Combine(root, "Tutorial", "steps.xml"), "");
        Assert.Equal("Ressources manquantes : Songs/Youdo_Living_In_A_Dream.ogg, Tutorial/steps.xml",
            Assert.Throws<InvalidDataException>(() => RuntimeContent.Prepare(root, result)).Message);

        root = Made.Folder();
        result = Made.Converted(root);
        // Column 20 has red 0x91, which matches none of the three shades, while the other columns
        // keep the known 0x90.
        Made.Png(Path.Combine(root, "Textures", "snowboard.png"), 48, 16, (x, _) => Color.FromArgb(x == 20 ? 0x91 : 0x90, 0, 0));
        Assert.Equal("Teinte snowboard inconnue.", Assert.Throws<InvalidDataException>(() => RuntimeContent.Prepare(root, result)).Message);
    }
}
