// A stand-in for the native calteto engine: SmartArt diagrams, read from an opened package and kept in the model
// (no export makes one). A graphic frame of a sheet's drawing part names the diagram's data, layout, quick style
// and colour parts; the layout gives the id and the family (its first category), the data part the node texts.
using System.IO.Compression;
using System.Xml.Linq;

namespace Calteto.Engine;

/// <summary>One diagram as calteto_smart_arts_json answers it.</summary>
public sealed class SmartArtEntry
{
    public string LayoutFamily { get; set; } = "";
    public string LayoutId { get; set; } = "";
    public string? QuickStyle { get; set; }
    public string? ColorStyle { get; set; }
    public int FromRow { get; set; }
    public int FromCol { get; set; }
    public int ToRow { get; set; }
    public int ToCol { get; set; }
    public List<string> NodeTexts { get; set; } = [];
}

public sealed partial class Sheet
{
    public List<SmartArtEntry> SmartArts { get; set; } = [];
}

public static class SmartArts
{
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>The relationships of a part by id: type and resolved path (none when it has no relationship part).</summary>
    private static Dictionary<string, (string Type, string Path)> Rels(ZipArchive zip, string part)
    {
        var dir = Path.GetDirectoryName(part) ?? "";
        var name = $"{dir}/_rels/{Path.GetFileName(part)}.rels";
        return zip.GetEntry(name) is null ? [] : Ooxml.All(Ooxml.Load(zip, name), "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id")!, r => ((string)r.Attribute("Type")!, Ooxml.Resolve(dir, (string)r.Attribute("Target")!)));
    }

    /// <summary>Reads the diagrams of every sheet's drawing parts, in the drawings' order.</summary>
    public static void Read(ZipArchive zip, XElement workbook, Dictionary<string, (string Type, string Path)> rels, Book book)
    {
        foreach (var (entry, sheet) in Ooxml.All(workbook, "sheet").Zip(book.Sheets))
            foreach (var drawing in Rels(zip, rels[(string)entry.Attribute(XName.Get("id", Rel))!].Path).Values.Where(r => r.Type.EndsWith("/drawing")))
            {
                var parts = Rels(zip, drawing.Path);
                foreach (var ids in Ooxml.All(Ooxml.Load(zip, drawing.Path), "relIds"))
                {
                    XElement Part(string id) => Ooxml.Load(zip, parts[(string)ids.Attribute(XName.Get(id, Rel))!].Path);
                    var anchor = ids.Ancestors().First(a => a.Name.LocalName.EndsWith("Anchor"));
                    int At(string corner, string name) => (int?)Ooxml.All(anchor, corner).FirstOrDefault()?.Elements().FirstOrDefault(e => e.Name.LocalName == name) ?? 0;
                    var layout = Part("lo");
                    sheet.SmartArts.Add(new SmartArtEntry
                    {
                        LayoutFamily = (string?)Ooxml.All(layout, "cat").FirstOrDefault()?.Attribute("type") ?? "",
                        LayoutId = (string?)layout.Attribute("uniqueId") ?? "",
                        QuickStyle = (string?)Part("qs").Attribute("uniqueId"),
                        ColorStyle = (string?)Part("cs").Attribute("uniqueId"),
                        FromRow = At("from", "row"), FromCol = At("from", "col"), ToRow = At("to", "row"), ToCol = At("to", "col"),
                        // The points of type node (the default) or asst, in order; a node's paragraphs join with line feeds.
                        NodeTexts = Ooxml.All(Part("dm"), "pt").Where(p => (string?)p.Attribute("type") is null or "node" or "asst")
                            .Select(p => string.Join("\n", Ooxml.All(p, "p").Select(para => string.Concat(Ooxml.All(para, "t").Select(t => t.Value))))).ToList(),
                    });
                }
            }
    }
}
