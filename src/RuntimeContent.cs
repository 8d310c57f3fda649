/*
 * Verifies converted game content under a root folder, derives extra runtime assets from it, and
 * maps requested relative paths to the names on disk. Prepare is the entry point: it checks the
 * converter's counts and that each expected texture, song, sound and XML file exists and is
 * non-empty, then writes recolored snowboard images and calls GenerateRuntimeData. That method
 * reads the font, sprite atlases, sprite settings, scene and tutorial XML and the main menu, and
 * writes them as one JavaScript file of JSON constants. The three name arrays are shared by the
 * checks and by Map. The explicit checks throw InvalidDataException with a French message.
 */
using System.Globalization;
using System.Text.Json;
using System.Drawing.Imaging;
using System.Xml.Linq;

namespace PixelBoarderStandalone;

internal static class RuntimeContent
{
    /// <summary>
    /// Expected file names under Textures; Prepare requires the converter's texture count to equal
    /// this array's length and each listed file to be present and non-empty.
    /// </summary>
    private static readonly string[] Textures =
    {
        "bear.png","bear_head.png","bear_head_h.png","bikini_girl.png","brazil.png",
        "byzanite.png","byzanite_h.png","canada.png","ccivory.png","ccivory_h.png","china.png",
        "controller_base.png","controller_stick.png","controller_triggers.png","credits_01.png",
        "credits_02.png","credits_03.png","debug_line.png","dither_01.png","edward_shallow.png",
        "edward_shallow_h.png","font_main.png","france.png","germany.png","girl01_h.png",
        "girl01a.png","girl01b.png","girl01c.png","italy.png","japan.png","kris_keyser_head.png",
        "kris_keyser_head_h.png","logo.png","man01_h.png","man01a.png","man01b.png","man01c.png",
        "man02_h.png","man02a.png","man02b.png","man02c.png","mexico.png","norway.png",
        "padlock.png","panda.png","panda_h.png","panda_head.png","panda_head_h.png",
        "rag_test.png","rag_test_h.png","replay_dial.png","replay_numbers.png","rock_01.png",
        "rock_01_n.png","santa.png","santa_h.png","santa_head.png","santa_head_h.png",
        "sievert.png","sievert_h.png","skybox1_bg.png","skybox1_clouds.png","snow_01.png",
        "snow_01_n.png","snow_sweater.png","snow_sweater_h.png","snowboard.png","snowboard_h.png",
        "snowboard_mask.png","spain.png","splash_ground.png","splash_ground_n.png",
        "sprite_atlas.png","sprite_atlas_h.png","std2.png","swiss.png","taiwan.png",
        "taxi.png","trans_blue.png","trans_blue_face.png","trans_blue_pressA.png",
        "trans_goodbye.png","trans_replaysave.png","uk.png","usa.png","video_snow.png",
        "wood_01.png","wood_01_n.png","x_anticlimax_head.png","x_anticlimax_head_h.png",
        "x_byzanite_head.png","x_byzanite_head_h.png","x_ccivory_head.png",
        "x_ccivory_head_h.png","x_chipzel_head.png","x_chipzel_head_h.png",
        "x_derris_kharlan_head.png","x_derris_kharlan_head_h.png","x_dise_agm_head.png",
        "x_dise_agm_head_h.png","x_edward_shallow_head.png","x_edward_shallow_head_h.png",
        "x_sievert_head.png","x_sievert_head_h.png","x_sycamore_drive_head.png",
        "x_sycamore_drive_head_h.png","x_youdo_head.png","x_youdo_head_h.png",
        "yeti.png","yeti_h.png","yeti_head.png","yeti_head_h.png"
    };

    /// <summary>
    /// Song base names checked as Songs/&lt;name&gt;.ogg; the position in this array is the number
    /// Map resolves in "Songs/&lt;n&gt;.ogg", so reordering changes which file a numbered request
    /// gets.
    /// </summary>
    private static readonly string[] Songs =
    {
        "Anticlimax_HYPERBOLE3000","Anticlimax_Le_Road_To_Bordeaux","Byzanite_Summer_Chip",
        "cipzel_Something_Beautiful","Derris-Kharlan_Theme_For_A_Jump_Goat",
        "Dise_a_g_m_Regardless","Dise_a_g_m_Revisiting","Kris_Keyser_So_I_Slept_In",
        "Sievert_Cartoons_and_Pizza","CCIVORY_My_Love","CCIVORY_WOP_with_INTERFERENCE",
        "Youdo_Living_In_A_Dream","Youdo_Sunshine_On_Your_Face",
        "Sycamore_Drive_Hare_Versus_Tortoise","Edward_Shallow_We_Need_Cranes"
    };

    /// <summary>
    /// Sound base names checked as Sounds/&lt;name&gt;.wav; only the array length is compared with
    /// the converter's WAV count.
    /// </summary>
    private static readonly string[] Sounds =
    {
        "BoardRail","GotRocket","BoardSlide","MenuClick","LandNICE","Hit5","Hit2",
        "Hit1","MenuToggle","MenuBack","Hit4","Rocket","LandGREAT","LandOK","Hit3"
    };

    /// <summary>
    /// Recolor table for board variants: 41 rows, one per generated image, each holding three
    /// packed RGB shades; column 0, 1 or 2 replaces body pixels whose red channel is 0x90, 0xB3 or
    /// 0xD8.
    /// </summary>
    private static readonly int[,] Colors =
    {
        {0x900000,0xB30000,0xD80000},{0x901B00,0xB32200,0xD82800},{0x903600,0xB34300,0xD85100},
        {0x905100,0xB36500,0xD87A00},{0x906C00,0xB38600,0xD8A200},{0x908700,0xB3A800,0xD8CA00},
        {0x7E9000,0x9DB300,0xBDD800},{0x639000,0x7BB300,0x94D800},{0x489000,0x5AB300,0x6CD800},
        {0x2D9000,0x38B300,0x44D800},{0x129000,0x16B300,0x1BD800},{0x9009,0xB30B,0xD80E},
        {0x9024,0xB32D,0xD836},{0x903F,0xB34E,0xD85E},{0x905A,0xB370,0xD887},
        {0x9075,0xB391,0xD8B0},{0x9090,0xB3B3,0xD8D8},{0x7590,0x91B3,0xB0D8},
        {0x5A90,0x70B3,0x87D8},{0x3F90,0x4EB3,0x5ED8},{0x2490,0x2DB3,0x36D8},
        {0x0990,0x0BB3,0x0ED8},{0x120090,0x1600B3,0x1B00D8},{0x2D0090,0x3800B3,0x4400D8},
        {0x480090,0x5A00B3,0x6C00D8},{0x630090,0x7B00B3,0x9400D8},{0x7E0090,0x9D00B3,0xBD00D8},
        {0x900087,0xB300A8,0xD800CA},{0x90006C,0xB30086,0xD800A2},{0x900051,0xB30065,0xD8007A},
        {0x900036,0xB30043,0xD80051},{0x90001B,0xB30022,0xD80028},{0x101010,0x141414,0x181818},
        {0x202020,0x282828,0x303030},{0x303030,0x3C3C3C,0x484848},{0x404040,0x505050,0x606060},
        {0x505050,0x636363,0x787878},{0x606060,0x777777,0x909090},{0x707070,0x8B8B8B,0xA8A8A8},
        {0x808080,0x9F9F9F,0xC0C0C0},{0x909090,0xB3B3B3,0xD8D8D8}
    };

    /// <summary>
    /// The count check runs first, so an incomplete conversion fails before any file is checked or
    /// written.
    /// </summary>
    internal static void Prepare(string root, AssetConverter.Result result)
    {
        if(result.TexturesConverted!=Textures.Length || result.AudioConverted!=Songs.Length || result.WavConverted!=Sounds.Length)
            throw new InvalidDataException("Conversion incomplete : voir le rapport.");
        var missing=new List<string>();
        // A file counts as missing when absent or zero bytes long; misses are collected so one
        // exception lists every one of them.
        void Check(string rel){if(!File.Exists(Path.Combine(root,rel))||new FileInfo(Path.Combine(root,rel)).Length==0)missing.Add(rel);}
        foreach(var f in Textures)Check(Path.Combine("Textures",f));
        foreach(var s in Songs)Check(Path.Combine("Songs",s+".ogg"));
        foreach(var s in Sounds)Check(Path.Combine("Sounds",s+".wav"));
        foreach(var extra in new[]{"Tutorial/steps.xml","Tutorial/tutorial.xml","Fonts/font_main.xml"})Check(extra);
        if(missing.Count>0)throw new InvalidDataException("Ressources manquantes : "+string.Join(", ",missing));

        var dir=Path.Combine(root,"Textures","board108"); Directory.CreateDirectory(dir);
        using var body=new Bitmap(Path.Combine(root,"Textures","snowboard.png"));
        using var mask=new Bitmap(Path.Combine(root,"Textures","snowboard_mask.png"));
        // The pixel loops below index 48 by 16 pixels in both images, so any other size is
        // rejected before drawing.
        if(body.Width!=48||body.Height!=16||mask.Size!=body.Size)throw new InvalidDataException("Texture snowboard inattendue.");
        for(int c=0;c<41;c++)using(var output=new Bitmap(48,16,PixelFormat.Format32bppArgb)){
            for(int y=0;y<16;y++)for(int x=0;x<48;x++){
                var pixel=body.GetPixel(x,y);
                // Only pixels whose mask red channel is exactly 255 are recolored; every other
                // pixel is copied unchanged.
                if(mask.GetPixel(x,y).R==255){
                    // The body's red channel picks the shade column, and any other red value on a
                    // masked pixel aborts the whole run.
                    int variant=pixel.R==0x90?0:pixel.R==0xB3?1:pixel.R==0xD8?2:throw new InvalidDataException("Teinte snowboard inconnue.");
                    // OR-ing in an opaque alpha makes FromArgb(int) yield the table RGB, and the
                    // outer FromArgb puts the original alpha back; for example row 0 with red 0xB3
                    // becomes 0xB30000 at the pixel's own alpha.
                    pixel=Color.FromArgb(pixel.A,Color.FromArgb(Colors[c,variant]|unchecked((int)0xFF000000)));
                }
                output.SetPixel(x,y,pixel);
            }
            // Each image is saved to a .tmp file and then moved over the final name, so a failed
            // save leaves the previous c.png in place; output names run from 0.png to 40.png.
            string dest=Path.Combine(dir,$"{c}.png");output.Save(dest+".tmp",ImageFormat.Png);File.Move(dest+".tmp",dest,true);
        }
        // Runs only after all board variants exist; its summary line is appended to the report
        // before the fixed runtime line below.
        GenerateRuntimeData(root,result.ReportFile);
        File.AppendAllText(result.ReportFile,"\nRUNTIME : 112 textures, 15 OGG, 15 WAV ; 41 variantes snowboard generees ; chemins verifies.\nJEU : pret pour test WebView2, non valide en jeu.\n");
    }
    /// <summary>
    /// Collects font glyphs, per-pixel sprite data, sprite definitions, scenes and the menu into
    /// Generated/runtime316.js, then adds a summary to the report.
    /// </summary>
    private static void GenerateRuntimeData(string root,string report){
        var fontDocument=XDocument.Load(Path.Combine(root,"Fonts","font_main.xml"));
        // Each Glyph is keyed by its value attribute and mapped to [left, top, width, height]; a
        // repeated value makes ToDictionary throw.
        var glyphs=fontDocument.Descendants("Glyph").ToDictionary(e=>(string)e.Attribute("value")!,e=>new[]{(int)e.Attribute("left")!,(int)e.Attribute("top")!,(int)e.Attribute("width")!,(int)e.Attribute("height")!});
        if(glyphs.Count!=95)throw new InvalidDataException("Nombre de glyphes inattendu.");
        using var atlas=new Bitmap(Path.Combine(root,"Textures","sprite_atlas.png"));
        using var atlasH=new Bitmap(Path.Combine(root,"Textures","sprite_atlas_h.png"));
        // The _h atlas is sampled at the same coordinates as the main atlas, so their sizes must
        // match.
        if(atlas.Size!=atlasH.Size)throw new InvalidDataException("Atlas incompatibles.");
        string[] spriteIds={"catapult-platform","sign-rb","rocket","girder","sign-right","lift-wire","plinko1","sign-caution","banner-pfs","plinko2","tree-02","tree-01","sign-down","catapult-lift","redline","ramp-top","sign-left","banner-mesh","sign-up","lift-pole","banner-pf","pf-logo","catapult-side","phone","rock-01","ramp-side","level-end","lift-chair","tree-03"};
        var rects=new Dictionary<string,int[]>();var sprites=new Dictionary<string,object>();
        foreach(var id in spriteIds){
            // Settings come from Sprites/<id in upper case>.pixelsprite, for example "rock-01"
            // reads ROCK-01.pixelsprite.
            var setting=XDocument.Load(Path.Combine(root,"Sprites",id.ToUpperInvariant()+".pixelsprite")).Root!.Element("Settings")!;
            // diffuserect holds whitespace-separated integers "left top width height", parsed with
            // the invariant culture.
            var r=((string)setting.Attribute("diffuserect")!).Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(x=>int.Parse(x,CultureInfo.InvariantCulture)).ToArray();
            // Example: "10 20 4 3" passes on an atlas at least 14 wide and 23 tall; zero width or
            // height is rejected.
            if(r.Length!=4||r[0]<0||r[1]<0||r[2]<=0||r[3]<=0||r[0]+r[2]>atlas.Width||r[1]+r[3]>atlas.Height)throw new InvalidDataException("Rectangle sprite invalide : "+id);
            // A duplicate id in spriteIds throws here.
            rects.Add(id,r);sprites.Add(id,new{rect=r,depth=double.Parse((string)setting.Attribute("depthScale")!,CultureInfo.InvariantCulture)});
        }
        var pixels=new Dictionary<string,object>();int count=0;
        // Every non-transparent pixel of a sprite becomes [x, y, 1, 1, [r, g, b], h], with x and y
        // relative to the rectangle and h the red channel of the same pixel in the _h atlas; count
        // sums the kept pixels over all sprites.
        foreach(var kv in rects){var r=kv.Value;var list=new List<object[]>();for(int y=0;y<r[3];y++)for(int x=0;x<r[2];x++){var c=atlas.GetPixel(r[0]+x,r[1]+y);if(c.A==0)continue;list.Add(new object[]{x,y,1,1,new int[]{c.R,c.G,c.B},atlasH.GetPixel(r[0]+x,r[1]+y).R});}count+=list.Count;pixels.Add(kv.Key,new{p=list,w=r[2],h=r[3]});}
        var generated=Path.Combine(root,"Generated");Directory.CreateDirectory(generated);var path=Path.Combine(generated,"runtime316.js");
        // Five const declarations in one file; the dictionaries serialize as JSON objects keyed by
        // glyph value or sprite id, and the .tmp write plus move keeps a partial file from taking
        // the final name.
        File.WriteAllText(path+".tmp","const GLYPHS98="+JsonSerializer.Serialize(glyphs)+";\nconst VOXEL_PIXELS="+JsonSerializer.Serialize(pixels)+";\nconst ORIGINAL_SPRITE_RECTS="+JsonSerializer.Serialize(sprites)+";\nconst SCENES="+JsonSerializer.Serialize(GenerateScenes(root))+";\nconst MENU98="+JsonSerializer.Serialize(GenerateMenu(root))+";\n");
        File.Move(path+".tmp",path,true);
        // The scene and sprite-definition counts in this line are fixed text, while the glyph,
        // sprite and pixel counts come from the data.
        File.AppendAllText(report,$"\nV318 : 25 scenes (20 pistes et 5 tutoriels) et 29 definitions de sprites generees localement ; {glyphs.Count} glyphes et {pixels.Count} sprites ({count} pixels) generes localement.\n");
    }
    /// <summary>
    /// Loads Main.menu as nested dictionaries and edits its Settings branch; Single throws unless
    /// exactly one top-level child is named Settings.
    /// </summary>
    private static Dictionary<string,object> GenerateMenu(string root){
        var menu=ToJson(XDocument.Load(Path.Combine(root,"Menus","Main.menu")).Root!);
        var settings=((List<Dictionary<string,object>>)((List<Dictionary<string,object>>)menu["children"]).Single(x=>(string)x["name"]=="Settings")["children"]);
        settings.RemoveAll(x=>(string)x["name"]=="Screen Setup"||(string)x["name"]=="Storage Device");
        // Insert indices apply to the list after removal: Key Bindings goes at 2, shifting later
        // entries, then Others goes at 4; a list shorter than either index throws.
        settings.Insert(2,Page("Key Bindings","249"));
        // Others nests a reset page and a Back entry flagged back=true with an empty children
        // list.
        settings.Insert(4,new(){["name"]="Others",["children"]=new List<Dictionary<string,object>>{Page("Reset All Progress & High Scores","279"),new(){["name"]="Back",["back"]=true,["children"]=new List<Dictionary<string,object>>()}}});
        return menu;
    }
    private static object[] GenerateScenes(string root){
        // A curve without Type gets the fixed label and one without Angle reads as 0; tutorial
        // curves also carry OffsetY as a raw string. Tutorial steps: steps.xml top elements are
        // skipped up to the Series whose name attribute equals the display name, then TutorialStep
        // elements are taken until the next Series, each keeping its attributes as strings plus
        // its children with the element name under "type"; a tutorial without steps throws, and
        // track objects have no steps property.
        var specs=new[]{("01_olympic_jump","Olympic Jump","easy","easy/01_olympic_jump.xml"),("05_not_too_bad","Not Too Bad","easy","easy/05_not_too_bad.xml"),("08_wooden_ramp","Wooden Ramp","easy","easy/08_wooden_ramp.xml"),("11_keep_it_smooth","Keep It Smooth","easy","easy/11_keep_it_smooth.xml"),("15_ramps_and_rails","Ramps And Rails","easy","easy/15_ramps_and_rails.xml"),("20_big_loop","Big Loop","medium","medium/20_big_loop.xml"),("22_bigger_and_higher","Bigger And Higher","medium","medium/22_bigger_and_higher.xml"),("25_step_up","Step Up","medium","medium/25_step_up.xml"),("30_blast_off","Blast Off","medium","medium/30_blast_off.xml"),("33_zig_zag","Zig Zag","medium","medium/33_zig_zag.xml"),("36_blue_run","Blue Run","medium","medium/36_blue_run.xml"),("40_chasm","Chasm","medium","medium/40_chasm.xml"),("45_spines","Spines","hard","hard/45_spines.xml"),("50_steep_start","Steep Start","hard","hard/50_steep_start.xml"),("55_rocket_site","Rocket Site","hard","hard/55_rocket_site.xml"),("60_lift_me_up","Lift Me Up","hard","hard/60_lift_me_up.xml"),("90_master_thesis","Master Thesis","hard","hard/90_master_thesis.xml"),("91_crash_course","Crash Course","unique","unique/91_crash_course.xml"),("92_plinko","Plinko","unique","unique/92_plinko.xml"),("93_free_flight","Free Flight","unique","unique/93_free_flight.xml"),
            ("tutorial_control_basics","Control Basics","tutorial","Content/Tutorial/tutorial.xml"),("tutorial_controls_quiz","Controls Quiz","tutorial","Content/Tutorial/tutorial.xml"),("tutorial_basic_jumping","Basic Jumping","tutorial","Content/Tutorial/tutorial.xml"),("tutorial_advanced_jumping","Advanced Jumping","tutorial","Content/Tutorial/tutorial.xml"),("tutorial_rockets_and_lifts","Rockets and Lifts","tutorial","Content/Tutorial/tutorial.xml")};return specs.Select(spec=>{var doc=XDocument.Load(Path.Combine(root,spec.Item3=="tutorial"?"Tutorial/tutorial.xml":"Scenes/"+spec.Item4)).Root!;var curves=doc.Elements("Curve").Select(e=>{var curve=new Dictionary<string,object?>{["type"]=Attr(e,"Type")??"Terrain / autre (non typé)",["position"]=Vec(Attr(e,"Position")),["angle"]=Num(Attr(e,"Angle")??"0"),["material"]=Attr(e,"Material"),["visible"]=Attr(e,"Visible"),["points"]=e.Elements("Point").Select(p=>new{c=Vec(Attr(p,"center")),a=Vec(Attr(p,"handle1")),b=Vec(Attr(p,"handle2"))}).ToArray()};if(spec.Item3=="tutorial")curve["offsetY"]=Attr(e,"OffsetY");return curve;}).ToArray();var boxes=doc.Elements("AABB").Select(e=>new{name=Attr(e,"Name")??"",type=Attr(e,"Type"),position=Vec(Attr(e,"Position")),size=Vec(Attr(e,"Size")),angle=Attr(e,"Angle"),z=Attr(e,"ZBase")}).ToArray();var nodes=doc.Elements("Node").Select(e=>new{type=Attr(e,"Type"),position=Vec(Attr(e,"Position")),angle=Attr(e,"Angle")}).ToArray();if(spec.Item3=="tutorial"){var steps=XDocument.Load(Path.Combine(root,"Tutorial","steps.xml")).Root!.Elements().SkipWhile(e=>e.Name.LocalName!="Series"||Attr(e,"name")!=spec.Item2).Skip(1).TakeWhile(e=>e.Name.LocalName!="Series").Where(e=>e.Name.LocalName=="TutorialStep").Select(e=>new{spawn=Vec(Attr(e,"spawn")),values=e.Attributes().ToDictionary(x=>x.Name.LocalName,x=>x.Value),children=e.Elements().Select(x=>{var d=x.Attributes().ToDictionary(y=>y.Name.LocalName,y=>y.Value);d["type"]=x.Name.LocalName;return d;}).ToArray()}).ToArray();if(steps.Length==0)throw new InvalidDataException("Tutoriel manquant : "+spec.Item2);return (object)new{id=spec.Item1,name=spec.Item2,folder=spec.Item3,curves,boxes,nodes,file=spec.Item4,steps};}return new{id=spec.Item1,name=spec.Item2,folder=spec.Item3,curves,boxes,nodes,file=spec.Item4};}).ToArray();
    }
    /// <summary>
    /// Prefix checks ignore case; for example "Songs/2.ogg" becomes
    /// "Songs/Byzanite_Summer_Chip.ogg", while numbers outside the Songs range and unmatched paths
    /// are returned unchanged.
    /// </summary>
    internal static string Map(string rel){
        if(rel.StartsWith("Textures/Textures/",StringComparison.OrdinalIgnoreCase))return "Textures/"+rel["Textures/Textures/".Length..];
        if(rel.StartsWith("Songs/",StringComparison.OrdinalIgnoreCase)&&rel.EndsWith(".ogg",StringComparison.OrdinalIgnoreCase)&&int.TryParse(Path.GetFileNameWithoutExtension(rel),out var id)&&id>=0&&id<Songs.Length)return "Songs/"+Songs[id]+".ogg";
        if(rel.Equals("Ragdoll/Standard.ragsprite",StringComparison.OrdinalIgnoreCase))return "Ragdoll/a_Standard.ragsprite";
        return rel;
    }
    /// <summary>
    /// Attribute values are stored as strings keyed by local name; children is set afterwards, so
    /// it replaces any attribute of that name, and leaves get an empty list.
    /// </summary>
    internal static Dictionary<string,object> ToJson(XElement e){var d=e.Attributes().ToDictionary(x=>x.Name.LocalName,x=>(object)x.Value);d["children"]=e.Elements().Select(ToJson).ToList();return d;}
    internal static Dictionary<string,object> Page(string name,string id)=>new(){["name"]=name,["id"]=id,["children"]=new List<Dictionary<string,object>>()};
    /// <summary>
    /// Returns null when the attribute is absent.
    /// </summary>
    internal static string? Attr(XElement e,string n)=>(string?)e.Attribute(n);
    internal static double Num(string s)=>double.Parse(s,CultureInfo.InvariantCulture);
    /// <summary>
    /// A null or blank string gives an empty array, and "1.5 -2" gives [1.5, -2]; Num uses the
    /// invariant culture and throws on text that is not a number.
    /// </summary>
    internal static double[] Vec(string? s)=>(s??"").Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
}
