/*
 * Exercises hyperlinks, plain and rich notes, threaded comments, sheet and workbook protection,
 * signatures, and document and custom properties. Most tests change a workbook in memory, then
 * pass it through Reopen to check what survives saving and what SaveOptions can drop. The last
 * test assembles a zip package part by part, including a compound-file VBA project, a SmartArt
 * diagram, an external link, a connection and an XML map. It then checks what is read, edited and
 * kept through a save as xlsm.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Calteto.Sheets.Content;
using Calteto.Sheets.Drawing;
using Calteto.Sheets.IO;
using Calteto.Sheets.Style;
using OpenMcdf;

namespace Calteto.Sheets.Tests;

/// <summary>Hyperlinks, notes, threaded comments, protection, signatures, properties and external content (J42-J44, J46-J50).</summary>
public class NotesTests
{
    /// <summary>
    /// Saves to xlsx bytes with the given options and opens them as a new workbook, which the
    /// caller must dispose.
    /// </summary>
    private static Workbook Reopen(Workbook book, SaveOptions? options = null)
        => Workbook.Open(book.ToByteArray(WorkbookFormat.Xlsx, options), WorkbookFormat.Xlsx);

    [Fact]
    public void Hyperlinks()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        sheet[0, 0].Hyperlink = new Hyperlink("https://example.com", "Example");
        sheet[1, 0].Hyperlink = new Hyperlink("#Sheet1!C3", null, "back");
        // The stored link compares equal to a freshly built one, so Hyperlink compares by value.
        Assert.Equal(new Hyperlink("#Sheet1!C3", null, "back"), sheet[1, 0].Hyperlink);
        // GetContentFlags gives one flag per cell of the range; A1 holds a link and no value, so
        // its flag is exactly Hyperlink.
        Assert.Equal(CellContents.Hyperlink, sheet["A1"].GetContentFlags()[0, 0]);
        using (var saved = Reopen(book)) Assert.Equal(new Hyperlink("https://example.com", "Example"), saved.Sheets[0][0, 0].Hyperlink);
        // With SkipHyperlinks the saved sheet has nothing left, so cells that hold only links
        // count as unused and UsedRange is null.
        using (var skipped = Reopen(book, new SaveOptions { SkipHyperlinks = true })) Assert.Null(skipped.Sheets[0].UsedRange);
        // ClearHyperlinks returns how many links it removed, here the two in A1 and A2.
        Assert.Equal(2, sheet["A1:B5"].ClearHyperlinks());
        Assert.Null(sheet[0, 0].Hyperlink);
        // A negative row index throws instead of giving a cell.
        Assert.Throws<ArgumentOutOfRangeException>(() => sheet[-1, 0]);
    }

    [Fact]
    public void NotesPlainAndRichWithLayout()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        sheet[0, 0].Comment = new Comment("Ann", "Check this");
        // Rich builds a note from formatted runs, and its Text is the runs joined: "Approved" + "
        // for Q3".
        var rich = Comment.Rich("Rev", new TextRun("Approved") { Bold = true, Color = Color.FromArgb(255, 200, 0, 0) }, new TextRun(" for Q3") { Script = FontVertical.Subscript });
        sheet[1, 1].Comment = rich;
        // Layout can only be set on a cell that has a note; once the note is removed below, the
        // same call throws InvalidOperationException.
        sheet[1, 1].SetCommentLayout(120, 60, true);
        Assert.Equal(new Comment("Ann", "Check this"), sheet[0, 0].Comment);
        Assert.Equal(("Approved for Q3", rich), (sheet[1, 1].Comment!.Text, sheet[1, 1].Comment));
        Assert.Equal(CellContents.Comment, sheet["B2"].GetContentFlags()[0, 0]);
        // The reopened note equals the original, so the runs and their bold, colour and subscript
        // survive saving.
        using (var saved = Reopen(book)) Assert.Equal(rich, saved.Sheets[0][1, 1].Comment);
        using (var skipped = Reopen(book, new SaveOptions { SkipComments = true })) Assert.Null(skipped.Sheets[0].UsedRange);
        sheet[0, 0].Comment = null;
        Assert.Null(sheet[0, 0].Comment);
        Assert.Throws<InvalidOperationException>(() => sheet[0, 0].SetCommentLayout(1, 1, true));
        // A rich note with an author but no runs is refused.
        Assert.Throws<ArgumentException>(() => Comment.Rich("a"));
    }

    [Fact]
    public void ThreadedCommentsWithReplyAndResolve()
    {
        using var book = new Workbook();
        // ThreadedComments is a live list for C3: adds, replies and deletes through it or through
        // a comment all show up in the same list.
        var threads = book.Sheets[0][2, 2].ThreadedComments;
        var root = threads.Add("Ann", "Is this right?");
        var reply = root.Reply("Bob", "Yes");
        // Resolving the reply is enough for the root to report Resolved as true.
        reply.Resolved = true;
        Assert.Equal(("Ann", "Is this right?", true, true), (threads[0].Author, threads[0].Text, threads[0].IsRoot, root.Resolved));
        Assert.Equal(reply.Id, Assert.Single(root.Replies).Id);
        Assert.False(reply.IsRoot);
        Assert.NotNull(reply.Timestamp);
        // Deleting the reply empties the root's Replies. Deleting the root then empties the cell's
        // threads and leaves the sheet with no used range.
        reply.Delete();
        Assert.Empty(root.Replies);
        root.Delete();
        Assert.Empty(threads);
        Assert.Null(book.Sheets[0].UsedRange);
        // A comment that has already been deleted cannot be deleted again.
        Assert.Throws<InvalidOperationException>(() => root.Delete());
        // An empty author is refused.
        Assert.Throws<ArgumentException>(() => threads.Add("", "hi"));
    }

    [Fact]
    public void SheetProtectionAndEditableRanges()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        // The protection options are stored as given, so Protection later equals an object built
        // with the same options.
        sheet.Protect("secret", new SheetProtection { FormatCells = true });
        var ranges = sheet.ProtectedRanges;
        // A range can name several areas separated by a space. Its password shows in
        // ProtectedRange only as a true/false flag, and is checked only through VerifyPassword.
        ranges.Add("Inputs", "A1:B5 D1", "range-pw");
        ranges.Add("Open", "C1");
        Assert.True(sheet.IsProtected && sheet.IsProtectedWithPassword);
        Assert.Equal(new SheetProtection { FormatCells = true }, sheet.Protection);
        Assert.Equal([new ProtectedRange("Inputs", "A1:B5 D1", true), new ProtectedRange("Open", "C1", false)], ranges);
        // The saved model part does not contain the sheet password as text, yet the reopened sheet
        // and range still verify their passwords.
        using (var zip = new ZipArchive(new MemoryStream(book.ToByteArray(WorkbookFormat.Xlsx))))
        using (var model = new StreamReader(zip.GetEntry("calteto/model.json")!.Open()))
            Assert.DoesNotContain("secret", model.ReadToEnd());
        using (var saved = Reopen(book))
            Assert.True(saved.Sheets[0].VerifyProtectionPassword("secret") && saved.Sheets[0].ProtectedRanges.VerifyPassword("Inputs", "range-pw"));
        Assert.False(ranges.VerifyPassword("Inputs", "wrong") || ranges.VerifyPassword("Open", ""));
        // Range names must be unique, and A0 is not a valid reference because rows start at 1.
        Assert.Throws<CaltetoException>(() => ranges.Add("Inputs", "A1"));
        Assert.Throws<CaltetoException>(() => ranges.Add("Bad", "A0"));
        Assert.True(ranges.Remove("Open"));
        Assert.Throws<KeyNotFoundException>(() => ranges["Open"]);
        Assert.Throws<ArgumentNullException>(() => ranges.Add("r", null!));
        // A wrong password neither verifies nor unprotects, so the sheet stays protected; the
        // right one removes protection and leaves Protection null.
        Assert.False(sheet.VerifyProtectionPassword("wrong") || sheet.Unprotect("wrong"));
        Assert.True(sheet.IsProtected);
        Assert.True(sheet.Unprotect("secret"));
        Assert.Null(sheet.Protection);
    }

    [Fact]
    public void WorkbookStructureAndWriteProtection()
    {
        using var book = new Workbook();
        // lockWindows adds window locking alongside the structure lock, which is set when the
        // structure argument is not given.
        book.Protect("pw", lockWindows: true);
        Assert.True(book.IsStructureLocked && book.IsWindowsLocked);
        Assert.False(book.Unprotect("wrong"));
        Assert.True(book.IsStructureLocked);
        Assert.True(book.Unprotect("pw"));
        Assert.False(book.IsStructureLocked || book.IsWindowsLocked);
        // Passing lockStructure: false without lockWindows is rejected.
        Assert.Throws<ArgumentException>(() => book.Protect("pw", lockStructure: false));
        Assert.Null(book.WriteProtection);
        // WriteProtection records whether a password is set, the name given and the read-only
        // recommendation; the password itself is only checked through VerifyWritePassword.
        book.SetWriteProtection("write", "Ann", readOnlyRecommended: true);
        Assert.Equal(new WriteProtection(true, "Ann", true), book.WriteProtection);
        Assert.True(book.VerifyWritePassword("write"));
        Assert.False(book.VerifyWritePassword("other"));
        book.RemoveWriteProtection();
        Assert.False(book.IsWriteProtected);
    }

    [Fact]
    public void SignAndReadSignatures()
    {
        using var book = new Workbook();
        book.Sheets[0][0, 0].Value = "signed";
        Assert.Empty(book.Signatures);
        // Two key types are covered, RSA with PKCS#1 padding and ECDSA on P-256, each with a
        // self-signed certificate valid from a day before now to a day after.
        using var rsa = RSA.Create(2048);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var lifetime = (DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var rsaCertificate = new CertificateRequest("CN=Ann", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(lifetime.Item1, lifetime.Item2);
        using var ecdsaCertificate = new CertificateRequest("CN=Bob", ecdsa, HashAlgorithmName.SHA256).CreateSelfSigned(lifetime.Item1, lifetime.Item2);
        // Sign takes a PKCS#8 private key and the certificate's DER bytes and returns a signed
        // package, which is opened to read the signature back.
        var signed = book.Sign(rsa.ExportPkcs8PrivateKey(), rsaCertificate.RawData);
        using (var opened = Workbook.Open(signed, WorkbookFormat.Xlsx))
        {
            var signature = Assert.Single(opened.Signatures);
            // The signer name comes from the certificate subject, and the algorithm name joins the
            // key type with the hash.
            Assert.Equal(("CN=Ann", "RSA-SHA256", SignatureStatus.Valid), (signature.SignerName, signature.Algorithm, signature.Status));
            Assert.Equal("signed", opened.Sheets[0][0, 0].GetValue<string>());
        }
        using (var opened = Workbook.Open(book.Sign(ecdsa.ExportPkcs8PrivateKey(), ecdsaCertificate.RawData), WorkbookFormat.Xlsx))
            Assert.Equal(SignatureStatus.Valid, Assert.Single(opened.Signatures).Status);
        // Adding a new zip entry after signing makes the signature Invalid, while the package
        // still opens.
        var changed = new MemoryStream();
        changed.Write(signed);
        using (var zip = new ZipArchive(changed, ZipArchiveMode.Update, true)) zip.CreateEntry("xl/extra.xml");
        using (var opened = Workbook.Open(changed.ToArray(), WorkbookFormat.Xlsx))
            Assert.Equal(SignatureStatus.Invalid, Assert.Single(opened.Signatures).Status);
        // A private key that does not belong to the certificate is refused.
        Assert.Throws<CaltetoException>(() => book.Sign(ecdsa.ExportPkcs8PrivateKey(), rsaCertificate.RawData));
        Assert.Throws<ArgumentNullException>(() => book.Sign(null!, rsaCertificate.RawData));
    }

    [Fact]
    public void DocumentAndCustomPropertiesKeptThroughSave()
    {
        using var book = new Workbook();
        var created = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
        (book.Title, book.Author, book.Subject, book.Created, book.DocSecurity, book.ScaleCrop) = ("Budget", "Ann", "draft", created, 2, true);
        book.Subject = null;
        book.SetCustomProperty("Project", "Apollo");
        book.SetCustomProperty("Amount", 12.5);
        book.SetCustomProperty("Final", true);
        book.SetCustomProperty("Due", new DateOnly(2024, 6, 30));
        // Setting an existing name replaces its value in place: Project stays first in the list
        // but holds the new text.
        book.SetCustomProperty("Project", "Gemini");
        book.SetCustomProperty("Old", 1);
        // RemoveCustomProperty returns true only when the name was present.
        Assert.True(book.RemoveCustomProperty("Old"));
        Assert.False(book.RemoveCustomProperty("Old"));
        using var saved = Reopen(book);
        Assert.Equal(("Budget", "Ann", null, created, 2, true), (saved.Title, saved.Author, saved.Subject, saved.Created, saved.DocSecurity, saved.ScaleCrop));
        // Each value type maps to its own case: string to Text, double to Number, bool to Bool and
        // DateOnly to Date. The list keeps insertion order.
        Assert.Equal([new("Project", new CustomProperty.Text("Gemini")), new("Amount", new CustomProperty.Number(12.5)),
            new("Final", new CustomProperty.Bool(true)), new CustomProperty("Due", new CustomProperty.Date(new DateOnly(2024, 6, 30)))], saved.CustomProperties);
        // NaN cannot be stored as a number property, and a null date throws ArgumentNullException
        // instead of being stored empty.
        Assert.Throws<CaltetoException>(() => book.SetCustomProperty("n", double.NaN));
        Assert.Throws<ArgumentNullException>(() => book.SetCustomProperty(null!, "x"));
        Assert.Throws<ArgumentNullException>(() => book.SetCustomProperty("d", (DateOnly?)null));
    }

    [Fact]
    public void ExternalContentReadRepointedAndKept()
    {
        // Declares the relationships namespace prefix, so the r:id, r:dm and similar attributes
        // below resolve to that namespace.
        const string R = "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        // Each part is minimal XML keyed by its zip path. Relationship types are written only by
        // their last segment, such as /worksheet, and the reader still finds every part from them.
        var parts = new Dictionary<string, string>
        {
            ["_rels/.rels"] = "<Relationships><Relationship Id=\"w\" Type=\"/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/_rels/workbook.xml.rels"] = "<Relationships><Relationship Id=\"s\" Type=\"/worksheet\" Target=\"sheet.xml\"/><Relationship Id=\"e\" Type=\"/externalLink\" Target=\"link.xml\"/>"
                + "<Relationship Id=\"c\" Type=\"/connections\" Target=\"connections.xml\"/><Relationship Id=\"m\" Type=\"/xmlMaps\" Target=\"maps.xml\"/>"
                + "<Relationship Id=\"v\" Type=\"/vbaProject\" Target=\"vbaProject.bin\"/></Relationships>",
            ["xl/workbook.xml"] = $"<workbook {R}><sheets><sheet name=\"Data\" r:id=\"s\"/></sheets><externalReferences><externalReference r:id=\"e\"/></externalReferences></workbook>",
            ["xl/sheet.xml"] = "<worksheet/>",
            ["xl/link.xml"] = $"<externalLink {R}><externalBook r:id=\"p\"/></externalLink>",
            ["xl/_rels/link.xml.rels"] = "<Relationships><Relationship Id=\"p\" Target=\"prices.xlsx\"/></Relationships>",
            ["xl/connections.xml"] = "<connections><connection name=\"Sales\"><dbPr connection=\"DSN=sales\" command=\"SELECT 1\"/></connection></connections>",
            ["xl/maps.xml"] = "<MapInfo><Schema ID=\"S1\"/><Map ID=\"1\" Name=\"Orders_Map\" RootElement=\"Orders\" SchemaID=\"S1\"/></MapInfo>",
            ["xl/tables/table1.xml"] = "<table name=\"Orders\"><tableColumn name=\"Id\"><xmlColumnPr mapId=\"1\" xpath=\"/Orders/Id\" xmlDataType=\"integer\"/></tableColumn></table>",
            // A SmartArt diagram: a graphic frame anchored B3:F12 naming its data, layout, quick style and colour parts.
            ["xl/_rels/sheet.xml.rels"] = "<Relationships><Relationship Id=\"d\" Type=\"/drawing\" Target=\"drawing.xml\"/></Relationships>",
            ["xl/drawing.xml"] = $"<wsDr><twoCellAnchor><from><col>1</col><row>2</row></from><to><col>6</col><row>12</row></to><graphicFrame><relIds {R} r:dm=\"1\" r:lo=\"2\" r:qs=\"3\" r:cs=\"4\"/></graphicFrame></twoCellAnchor></wsDr>",
            ["xl/_rels/drawing.xml.rels"] = "<Relationships><Relationship Id=\"1\" Type=\"/diagramData\" Target=\"data.xml\"/><Relationship Id=\"2\" Type=\"/diagramLayout\" Target=\"layout.xml\"/>"
                + "<Relationship Id=\"3\" Type=\"/diagramQuickStyle\" Target=\"style.xml\"/><Relationship Id=\"4\" Type=\"/diagramColors\" Target=\"colors.xml\"/></Relationships>",
            ["xl/layout.xml"] = "<layoutDef uniqueId=\"urn:microsoft.com/office/officeart/2005/8/layout/process1\"><catLst><cat type=\"process\"/></catLst></layoutDef>",
            ["xl/style.xml"] = "<styleDef uniqueId=\"simple1\"/>",
            ["xl/colors.xml"] = "<colorsDef uniqueId=\"accent1_2\"/>",
            ["xl/data.xml"] = "<dataModel><ptLst><pt type=\"doc\"/><pt><t><p><r><t>Plan</t></r></p></t></pt><pt type=\"parTrans\"/><pt><t><p><r><t>Build</t></r></p></t></pt></ptLst></dataModel>",
        };
        // The expected diagram takes its family from the layout's process category, the three
        // style ids, and the anchor from the drawing's from and to cells. Its text is that of the
        // two data points that carry text; the doc and parTrans points add none.
        var art = new SmartArt(SmartArtLayoutFamily.Process, "urn:microsoft.com/office/officeart/2005/8/layout/process1", "simple1", "accent1_2", new DrawingAnchor(2, 1, 12, 6), ["Plan", "Build"]);
        // The VBA project: the PROJECT stream names the document module; the VBA/dir stream holds each module's
        // name, stream, text offset 4 and type (0x21 standard, 0x22 class or document), and its stream 4 bytes and
        // then the source, each compressed as one chunk of literal tokens (a flag byte 0 before every 8).
        static byte[] Compressed(byte[] bytes)
        {
            // Splits the input into groups of 8 bytes and puts a zero flag byte before each,
            // marking all 8 tokens as literals; 10 bytes become 0, b0..b7, 0, b8, b9, which is 12
            // bytes.
            var data = bytes.Chunk(8).SelectMany(b => b.Prepend((byte)0)).ToArray();
            // The signature byte 1 is followed by a little-endian 2-byte chunk header. Its low 12
            // bits hold the data length minus 1, and 0xB0 fills the high bits of the second byte;
            // with 12 data bytes the header is 11, 0xB0. The shift binds tighter than the OR.
            return [1, (byte)(data.Length - 1), (byte)(0xB0 | (data.Length - 1) >> 8), .. data];
        }
        // A dir record is a 2-byte id, then a 4-byte length from BitConverter, little-endian on
        // little-endian machines, then the ASCII data.
        static byte[] Record(int id, string data) => [(byte)id, 0, .. BitConverter.GetBytes(data.Length), .. Encoding.ASCII.GetBytes(data)];
        static void Put(Storage storage, string name, ReadOnlySpan<byte> data)
        {
            using var stream = storage.CreateStream(name);
            stream.Write(data);
        }
        VbaModule[] modules = [new("Module1", "standard", "Sub Hello()\r\nEnd Sub\r\n"), new("Class1", "class", "Public Total As Long\r\n"), new("Sheet1", "document", "Private Sub Worksheet_Activate()\r\nEnd Sub\r\n")];
        var project = new MemoryStream();
        using (var root = RootStorage.Create(project))
        {
            Put(root, "PROJECT", "Document=Sheet1/&H00000000\r\n"u8);
            var vba = root.CreateStorage("VBA");
            // For each module the records hold its name, stream name, text offset 4, a type record
            // 0x21 or 0x22, and an empty 0x2B record. All modules' records share one compressed
            // chunk.
            Put(vba, "dir", Compressed(modules.SelectMany(m => (byte[])[.. Record(0x19, m.Name), .. Record(0x1A, m.Name), .. Record(0x31, "\u0004\0\0\0"),
                .. Record(m.Kind == "standard" ? 0x21 : 0x22, ""), .. Record(0x2B, "")]).ToArray()));
            // Each module stream starts with 4 zero bytes, matching the text offset 4 in dir,
            // before the compressed source.
            foreach (var m in modules) Put(vba, m.Name, [0, 0, 0, 0, .. Compressed(Encoding.ASCII.GetBytes(m.Source))]);
        }
        var package = new MemoryStream();
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
        {
            foreach (var (name, xml) in parts)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(xml);
            // The project is stored at xl/vbaProject.bin, the target of the workbook's vbaProject
            // relationship.
            using var bin = zip.CreateEntry("xl/vbaProject.bin").Open();
            bin.Write(project.ToArray());
        }
        using var book = Workbook.Open(package.ToArray(), WorkbookFormat.Xlsx);
        // The link's source is found through link.xml's own rels part, and its index comes from
        // its place in externalReferences.
        Assert.Equal(new ExternalLink(0, "prices.xlsx"), Assert.Single(book.ExternalLinks));
        Assert.Equal(new DataConnection("Sales", "DSN=sales", "SELECT 1"), Assert.Single(book.Connections));
        var map = Assert.Single(book.XmlMaps);
        // The binding comes from the table column whose xmlColumnPr names map 1, giving the column
        // name, xpath, data type and table name.
        Assert.Equal(("Orders_Map", "Orders", new XmlMapBinding("Id", "/Orders/Id", "integer", "Orders", "")), (map.Name, map.RootElement, Assert.Single(map.Bindings)));
        Assert.Equal(modules, book.VbaModules);
        Assert.Equal(art, Assert.Single(book.Sheets[0].SmartArts));
        // Each setter returns true when it finds its target by index or connection name; index 1
        // and the name None match nothing and return false.
        Assert.True(book.SetExternalLinkSource(0, "prices-2024.xlsx") && book.SetConnectionCommand("Sales", "SELECT 2") && book.SetConnectionString("Sales", "DSN=new"));
        Assert.False(book.SetExternalLinkSource(1, "x") || book.SetConnectionCommand("None", "x"));
        // Saving as xlsm keeps the VBA project and the diagram; the edited link source and
        // connection are read back from the saved copy.
        var xlsm = book.ToByteArray(WorkbookFormat.Xlsm);
        using (var saved = Workbook.Open(xlsm, WorkbookFormat.Xlsm))
        {
            Assert.Equal(modules, saved.VbaModules);
            Assert.Equal(art, Assert.Single(saved.Sheets[0].SmartArts));
            Assert.Equal(("prices-2024.xlsx", 1), (saved.ExternalLinkSource(0), saved.ExternalLinkCount));
            Assert.Equal(new DataConnection("Sales", "DSN=new", "SELECT 2"), Assert.Single(saved.Connections));
            // After the only link is removed, ExternalLinkSource(0) returns null instead of
            // throwing.
            Assert.True(saved.RemoveExternalLink(0));
            Assert.Null(saved.ExternalLinkSource(0));
        }
        // Without the stand-in's model part the saved package still holds the project, as xl/vbaProject.bin.
        var plain = new MemoryStream();
        plain.Write(xlsm);
        using (var zip = new ZipArchive(plain, ZipArchiveMode.Update, true)) zip.GetEntry("calteto/model.json")!.Delete();
        using (var reread = Workbook.Open(plain.ToArray(), WorkbookFormat.Xlsm)) Assert.Equal(modules, reread.VbaModules);
        using var blank = new Workbook();
        // A new workbook has none of this content, and each collection is empty, not null.
        Assert.True(blank.ExternalLinkCount == 0 && blank.ExternalLinks.Count + blank.Connections.Count + blank.XmlMaps.Count + blank.VbaModules.Count == 0);
    }
}
