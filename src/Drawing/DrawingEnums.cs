namespace Calteto.Sheets.Drawing;

/// <summary>The format of picture bytes.</summary>
public enum PictureFormat
{
    Png,
    Jpeg,
    Gif,
    Bmp,
    Tiff,
    Emf,
    Wmf,
    Svg,
    Webp,
}

/// <summary>The kind of a form control; Unknown is what a control of another kind reads as.</summary>
public enum FormControlType
{
    Unknown,
    CheckBox,
    OptionButton,
    Button,
    ComboBox,
    ListBox,
    ScrollBar,
    SpinButton,
    EditBox,
    Label,
    GroupBox,
}

/// <summary>Whether a drawing object is a plain shape, a connector or a group.</summary>
public enum ShapeKind
{
    Shape,
    Connector,
    Group,
}

/// <summary>The layout family of a SmartArt diagram.</summary>
public enum SmartArtLayoutFamily
{
    Process,
    List,
    Cycle,
    Hierarchy,
    Pyramid,
    Matrix,
    Relationship,
    Snake,
    TextList,
    Unsupported,
}
