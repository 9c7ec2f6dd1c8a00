/*
 * Tests the drawing layer of a sheet: embedded and linked pictures, shapes with text boxes,
 * connectors and groups, form controls, OLE objects that may be shown as an icon, and template
 * markers that expand data into rows, formulas and pictures. Objects are edited later through the
 * handles that Add returns. Several tests check that a handle kept across a removal throws when
 * used. Pictures and icons use the PNG bytes that RenderImage gives for a sheet.
 */
using Calteto.Sheets.Drawing;
using Calteto.Sheets.Style;
using Calteto.Sheets.Template;

namespace Calteto.Sheets.Tests;

/// <summary>Pictures, shapes, form controls and OLE objects (J59-J62), template markers (J10).</summary>
public class DrawingTests
{
    [Fact]
    public void PicturesEmbeddedAndLinked()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        var png = sheet.RenderImage();
        // AnchorPoint takes a row, a column and then offsets, row offset first; the combo box test
        // reads its 10 back as From.RowOffset.
        var anchor = new DrawingAnchor(new AnchorPoint(1, 1, 100, 200), new AnchorPoint(4, 3, 0, 50));
        var embedded = sheet.Pictures.Add(png, PictureFormat.Png, anchor);
        // A linked picture keeps only its target and an A1 anchor. GetData therefore returns no
        // bytes, and only a linked picture accepts a new LinkTarget.
        var linked = sheet.Pictures.AddLinked("https://example.com/logo.gif", PictureFormat.Gif, "E2:F3");
        Assert.Equal(png, embedded.GetData());
        Assert.Equal((PictureFormat.Png, anchor, null), (embedded.Format, embedded.Anchor, embedded.LinkTarget));
        Assert.Equal((1, "E2:F3", PictureFormat.Gif), (linked.Index, linked.Anchor.ToA1(), linked.Format));
        Assert.Empty(linked.GetData());
        linked.LinkTarget = "https://example.com/other.gif";
        Assert.Equal("https://example.com/other.gif", sheet.Pictures[1].LinkTarget);
        Assert.Throws<InvalidOperationException>(() => embedded.LinkTarget = "https://example.com/x.png");

        // After index 0 is removed, the linked picture is the only one left, so index 1 is out of
        // range.
        sheet.Pictures.RemoveAt(0);
        Assert.Equal("E2:F3", Assert.Single(sheet.Pictures).Anchor.ToA1());
        Assert.Throws<ArgumentOutOfRangeException>(() => sheet.Pictures.RemoveAt(1));
        sheet.Pictures.Clear();
        Assert.Empty(sheet.Pictures);
        // Empty image data and the anchor built from 5, 5, 2, 6 are both rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => sheet.Pictures.Add([], PictureFormat.Png, "A1"));
        Assert.Throws<ArgumentException>(() => new DrawingAnchor(5, 5, 2, 6));
    }

    [Fact]
    public void ShapesTextBoxesConnectorsAndGroups()
    {
        using var book = new Workbook();
        var shapes = book.Sheets[0].Shapes;
        // Add takes a geometry name, an A1 anchor and optional text. The text box reports geometry
        // rect and IsTextBox true.
        var star = shapes.Add("star5", "B2:D5", "Launch");
        var box = shapes.AddTextBox("F2:H4", "Q3 review");
        var line = shapes.AddConnector("straightConnector1", "D3:F3");
        Assert.Equal((ShapeKind.Shape, "star5", "Launch", false), (star.Kind, star.Geometry, star.Text, star.IsTextBox));
        Assert.Equal((true, "rect"), (box.IsTextBox, box.Geometry));
        Assert.Equal((ShapeKind.Connector, "straightConnector1", "D3:F3"), (line.Kind, line.Geometry, line.Anchor.ToA1()));

        star.Name = "Star";
        star.FillColor = Color.Parse("#1F6FEB");
        // A null line colour and a null text read back as null.
        star.LineColor = null;
        star.StyleXml = "<xdr:style/>";
        star.Rotation = 45;
        star.FlipHorizontal = true;
        star.Hyperlink = "https://example.com";
        star.AltText = "a star";
        star.Text = null;
        Assert.Equal(("Star", Color.Parse("#1F6FEB"), null, "<xdr:style/>", 45.0), (star.Name, star.FillColor, star.LineColor, star.StyleXml, star.Rotation));
        Assert.Equal((true, false, "https://example.com", "a star", null), (star.FlipHorizontal, star.FlipVertical, star.Hyperlink, star.AltText, star.Text));

        // Grouping the star (B2:D5) and the text box (F2:H4) gives an anchor that spans both,
        // B2:H5. The group replaces its two members, leaving the group and the connector.
        var group = shapes.Group("callout", star, box);
        Assert.Equal((ShapeKind.Group, null, "callout", "B2:H5", 2), (group.Kind, group.Geometry, group.Name, group.Anchor.ToA1(), shapes.Count));
        // A group cannot be grouped again, and Ungroup on a shape that is not a group throws.
        Assert.Throws<InvalidOperationException>(() => shapes.Group("again", group, shapes[1]));
        Assert.Throws<InvalidOperationException>(() => shapes[1].Ungroup());
        // Ungrouping puts the members back as three separate shapes. The group's name is not kept,
        // and only the renamed star has a name.
        group.Ungroup();
        Assert.Equal(["Star", "", ""], shapes.Select(s => s.Name));
        shapes.RemoveAt(2);
        Assert.Equal(2, shapes.Count);
        Assert.Throws<ArgumentException>(() => shapes.Add("", "A1"));
        using var other = new Workbook();
        // A shape from another workbook cannot join a group with this sheet's shapes.
        Assert.Throws<ArgumentException>(() => shapes.Group("x", shapes[0], other.Sheets[0].Shapes.Add("rect", "A1")));
    }

    [Fact]
    public void FormControlsEditedByReadModifyWrite()
    {
        using var book = new Workbook();
        var controls = book.Sheets[0].FormControls;
        var check = controls.Add(FormControlType.CheckBox, "B2:C3", "Agree");
        // The combo box anchor gives offsets on its start point; its end point uses the
        // two-argument AnchorPoint.
        var combo = controls.Add(FormControlType.ComboBox, new DrawingAnchor(new AnchorPoint(4, 1, 10, 20), new AnchorPoint(5, 3)));
        var scroll = controls.Add(FormControlType.ScrollBar, "E2:E10");
        check.LinkedCell = "$A$1";
        check.Checked = true;
        combo.ListFillRange = "$H$1:$H$5";
        combo.SelectedIndex = 2;
        combo.DropLines = 5;
        (scroll.Minimum, scroll.Maximum, scroll.Increment, scroll.PageChange, scroll.Value) = (0, 100, 5, 20, 40);
        Assert.Equal((FormControlType.CheckBox, "Agree", "$A$1", true, "B2:C3"), (check.Type, check.Name, check.LinkedCell, check.Checked, check.Anchor.ToA1()));
        Assert.Equal(("", "$H$1:$H$5", 2, 5, 10), (combo.Name, combo.ListFillRange, combo.SelectedIndex, combo.DropLines, combo.Anchor.From.RowOffset));
        Assert.Equal((0, 100, 5, 20, 40), (scroll.Minimum, scroll.Maximum, scroll.Increment, scroll.PageChange, scroll.Value));
        // Setting LinkedCell to null removes the link.
        check.LinkedCell = null;
        Assert.Null(check.LinkedCell);

        // Removing the check box leaves the combo box and scroll bar, yet the scroll bar handle
        // taken before the removal throws when read.
        controls.RemoveAt(0);
        Assert.Equal([FormControlType.ComboBox, FormControlType.ScrollBar], controls.Select(c => c.Type));
        Assert.Throws<InvalidOperationException>(() => scroll.Value);
        // The Unknown type cannot be added, and a negative selected index is rejected.
        Assert.Throws<ArgumentException>(() => controls.Add(FormControlType.Unknown, "A1"));
        Assert.Throws<ArgumentOutOfRangeException>(() => combo.SelectedIndex = -1);
    }

    [Fact]
    public void OleObjectsShownAsIcons()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        var icon = sheet.RenderImage();
        // Without a sheet, anchor and icon, the object is stored but not shown.
        var plain = book.OleObjects.Add("notes.txt", "Package", [1, 2, 3]);
        // A null ProgId is accepted and read back as null. The rendered PNG serves as the icon
        // over B2:C4.
        var shown = book.OleObjects.Add("report.pdf", null!, [4, 5], sheet, "B2:C4", icon, PictureFormat.Png);
        Assert.Equal(("notes.txt", "Package"), (plain.Name, plain.ProgId));
        Assert.Equal([1, 2, 3], plain.GetData());
        Assert.Equal(("report.pdf", null, 2), (shown.Name, shown.ProgId, book.OleObjects.Count));
        shown.SetData([9]);
        Assert.Equal([9], book.OleObjects[1].GetData());
        // ShowAsIcon can place the object on another sheet of the same workbook.
        shown.ShowAsIcon(book.Sheets.Add("Other"), "A1", icon, PictureFormat.Png);

        // Once the first object is removed, the report.pdf handle throws on SetData and
        // ShowAsIcon, although the object stays in the collection.
        book.OleObjects.RemoveAt(0);
        Assert.Equal("report.pdf", Assert.Single(book.OleObjects).Name);
        Assert.Throws<InvalidOperationException>(() => shown.SetData([1]));
        Assert.Throws<InvalidOperationException>(() => shown.ShowAsIcon(sheet, "A1", icon, PictureFormat.Png));
        // An empty icon and a sheet from another workbook each fail the Add, and neither failed
        // call leaves an object behind.
        Assert.Throws<ArgumentException>(() => book.OleObjects.Add("x", "Package", [1], sheet, "A1", [], PictureFormat.Png));
        using var other = new Workbook();
        Assert.Throws<ArgumentException>(() => book.OleObjects.Add("x", "Package", [1], other.Sheets[0], "A1", icon, PictureFormat.Png));
        Assert.Single(book.OleObjects);
    }

    [Fact]
    public void TemplateMarkersFillASheet()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        var png = sheet.RenderImage();
        // ${name} takes a value and ${list.field} repeats its row once per item. The :group,
        // :groupname and :subtotal-sum suffixes build groups with subtotal rows, :sum totals the
        // list, and ${image:...} places a picture.
        sheet["A1:C7"].SetValues(new object?[,]
        {
            { "Report ${title}", null, null },
            { "${date}", null, null },
            { "${items.region:group}", "${items.name}", "${items.amount}" },
            { "${items.region:groupname}", null, "${items.amount:subtotal-sum}" },
            { "Total", null, "${items.amount:sum}" },
            { "${photos.caption}", "${image:photos.data}", null },
            { "${image:logo}", null, null },
        });
        // D3 and E3 hold formulas on the item row, and C3 gets a 0.00 number format. Both are
        // copied into each generated item row.
        sheet[2, 3].Formula = "=C3*2";
        sheet[2, 4].Formula = "=C3*1E3";
        sheet[2, 2].Style = new CellStyle { NumberFormat = "0.00" };
        object Item(string region, string name, int amount) => new { region, name, amount };
        TemplateMarkers.Process(sheet, new
        {
            title = "Q3",
            date = new DateOnly(2026, 1, 31),
            items = new List<object> { Item("North", "a", 10), Item("North", "b", 20), Item("South", "c", 5) },
            photos = new List<object> { new { caption = "one", data = png }, new { caption = "two", data = png } },
            logo = png,
        });

        // Joins the first four columns of rows 0 to 10 as text. Row 1, which holds the date, is
        // left out and checked on its own below.
        var rows = Enumerable.Range(0, 11).Select(r => string.Join("|", Enumerable.Range(0, 4).Select(c => sheet[r, c].FormattedText)));
        // Items North a 10 and b 20 give D values 20 and 40 and a North subtotal of 30. South c 5
        // gives 10 and a subtotal of 5, and the total is 10+20+5=35. The 0.00 format shows only on
        // item rows.
        Assert.Equal(["Report Q3|||", "North|a|10.00|20", "North|b|20.00|40", "North||30|", "South|c|5.00|10", "South||5|",
            "Total||35|", "one|||", "two|||", "|||"], rows.Where((_, i) => i != 1));
        // Row 5 is the South item row, so its copied formulas refer to C6 instead of C3.
        Assert.Equal((new DateOnly(2026, 1, 31), "C6*2", "C6*1E3"), (sheet[1, 0].DateValue, sheet[5, 3].Formula, sheet[5, 4].Formula));
        // The photo data lands in column B of the two photo rows, 8 and 9, and the logo lands in
        // column A of row 10.
        Assert.Equal([(8, 1), (9, 1), (10, 0)], sheet.Pictures.Select(p => (p.Anchor.From.Row, p.Anchor.From.Column)));
        Assert.Equal(new AnchorPoint(10, 0, 685800, 914400), sheet.Pictures[2].Anchor.To);
        Assert.Equal(png, sheet.Pictures[2].GetData());
        // A null data object is rejected.
        Assert.Throws<ArgumentNullException>(() => TemplateMarkers.Process(sheet, (object)null!));
    }
}
