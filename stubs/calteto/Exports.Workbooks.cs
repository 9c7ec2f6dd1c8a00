// A stand-in for the native calteto engine: workbook lifecycle and file exports.
using System.Runtime.InteropServices;

namespace Calteto.Engine;

public static unsafe class WorkbookExports
{
    private static int Open(long* result, Func<Book> load) => Abi.Run(() =>
    {
        Abi.CheckLicence();
        *result = Registry.Add(load());
    });

    private static Book Read(string path, string? password) => Files.Decode(File.ReadAllBytes(path), path, password);

    [UnmanagedCallersOnly(EntryPoint = "calteto_create")]
    public static int Create(long* result) => Open(result, Book.CreateBlank);

    [UnmanagedCallersOnly(EntryPoint = "calteto_create_columnar")]
    public static int CreateColumnar(long* result) => Open(result, Book.CreateBlank);

    [UnmanagedCallersOnly(EntryPoint = "calteto_open")]
    public static int OpenFile(byte* path, nuint pathLen, long* result)
        => Open(result, () => Read(Abi.InStr(path, pathLen) ?? "", null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_open_password")]
    public static int OpenPassword(byte* path, nuint pathLen, byte* password, nuint passwordLen, long* result)
        => Open(result, () => Read(Abi.InStr(path, pathLen) ?? "", Abi.InStr(password, passwordLen) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "calteto_open_bytes")]
    public static int OpenBytes(byte* data, nuint dataLen, byte* format, nuint formatLen, long* result)
        => Open(result, () => Files.Decode(Abi.InBytes(data, dataLen) ?? [], Abi.InStr(format, formatLen) ?? "", null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_open_bytes_password")]
    public static int OpenBytesPassword(byte* data, nuint dataLen, byte* format, nuint formatLen, byte* password, nuint passwordLen, long* result)
        => Open(result, () => Files.Decode(Abi.InBytes(data, dataLen) ?? [], Abi.InStr(format, formatLen) ?? "", Abi.InStr(password, passwordLen) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "calteto_free")]
    public static int Free(long handle) => Abi.Run(() => Registry.Remove(handle));

    [UnmanagedCallersOnly(EntryPoint = "calteto_combine_from")]
    public static int CombineFrom(long dest, long src, int* result) => Abi.Run2(dest, src, (to, from) =>
    {
        foreach (var sheet in from.Sheets.ToList()) to.AdoptSheet(sheet, to.UniqueName(sheet.Name), from);
        *result = from.Sheets.Count;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_ods_untranslated_formula")]
    public static int OdsUntranslatedFormula(long handle, CaltetoBuf* result) => Abi.Run(handle, _ => Abi.OutNull(result));

    [UnmanagedCallersOnly(EntryPoint = "calteto_save")]
    public static int Save(long handle, byte* path, nuint pathLen)
        => Abi.Run(handle, book => Files.Save(book, Abi.InStr(path, pathLen) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "calteto_save_bytes")]
    public static int SaveBytes(long handle, byte* format, nuint formatLen, CaltetoBuf* result)
        => Abi.Run(handle, book => Abi.OutBytes(result, Files.Encode(book, Abi.InStr(format, formatLen) ?? "")));

    [UnmanagedCallersOnly(EntryPoint = "calteto_save_encrypted")]
    public static int SaveEncrypted(long handle, byte* path, nuint pathLen, byte* password, nuint passwordLen)
        => Abi.Run(handle, book => Files.Save(book, Abi.InStr(path, pathLen) ?? "", Abi.InStr(password, passwordLen) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "calteto_save_html")]
    public static int SaveHtml(long handle, byte* path, nuint pathLen, byte singleFile)
        => Abi.Run(handle, book => Files.SaveHtml(book, Abi.InStr(path, pathLen) ?? "", singleFile != 0));

    [UnmanagedCallersOnly(EntryPoint = "calteto_save_csv")]
    public static int SaveCsv(long handle, byte* path, nuint pathLen, int sheet, int delimiter, byte raw, byte bom)
        => Abi.Run(handle, book =>
        {
            var text = Files.Delimited(book, book.SheetAt(sheet < 0 ? book.ActiveSheet : sheet), delimiter == 0 ? ',' : (char)delimiter, raw != 0);
            File.WriteAllText(Abi.InStr(path, pathLen) ?? "", text, new System.Text.UTF8Encoding(bom != 0));
        });

    /// <summary>formulaPolicy: 0 keeps formulas, any other code writes each formula's cached value.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_save_with_options")]
    public static int SaveWithOptions(long handle, byte* path, nuint pathLen, int formulaPolicy, byte skipComments, byte skipHyperlinks)
        => Abi.Run(handle, book => Files.SaveTransformed(book, Abi.InStr(path, pathLen) ?? "", formulaPolicy != 0, skipComments != 0, skipHyperlinks != 0));
}
