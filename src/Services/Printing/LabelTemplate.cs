using System.Collections.Generic;

namespace CybeZa.WPF.Services.Printing;

/// <summary>
/// El etiketi print sablonu. Sablon21Li standart.
/// 21 Li etiket A4 sayfaya yerlesir:
///   - Etiket: 70 x 42.3 mm (genis x yuksek)
///   - 3 etiket yan yana, 7 satira kadar dikey
///   - Kenar bosluklari: ust 15.1mm, sol 0mm
/// </summary>
public record LabelTemplate(
    string Name,
    int Columns,        // Satir basina etiket sayisi
    int Rows,           // Sayfadaki satir sayisi
    double LabelWmm,    // Etiket genisligi (mm)
    double LabelHmm,    // Etiket yuksekligi (mm)
    double TopMm,       // Sayfa ust kenari (mm)
    double LeftMm,      // Sayfa sol kenari (mm)
    double GapXmm,      // Yatay bosluk (mm)
    double GapYmm)      // Dikey bosluk (mm)
{
    /// <summary>
    /// WPF DIP (96 DPI) icin mm -> DIP donusum cevrim katsayisi.
    /// 1 mm = 0.0393701 inch, 1 inch = 96 DIP -> 1 mm = 3.7795276 DIP.
    /// </summary>
    public const double MmToDip = 3.7795275590551185;

    /// <summary>
    /// All DIP values are millimetres times 96/25.4. For example, 70 mm is about 264.57 DIP and
    /// 42.3 mm is about 159.87 DIP.
    /// </summary>
    public double LabelWDip => LabelWmm * MmToDip;
    public double LabelHDip => LabelHmm * MmToDip;
    public double TopDip => TopMm * MmToDip;
    public double LeftDip => LeftMm * MmToDip;
    public double GapXDip => GapXmm * MmToDip;
    public double GapYDip => GapYmm * MmToDip;

    /// <summary>
    /// Gives 21, 24 and 40 for the three templates in LabelTemplates.
    /// </summary>
    public int CellsPerPage => Columns * Rows;

    /// <summary>
    /// i indeksli (0-tabanlı) etiketin Canvas pozisyonunu (X,Y) DIP cinsinden verir.
    /// Soldan saga, ustten alta sirasiyla.
    /// </summary>
    public (double X, double Y) CellPosition(int indexOnPage)
    {
        // Cells fill row-major. For Sablon21Li, index 4 is column 1, row 1, at X ≈ 264.57 and Y ≈
        // 1.70 + 159.87 = 161.57 DIP. Indices at or above CellsPerPage land below the last row,
        // and Columns = 0 throws DivideByZeroException.
        int col = indexOnPage % Columns;
        int row = indexOnPage / Columns;
        double x = LeftDip + col * (LabelWDip + GapXDip);
        double y = TopDip + row * (LabelHDip + GapYDip);
        return (x, y);
    }
}

/// <summary>
/// All gaps and left margins are zero, so neighbouring labels share edges exactly.
/// </summary>
public static class LabelTemplates
{
    // 21 Li: 3 kolon x 7 satir, etiket 70 x 42.3 mm.
    public static readonly LabelTemplate Sablon21Li = new(
        Name: "21 Li (70 × 42.4 mm)",
        Columns: 3,
        Rows: 7,
        LabelWmm: 70.0,
        LabelHmm: 42.3,
        TopMm: 0.45,
        LeftMm: 0.0,
        GapXmm: 0.0,
        GapYmm: 0.0);

    // 24 Lu: 3 kolon x 8 satir, etiket 70 x 37 mm.
    public static readonly LabelTemplate Sablon24Lu = new(
        Name: "24 Lu (70 × 37 mm)",
        Columns: 3,
        Rows: 8,
        LabelWmm: 70.0,
        LabelHmm: 37.0,
        TopMm: 0.5,
        LeftMm: 0.0,
        GapXmm: 0.0,
        GapYmm: 0.0);

    // 40 Li: 4 kolon x 10 satir, etiket 52.5 x 29.7 mm.
    public static readonly LabelTemplate Sablon40Li = new(
        Name: "40 Li (52.5 × 29.7 mm)",
        Columns: 4,
        Rows: 10,
        LabelWmm: 52.5,
        LabelHmm: 29.7,
        TopMm: 0.0,
        LeftMm: 0.0,
        GapXmm: 0.0,
        GapYmm: 0.0);

    /// <summary>
    /// Order here is the order the templates are listed in.
    /// </summary>
    public static List<LabelTemplate> All { get; } = new() { Sablon21Li, Sablon24Lu, Sablon40Li };
}
