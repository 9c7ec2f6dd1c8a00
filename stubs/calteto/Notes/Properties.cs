// A stand-in for the native calteto engine: document and custom properties, and the external content of a
// workbook (external links, data connections, XML maps, the VBA project, SmartArt) read from an opened package.
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Calteto.Engine;

/// <summary>A custom property: type "text", "number", "bool" or "date", and its value as JSON.</summary>
public sealed class CustomPropertyEntry
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "text";
    public JsonNode? Value { get; set; }
}

public sealed class DataConnectionEntry
{
    public string Name { get; set; } = "";
    public string ConnectionString { get; set; } = "";
    public string Command { get; set; } = "";
}

public sealed partial class Book
{
    /// <summary>Built-in document properties by key (title, creator, created, …), values verbatim.</summary>
    public Dictionary<string, string> DocProperties { get; set; } = [];
    public List<CustomPropertyEntry> CustomProperties { get; set; } = [];
    /// <summary>The source of each external-workbook link, in the package's order.</summary>
    public List<string> ExternalLinks { get; set; } = [];
    public List<DataConnectionEntry> Connections { get; set; } = [];
    /// <summary>The XML maps as calteto_xml_maps_json answers them, or null.</summary>
    public JsonNode? XmlMaps { get; set; }
}

/// <summary>Reads external links, connections, the VBA project, SmartArt and XML maps from an OOXML package without the model part.</summary>
public static class ExternalContent
{
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static void Read(ZipArchive zip, XElement workbook, Dictionary<string, (string Type, string Path)> rels, Book book)
    {
        foreach (var reference in Ooxml.All(workbook, "externalReference"))
        {
            var part = rels[(string)reference.Attribute(XName.Get("id", Rel))!].Path;
            var partRels = Ooxml.Load(zip, $"{Path.GetDirectoryName(part)}/_rels/{Path.GetFileName(part)}.rels");
            var bookId = (string?)Ooxml.All(Ooxml.Load(zip, part), "externalBook").FirstOrDefault()?.Attribute(XName.Get("id", Rel));
            book.ExternalLinks.Add((string?)Ooxml.All(partRels, "Relationship").FirstOrDefault(r => (string?)r.Attribute("Id") == bookId)?.Attribute("Target") ?? "");
        }
        XElement? Part(string type) => rels.Values.Where(r => r.Type.EndsWith(type)).Select(r => Ooxml.Load(zip, r.Path)).FirstOrDefault();
        if (Part("/connections") is { } connections)
            foreach (var c in Ooxml.All(connections, "connection"))
            {
                var db = Ooxml.All(c, "dbPr").FirstOrDefault();
                book.Connections.Add(new DataConnectionEntry
                {
                    Name = (string?)c.Attribute("name") ?? "",
                    ConnectionString = (string?)db?.Attribute("connection") ?? "",
                    Command = (string?)db?.Attribute("command") ?? "",
                });
            }
        book.VbaProject = rels.Values.Where(r => r.Type.EndsWith("/vbaProject")).Select(r => Ooxml.ReadAll(zip.GetEntry(r.Path)!)).FirstOrDefault();
        SmartArts.Read(zip, workbook, rels, book);
        if (Part("/xmlMaps") is not { } mapInfo) return;
        // Cells and table columns bound to a map carry xmlPr / xmlColumnPr elements in the table parts.
        var bound = zip.Entries.Where(e => e.FullName.StartsWith("xl/tables/") && e.FullName.EndsWith(".xml"))
            .SelectMany(e => Ooxml.All(Ooxml.Load(zip, e.FullName), "xmlColumnPr").Concat(Ooxml.All(Ooxml.Load(zip, e.FullName), "xmlPr"))).ToList();
        string Up(XElement e, string element, string attribute) => (string?)e.Ancestors().FirstOrDefault(a => a.Name.LocalName == element)?.Attribute(attribute) ?? "";
        book.XmlMaps = new JsonArray(Ooxml.All(mapInfo, "Map").Select(map => (JsonNode)new JsonObject
        {
            ["id"] = (int?)map.Attribute("ID") ?? 0,
            ["name"] = (string?)map.Attribute("Name") ?? "",
            ["rootElement"] = (string?)map.Attribute("RootElement") ?? "",
            ["schemaId"] = (string?)map.Attribute("SchemaID") ?? "",
            ["schema"] = string.Concat(Ooxml.All(mapInfo, "Schema").FirstOrDefault(s => (string?)s.Attribute("ID") == (string?)map.Attribute("SchemaID"))?.Nodes() ?? []),
            ["bindings"] = new JsonArray(bound.Where(b => (string?)b.Attribute("mapId") == (string?)map.Attribute("ID")).Select(b => (JsonNode)new JsonObject
            {
                ["column"] = Up(b, "tableColumn", "name"),
                ["xpath"] = (string?)b.Attribute("xpath") ?? "",
                ["dataType"] = (string?)b.Attribute("xmlDataType") ?? "",
                ["tableName"] = Up(b, "table", "name"),
                ["cellRef"] = Up(b, "singleXmlCell", "r"),
            }).ToArray()),
        }).ToArray());
    }
}

public static unsafe class PropertyExports
{
    [UnmanagedCallersOnly(EntryPoint = "calteto_get_doc_property")]
    public static int GetDocProperty(long handle, byte* key, nuint keyLen, CaltetoBuf* result)
        => Abi.Run(handle, book => Abi.OutStr(result, book.DocProperties.GetValueOrDefault(Abi.InStr(key, keyLen) ?? "")));

    /// <summary>A NULL value removes the property.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_doc_property")]
    public static int SetDocProperty(long handle, byte* key, nuint keyLen, byte* value, nuint valueLen) => Abi.Run(handle, book =>
    {
        var name = Abi.InStr(key, keyLen) ?? throw Fail.Api("a document property needs a key");
        if (Abi.InStr(value, valueLen) is { } text) book.DocProperties[name] = text;
        else book.DocProperties.Remove(name);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_custom_properties_json")]
    public static int CustomPropertiesJson(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutBytes(result, Model.ToJson(book.CustomProperties)));

    /// <summary>Replaces a property of that name in place, else appends one.</summary>
    private static int SetCustom(long handle, byte* name, nuint nameLen, string type, JsonNode value) => Abi.Run(handle, book =>
    {
        var key = Abi.InStr(name, nameLen) ?? throw Fail.Api("a custom property needs a name");
        var entry = new CustomPropertyEntry { Name = key, Type = type, Value = value };
        var at = book.CustomProperties.FindIndex(p => p.Name == key);
        if (at >= 0) book.CustomProperties[at] = entry;
        else book.CustomProperties.Add(entry);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_custom_property_text")]
    public static int SetCustomPropertyText(long handle, byte* name, nuint nameLen, byte* value, nuint valueLen)
        => SetCustom(handle, name, nameLen, "text", Abi.InStr(value, valueLen) ?? "");

    /// <summary>NaN and infinities fail with status 3: the property list answers numbers as JSON numbers.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_custom_property_number")]
    public static int SetCustomPropertyNumber(long handle, byte* name, nuint nameLen, double value) => double.IsFinite(value)
        ? SetCustom(handle, name, nameLen, "number", value) : Abi.Run(handle, _ => throw Fail.Api("a custom number property must be finite"));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_custom_property_bool")]
    public static int SetCustomPropertyBool(long handle, byte* name, nuint nameLen, byte value) => SetCustom(handle, name, nameLen, "bool", value != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_custom_property_date")]
    public static int SetCustomPropertyDate(long handle, byte* name, nuint nameLen, byte* date, nuint dateLen)
        => SetCustom(handle, name, nameLen, "date", Abi.InStr(date, dateLen) ?? "");

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_custom_property")]
    public static int RemoveCustomProperty(long handle, byte* name, nuint nameLen, byte* result)
        => Abi.Run(handle, book => Abi.OutFlag(result, book.CustomProperties.RemoveAll(p => p.Name == Abi.InStr(name, nameLen)) > 0));

    [UnmanagedCallersOnly(EntryPoint = "calteto_external_link_count")]
    public static int ExternalLinkCount(long handle, int* result) => Abi.Run(handle, book => *result = book.ExternalLinks.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_external_links_json")]
    public static int ExternalLinksJson(long handle, CaltetoBuf* result) => Abi.Run(handle, book =>
        Abi.OutJson(result, new JsonArray(book.ExternalLinks.Select((source, i) => (JsonNode)new JsonObject { ["index"] = i, ["source"] = source }).ToArray())));

    [UnmanagedCallersOnly(EntryPoint = "calteto_external_link_source")]
    public static int ExternalLinkSource(long handle, int index, CaltetoBuf* result)
        => Abi.Run(handle, book => Abi.OutStr(result, index >= 0 && index < book.ExternalLinks.Count ? book.ExternalLinks[index] : null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_external_link_source")]
    public static int SetExternalLinkSource(long handle, int index, byte* path, nuint pathLen, byte* result) => Abi.Run(handle, book =>
    {
        var exists = index >= 0 && index < book.ExternalLinks.Count;
        if (exists) book.ExternalLinks[index] = Abi.InStr(path, pathLen) ?? "";
        Abi.OutFlag(result, exists);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_external_link")]
    public static int RemoveExternalLink(long handle, int index, byte* result) => Abi.Run(handle, book =>
    {
        var exists = index >= 0 && index < book.ExternalLinks.Count;
        if (exists) book.ExternalLinks.RemoveAt(index);
        Abi.OutFlag(result, exists);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_connections_json")]
    public static int ConnectionsJson(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutBytes(result, Model.ToJson(book.Connections)));

    private static int SetConnection(long handle, byte* name, nuint nameLen, byte* value, nuint valueLen, byte* result, Action<DataConnectionEntry, string> set)
        => Abi.Run(handle, book =>
        {
            var connection = book.Connections.Find(c => c.Name == Abi.InStr(name, nameLen));
            if (connection is not null) set(connection, Abi.InStr(value, valueLen) ?? "");
            Abi.OutFlag(result, connection is not null);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_connection_command")]
    public static int SetConnectionCommand(long handle, byte* name, nuint nameLen, byte* command, nuint commandLen, byte* result)
        => SetConnection(handle, name, nameLen, command, commandLen, result, (c, v) => c.Command = v);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_connection_string")]
    public static int SetConnectionString(long handle, byte* name, nuint nameLen, byte* connection, nuint connectionLen, byte* result)
        => SetConnection(handle, name, nameLen, connection, connectionLen, result, (c, v) => c.ConnectionString = v);

    [UnmanagedCallersOnly(EntryPoint = "calteto_vba_modules_json")]
    public static int VbaModulesJson(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutJson(result, Vba.Modules(book.VbaProject)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_xml_maps_json")]
    public static int XmlMapsJson(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutJson(result, book.XmlMaps ?? new JsonArray()));
}
