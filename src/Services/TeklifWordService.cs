/*
 * Creates quotation ("teklif") documents as Word files through the Open XML SDK and converts them
 * to PDF by driving an installed Word application. OlusturWord builds the body from top to bottom:
 * an optional logo, a "Kime/Tarih" header table, the product table, a totals table, numbered notes
 * and a company-info row, then page margins. Page layout, column settings, fonts, sizes and notes
 * all come from SablonTemplateHelper. The table builders share small cell factories and a single
 * drawing builder used for both the logo and product images. GetTeklifKlasorleri resolves the Word
 * and PDF output folders and, when it falls back to the data directory, runs two one-time copy
 * migrations from older folder locations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ElroVio.Data;
using ElroVio.Helpers;

namespace ElroVio.Services;

public static class TeklifWordService
{
    // 1 cm = 567 twips
    const int CmToTwips = 567;

    /// <summary>
    /// Usable content width in centimetres. 19 × 567 = 10773 twips, which is the width of the
    /// company table, the literal width of the Kime/Tarih table and the basis of the totals table
    /// width.
    /// </summary>
    const double IcerikGenislikCm = 19.0;
    const double KimeTarihSutunGenislikCm = IcerikGenislikCm * 0.5;

    // ─────────────────────────────────────────────────────────────────────────
    // Klasör yardımcıları
    // ─────────────────────────────────────────────────────────────────────────

    public static (string wordDir, string pdfDir) GetTeklifKlasorleri()
    {
        // The configured root folder for quotations. A blank or whitespace value means no custom
        // folder was chosen.
        var setting    = SablonTemplateHelper.TeklifKokKlasor;
        // Trailing separators are stripped from both paths so that "C:\App\" and "C:\App" compare
        // as equal.
        var appDir     = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalized = (setting ?? "").Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A separator is appended before the prefix test so that a sibling folder is not treated
        // as inside the app folder. For example, with appDir "C:\App", the setting
        // "C:\App\Teklifler" matches, but "C:\Apps" does not.
        bool looksLikeAppFolder = !string.IsNullOrWhiteSpace(setting) &&
            (string.Equals(normalized, appDir, StringComparison.OrdinalIgnoreCase) ||
             normalized.StartsWith(appDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
             normalized.StartsWith(appDir + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

        string baseDir;
        // A custom folder is used only if it is set and lies outside the application folder. A
        // setting that points into the app folder is ignored in favour of the data directory.
        if (!string.IsNullOrWhiteSpace(setting) && !looksLikeAppFolder)
        {
            // The raw setting is used here, not the trimmed and normalized copy that was only
            // needed for the comparison.
            baseDir = setting;
        }
        else
        {
            baseDir = Path.Combine(DatabaseContext.DataDirectory, "Teklifler");
            // The two migrations run in this order, and neither overwrites an existing file. When
            // the same file name exists in both old locations, the copy from the application
            // folder is the one that ends up in the new folder.
            MigrateTekliflerFromAppFolderIfNeeded(baseDir);
            MigrateTekliflerFromOldAppDataIfNeeded(baseDir);
        }

        string wordDir = Path.Combine(baseDir, "Word");
        string pdfDir  = Path.Combine(baseDir, "PDF");
        // CreateDirectory does nothing if the folder already exists, so calling this on every
        // request is harmless and guarantees that both subfolders exist before callers write to
        // them.
        Directory.CreateDirectory(wordDir);
        Directory.CreateDirectory(pdfDir);
        return (wordDir, pdfDir);
    }

    /// <summary>
    /// Copies previously saved quotations from a "Teklifler" folder under the application directory
    /// into the new location. A settings flag makes the copy happen only once.
    /// </summary>
    static void MigrateTekliflerFromAppFolderIfNeeded(string newTekliflerFolder)
    {
        // The flag is set only after a complete successful copy. A missing or empty old folder
        // returns before the flag is set, so the check runs again on the next call.
        if (SettingsHelper.Get("teklif_migrated_to_appdata") == "1")
            return;
        var oldFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Teklifler");
        if (!Directory.Exists(oldFolder))
            return;
        try
        {
            // This counts files in every subfolder, but only the top-level files of the Word and
            // PDF subfolders are copied below.
            var hasAny = Directory.GetFiles(oldFolder, "*", SearchOption.AllDirectories).Length > 0;
            if (!hasAny)
                return;
            string oldWord = Path.Combine(oldFolder, "Word");
            string oldPdf  = Path.Combine(oldFolder, "PDF");
            string newWord = Path.Combine(newTekliflerFolder, "Word");
            string newPdf  = Path.Combine(newTekliflerFolder, "PDF");
            Directory.CreateDirectory(newWord);
            Directory.CreateDirectory(newPdf);
            // Each pair maps an old subfolder to its new counterpart. A missing old subfolder is
            // skipped rather than treated as an error.
            foreach (var (src, dst) in new[] { (oldWord, newWord), (oldPdf, newPdf) })
            {
                if (!Directory.Exists(src)) continue;
                foreach (var file in Directory.GetFiles(src))
                {
                    var name = Path.GetFileName(file);
                    var target = Path.Combine(dst, name);
                    // Files that already exist at the destination are left alone, so a rerun after
                    // a partial failure does not overwrite anything. The old files are copied, not
                    // moved, and stay where they were.
                    if (!File.Exists(target))
                        File.Copy(file, target, overwrite: false);
                }
            }
            // Any exception before this point, such as a locked file, skips the flag, and the
            // whole copy is attempted again on the next folder lookup.
            SettingsHelper.Set("teklif_migrated_to_appdata", "1");
        }
        catch { /* kopyalama başarısız olursa sessizce devam et */ }
    }

    /// <summary>
    /// Works the same way as the app-folder migration but reads from a "Teklifler" folder under the
    /// local application data directory, and has its own settings flag.
    /// </summary>
    static void MigrateTekliflerFromOldAppDataIfNeeded(string newTekliflerFolder)
    {
        if (SettingsHelper.Get("teklif_migrated_to_data") == "1")
            return;
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // This is the older per-user location that quotations were copied from; its Word and PDF
        // subfolders are read the same way.
        var oldFolder = Path.Combine(localAppData, "AlreTro", "Teklifler");
        if (!Directory.Exists(oldFolder))
            return;
        try
        {
            var hasAny = Directory.GetFiles(oldFolder, "*", SearchOption.AllDirectories).Length > 0;
            if (!hasAny)
                return;
            string oldWord = Path.Combine(oldFolder, "Word");
            string oldPdf  = Path.Combine(oldFolder, "PDF");
            string newWord = Path.Combine(newTekliflerFolder, "Word");
            string newPdf  = Path.Combine(newTekliflerFolder, "PDF");
            Directory.CreateDirectory(newWord);
            Directory.CreateDirectory(newPdf);
            foreach (var (src, dst) in new[] { (oldWord, newWord), (oldPdf, newPdf) })
            {
                if (!Directory.Exists(src)) continue;
                foreach (var file in Directory.GetFiles(src))
                {
                    var name = Path.GetFileName(file);
                    var target = Path.Combine(dst, name);
                    if (!File.Exists(target))
                        File.Copy(file, target, overwrite: false);
                }
            }
            SettingsHelper.Set("teklif_migrated_to_data", "1");
        }
        catch { /* kopyalama başarısız olursa sessizce devam et */ }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Test Word + PDF
    // ─────────────────────────────────────────────────────────────────────────

    public static string? OlusturTestWord()
    {
        // Produces a sample quotation with a placeholder recipient and no products, so the product
        // table shows only its single placeholder row.
        try
        {
            var (wordDir, pdfDir) = GetTeklifKlasorleri();
            // One timestamp is reused for both names, so the .docx and .pdf of a test run share
            // the same base name, e.g. Teklif_Test_20240101_093000.
            var ts       = DateTimeHelper.GetServerTime();
            var docxPath = Path.Combine(wordDir, $"Teklif_Test_{ts:yyyyMMdd_HHmmss}.docx");
            OlusturWord(docxPath, kime: "Test Müşteri / Firma Adı");
            var pdfFileName = $"Teklif_Test_{ts:yyyyMMdd_HHmmss}.pdf";
            var pdfPath     = Path.Combine(pdfDir, pdfFileName);
            // DocxToPdf does not report failure, so the returned path may point to a PDF that was
            // never written. Null is returned only when folder setup or document creation throws.
            DocxToPdf(docxPath, pdfPath);
            return pdfPath;
        }
        catch { return null; }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Teklif Word
    // ─────────────────────────────────────────────────────────────────────────

    public static void OlusturWord(
        string outputPath,
        string kime = "",
        List<(ProductInfo Urun, double Miktar)>? urunler = null,
        TeklifOzetBilgi? ozet = null)
    {
        // With no products the product table gets one placeholder row, and the derived totals
        // become 0.
        urunler ??= new List<(ProductInfo, double)>();
        // When no summary is supplied, totals are derived from the product lines with no VAT and
        // no discount.
        ozet ??= OzetHesaplaUrunlerden(urunler);

        // Disposing the package at the end of the method closes it. An exception thrown partway
        // through leaves whatever the package wrote at outputPath.
        using var doc      = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        // ── Logo parametreden ─────────────────────────────────────────────
        if (SablonTemplateHelper.LogoKullaniliyor && File.Exists(SablonTemplateHelper.LogoYolu))
        {
            // The logo is added only when it is enabled in the settings and the file exists. An
            // unreadable image throws out of this method, because the logo helper has no exception
            // handling.
            var logoParagraph = LogoParagrafiEkle(mainPart, SablonTemplateHelper.LogoYolu);
            if (logoParagraph != null) body.AppendChild(logoParagraph);
        }

        // ── Kime ve Tarih tablosu ─────────────────────────────────────────
        body.AppendChild(KimeTarihTablosu(kime));
        // An 8-point spacer keeps the header table and the product table from touching.
        body.AppendChild(AraBoslukParagrafi());

        // ── Ürün tablosu ─────────────────────────────────────────────────
        body.AppendChild(AnaTabloOlustur(mainPart, urunler));

        // ── 2 satır boşluk ───────────────────────────────────────────────
        body.AppendChild(BoslukSatiri());
        // Each blank line is a 10-point non-breaking-space paragraph with 6 pt (120 twips) of
        // space after it. The non-breaking space keeps Word from collapsing the paragraph.
        body.AppendChild(BoslukSatiri());

        // ── Özet tablosu ─────────────────────────────────────────────────
        body.AppendChild(OzetTablosuOlustur(ozet));

        // ── 2 satır boşluk ───────────────────────────────────────────────
        body.AppendChild(BoslukSatiri());
        body.AppendChild(BoslukSatiri());

        // ── Maddeler / Notlar ────────────────────────────────────────────
        foreach (var madde in MaddelerParagraflari())
            body.AppendChild(madde);

        // ── Firma bilgisi tablosu (ayardan) ───────────────────────────────
        var firmaTablo = FirmaBilgisiTablosuOlustur();
        // The company table is optional and comes last in the content. The section properties
        // appended next must remain the final child of the body, so new content belongs above
        // them.
        if (firmaTablo != null) body.AppendChild(firmaTablo);

        // ── Sayfa boşlukları: tüm kenarlar 1 cm ──────────────────────────
        body.AppendChild(new SectionProperties(
            new PageMargin
            {
                Top    = 1 * CmToTwips,    // 567
                Right  = (uint)CmToTwips,
                Bottom = 1 * CmToTwips,    // 567
                Left   = (uint)CmToTwips
            }));

        // Saving the document part writes the XML into the package before the using block disposes
        // it.
        mainPart.Document.Save();
    }

    static TeklifOzetBilgi OzetHesaplaUrunlerden(List<(ProductInfo Urun, double Miktar)> urunler)
    {
        double toplam = urunler.Sum(x => x.Miktar * x.Urun.SatisFiyati);
        return new TeklifOzetBilgi(toplam, 0, toplam, null, null, true);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Boşluk satırları ve özet tablosu
    // ─────────────────────────────────────────────────────────────────────────

    static Paragraph BoslukSatiri() =>
        new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { Before = "0", After = "120" },
                new RunProperties(
                    new RunFonts { Ascii = "Cambria", HighAnsi = "Cambria", ComplexScript = "Cambria" },
                    new FontSize { Val = "20" })),
            new Run(new Text("\u00A0")));

    /// <summary>Özet tablosu: Ara toplam ve KDV (opsiyonel), Genel toplam, indirim satırları (opsiyonel); siyah tek çizgi, sağ hizalı.</summary>
    static Table OzetTablosuOlustur(TeklifOzetBilgi ozet)
    {
        // Amounts are formatted with Turkish conventions, so 1234.5 with "N2" becomes "1.234,50".
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var paraBirimi = SablonTemplateHelper.ParaBirimi;
        // The table is one third of the content width: 10773 / 3 = 3591 twips.
        int tableW = (int)Math.Round(IcerikGenislikCm * CmToTwips / 3);
        // Splitting 3591 as 45/40/15 gives 1616 + 1436 + 539 = 3591, so the label, amount and
        // currency columns fill the table exactly.
        int w1 = (int)Math.Round(tableW * 0.45), w2 = (int)Math.Round(tableW * 0.40), w3 = (int)Math.Round(tableW * 0.15);

        var borderProps = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new RightBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" });

        var tblProps = new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Dxa, Width = tableW.ToString() },
            new TableLayout { Type = TableLayoutValues.Fixed },
            new TableJustification { Val = TableRowAlignmentValues.Right },
            borderProps);

        var grid = new TableGrid(
            new GridColumn { Width = w1.ToString() },
            new GridColumn { Width = w2.ToString() },
            new GridColumn { Width = w3.ToString() });

        var table = new Table(tblProps, grid);
        // The subtotal and VAT rows appear only when the summary asks for them. Otherwise the
        // table starts directly with the grand total.
        if (ozet.KdvSatirlariGoster)
        {
            table.AppendChild(new TableRow(
                HucreSabit(w1, "Ara toplam", false, false),
                HucreSabit(w2, ozet.AraToplam.ToString("N2", tr), true, false),
                HucreSabit(w3, paraBirimi, false, true)));
            table.AppendChild(new TableRow(
                HucreSabit(w1, "KDV", false, false),
                HucreSabit(w2, ozet.KdvToplam.ToString("N2", tr), true, false),
                HucreSabit(w3, paraBirimi, false, true)));
        }
        // The grand total row is always present. Labels are left-aligned, amounts right-aligned
        // and the currency is centred in its own column.
        table.AppendChild(new TableRow(
            HucreSabit(w1, "Genel toplam", false, false),
            HucreSabit(w2, ozet.GenelToplam.ToString("N2", tr), true, false),
            HucreSabit(w3, paraBirimi, false, true)));
        // Both discount rows need a positive discount amount and a discounted total. A null
        // discount counts as 0 and therefore hides them.
        if ((ozet.IndirimMiktari ?? 0) > 0 && ozet.IndirimliToplam.HasValue)
        {
            // The null-forgiving operator is sound here, because the condition above only passes
            // when IndirimMiktari has a value greater than 0.
            double ind = ozet.IndirimMiktari!.Value;
            table.AppendChild(new TableRow(
                HucreSabit(w1, "İndirim miktarı", false, false),
                HucreSabit(w2, ind.ToString("N2", tr), true, false),
                HucreSabit(w3, paraBirimi, false, true)));
            table.AppendChild(new TableRow(
                HucreSabit(w1, "İndirimli toplam", false, false),
                HucreSabit(w2, ozet.IndirimliToplam.Value.ToString("N2", tr), true, false),
                HucreSabit(w3, paraBirimi, false, true)));
        }
        return table;
    }

    /// <summary>
    /// Returns null when no company-info columns are configured; OlusturWord then leaves the table
    /// out.
    /// </summary>
    static Table? FirmaBilgisiTablosuOlustur()
    {
        int n = SablonTemplateHelper.FirmaBilgisiTabloSutunSayisi;
        var sutunlar = SablonTemplateHelper.FirmaBilgisiTabloSutunAyarlari;
        // Both a positive column count and a non-empty column-key array are required before the
        // table is built.
        if (n < 1 || sutunlar == null || sutunlar.Length == 0)
            return null;

        // A const is allowed here because both operands are constants: (int)(19.0 × 567) = 10773.
        const int tableW = (int)(IcerikGenislikCm * CmToTwips);
        // Integer division can leave a remainder. For example, 4 columns give 2693 each, totalling
        // 10772, one twip short of the table width. The Max guard never changes n here, since n is
        // at least 1.
        int w = tableW / Math.Max(1, n);
        var grid = new TableGrid();
        for (int i = 0; i < n; i++)
            grid.AppendChild(new GridColumn { Width = w.ToString() });

        var borderProps = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new RightBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" });
        int fontHp = SablonTemplateHelper.FirmaBilgisiTabloFontBoyutHalfPt;
        var row = new TableRow();
        for (int i = 0; i < n; i++)
        {
            // If the count setting is larger than the key array, the extra columns get an empty
            // key and therefore a blank cell.
            var key = i < sutunlar.Length ? (sutunlar[i] ?? "").Trim() : "";
            // Each key is looked up in the company settings. An empty key skips the lookup
            // entirely.
            var val = string.IsNullOrEmpty(key) ? "" : SablonTemplateHelper.GetFirmaDeger(key);
            // Word hücresinde \n/\r paragrafa satır kırılması veriyor; tek satır zorunlu: boşluk veya nbsp
            val = (val ?? "").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            // Blank cells get a non-breaking space so that the single row keeps its height and all
            // cells look alike.
            if (string.IsNullOrWhiteSpace(val)) val = "\u00A0";
            var runProps = new List<OpenXmlElement>
            {
                new RunFonts { Ascii = "Cambria", HighAnsi = "Cambria", ComplexScript = "Cambria" },
                new FontSize { Val = fontHp.ToString() }
            };
            // Bold is inserted between RunFonts and FontSize because the Word schema expects the
            // bold element before the size element inside run properties.
            if (SablonTemplateHelper.FirmaBilgisiTabloKalin)
                runProps.Insert(1, new Bold());
            var runPropsWithBold = new RunProperties(runProps);
            row.AppendChild(new TableCell(
                new TableCellProperties(
                    new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = w.ToString() },
                    new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
                new Paragraph(
                    new ParagraphProperties(
                        new Justification { Val = JustificationValues.Center },
                        new SpacingBetweenLines { Before = "0", After = "0" }),
                    new Run(runPropsWithBold, new Text(val)))));
        }
        // The table has one row, fixed layout, centred on the page, with thin black borders on
        // every edge.
        return new Table(
            new TableProperties(
                new TableWidth { Type = TableWidthUnitValues.Dxa, Width = tableW.ToString() },
                new TableLayout { Type = TableLayoutValues.Fixed },
                new TableJustification { Val = TableRowAlignmentValues.Center },
                borderProps),
            grid,
            row);
    }

    /// <summary>
    /// An 8-point (16 half-points) empty paragraph with no spacing. The paragraph mark and the run
    /// carry the same font, so the line height stays small.
    /// </summary>
    static Paragraph AraBoslukParagrafi() =>
        new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { Before = "0", After = "0" },
                new RunProperties(
                    new RunFonts { Ascii = "Cambria", HighAnsi = "Cambria", ComplexScript = "Cambria" },
                    new FontSize { Val = "16" })),
            new Run(
                new RunProperties(
                    new RunFonts { Ascii = "Cambria", HighAnsi = "Cambria", ComplexScript = "Cambria" },
                    new FontSize { Val = "16" }),
                new Text("\u00A0")));

    /// <summary>
    /// A new instance is built on every call, because an Open XML element can belong to only one
    /// parent. The "Kime" and "Tarih" runs each need their own copy.
    /// </summary>
    static RunProperties Cambria12Bold() =>
        new RunProperties(
            new RunFonts { Ascii = "Cambria", HighAnsi = "Cambria" },
            new Bold(),
            new FontSize { Val = "24" });

    // ─────────────────────────────────────────────────────────────────────────
    // Logo Paragrafı (parametreden)
    // ─────────────────────────────────────────────────────────────────────────

    static Paragraph? LogoParagrafiEkle(MainDocumentPart mainPart, string logoPath)
    {
        // Unknown extensions fall back to the JPEG part type, so the declared content type can
        // differ from the actual bytes.
        var ext = Path.GetExtension(logoPath).ToLowerInvariant();
        var partType = ext switch
        {
            ".png" => ImagePartType.Png,
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            ".bmp" => ImagePartType.Bmp,
            ".gif" => ImagePartType.Gif,
            _ => ImagePartType.Jpeg
        };

        ImagePart imagePart;
        // The image bytes are copied into a new image part inside the package, and the file stream
        // is closed once the copy is done.
        using (var stream = new FileStream(logoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            imagePart = mainPart.AddImagePart(partType);
            imagePart.FeedData(stream);
        }

        // The relationship id is how the drawing's Embed attribute points to the image part that
        // was just added.
        var relId = mainPart.GetIdOfPart(imagePart);

        double cmW = SablonTemplateHelper.LogoGenislikCm;
        double cmH = SablonTemplateHelper.LogoYukseklikCm;
        // Converts centimetres to EMU at 360000 per cm. A 4 × 2 cm logo becomes 1,440,000 ×
        // 720,000 EMU.
        long emuX  = (long)(cmW * 360000);
        long emuY  = (long)(cmH * 360000);

        var drawing = ResimDrawingOlustur(relId, emuX, emuY);

        var run = new Run(drawing);
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center }
            ),
            run
        );

        return paragraph;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Resim Drawing elementi
    // ─────────────────────────────────────────────────────────────────────────

    static Drawing ResimDrawingOlustur(string relationshipId, long cx, long cy)
    {
        // Builds an inline picture. The size given in the Extent must match the Transform2D
        // extents further down, and both use the same cx and cy.
        var inline = new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
            {
                LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0
            },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties
            {
                Id = 1U, Name = "Logo"
            },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks
                {
                    NoChangeAspect = false
                }
            ),
            new DocumentFormat.OpenXml.Drawing.Graphic(
                new DocumentFormat.OpenXml.Drawing.GraphicData(
                    new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                        new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties
                            {
                                Id = 0U, Name = "Logo"
                            },
                            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()
                        ),
                        new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                            new DocumentFormat.OpenXml.Drawing.Blip(
                                new DocumentFormat.OpenXml.Drawing.BlipExtensionList(
                                    new DocumentFormat.OpenXml.Drawing.BlipExtension
                                    {
                                        Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}"
                                    }
                                )
                            )
                            {
                                // Embed links the picture to its image part through the
                                // relationship id. The Stretch fill scales the picture to exactly
                                // cx × cy, so the configured width and height decide the aspect
                                // ratio, not the source image.
                                Embed = relationshipId,
                                CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print
                            },
                            new DocumentFormat.OpenXml.Drawing.Stretch(
                                new DocumentFormat.OpenXml.Drawing.FillRectangle()
                            )
                        ),
                        new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                            new DocumentFormat.OpenXml.Drawing.Transform2D(
                                new DocumentFormat.OpenXml.Drawing.Offset { X = 0L, Y = 0L },
                                new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }
                            ),
                            new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                                new DocumentFormat.OpenXml.Drawing.AdjustValueList()
                            )
                            {
                                Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
                            }
                        )
                    )
                )
                {
                    Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                }
            )
        )
        {
            DistanceFromTop = 0U, DistanceFromBottom = 0U,
            DistanceFromLeft = 0U, DistanceFromRight = 0U
        };

        // The Drawing is wrapped in a run by each caller.
        return new Drawing(inline);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Kime ve Tarih tablosu
    // ─────────────────────────────────────────────────────────────────────────

    private static Table KimeTarihTablosu(string kime)
    {
        // The date comes from server time as an already formatted string, not from the local
        // clock.
        var tarih = DateTimeHelper.GetServerDateFormatted();
        // Two columns of 5386 add up to 10772, one twip less than the 10773 table width set below.
        int w = 10773 / 2; // 5386,5 → 5386

        var runKime = new Run(
            Cambria12Bold(),
            new Text("Kime: " + kime));

        var runTarih = new Run(
            Cambria12Bold(),
            new Text("Tarih: " + tarih));

        // A one-row, two-cell header with the recipient left-aligned and the date right-aligned,
        // both in 12-point bold Cambria.
        return new Table(
            new TableProperties(
                new TableWidth { Type = TableWidthUnitValues.Dxa, Width = "10773" },
                new TableLayout { Type = TableLayoutValues.Fixed },
                new TableJustification { Val = TableRowAlignmentValues.Center }),
            new TableGrid(
                new GridColumn { Width = w.ToString() },
                new GridColumn { Width = w.ToString() }),
            new TableRow(
                new TableCell(
                    new TableCellProperties(
                        new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = w.ToString() },
                        new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
                    new Paragraph(
                        new ParagraphProperties(
                            new Justification { Val = JustificationValues.Left },
                            new SpacingBetweenLines { After = "0", Before = "0" }),
                        runKime)),
                new TableCell(
                    new TableCellProperties(
                        new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = w.ToString() },
                        new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
                    new Paragraph(
                        new ParagraphProperties(
                            new Justification { Val = JustificationValues.Right },
                            new SpacingBetweenLines { After = "0", Before = "0" }),
                        runTarih))));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Ana tablo (ayardan okunan sütun başlıkları ve bağlantı tipleri)
    // ─────────────────────────────────────────────────────────────────────────

    private static Table AnaTabloOlustur(
        MainDocumentPart mainPart,
        List<(ProductInfo Urun, double Miktar)> urunler)
    {
        // The column count of the product table comes from the width array. The column settings
        // only supply headers and data bindings by index.
        var sutunlar = SablonTemplateHelper.SutunAyarlari;
        var gen = SablonTemplateHelper.SutunGenislikleriCm;
        // Widths are rounded to whole twips. For example, 1.2, 4 and 8 cm give 680, 2268 and 4536.
        int[] genisliklerDxa = gen.Select(cm => (int)Math.Round(cm * CmToTwips)).ToArray();
        // The table width is the sum of the column widths (7484 in that example), so the grid and
        // the table width always agree.
        int toplamGenislik = genisliklerDxa.Sum();
        string paraBirimi = SablonTemplateHelper.ParaBirimi;

        // Grid sütunları
        var grid = new TableGrid();
        foreach (int g in genisliklerDxa)
            grid.AppendChild(new GridColumn { Width = g.ToString() });

        // Başlık satırı
        var headerRow = new TableRow();
        // A missing column setting for an index gives an empty header, which becomes a
        // non-breaking space. Settings beyond the width array are ignored.
        for (int i = 0; i < gen.Length; i++)
        {
            int tw = genisliklerDxa[i];
            var baslikMetin = i < sutunlar.Length ? sutunlar[i].Baslik : "";
            headerRow.AppendChild(HucreOlustur(tw, baslikMetin));
        }

        // Tablo özellikleri - ayrı ayrı tanımlı kenarlar
        var tblBorders = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new RightBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" }
        );

        // All conditional style formatting is switched off, so the header row looks like any other
        // row apart from its text.
        var tableLook = new TableLook
        {
            FirstRow = false,
            LastRow = false,
            FirstColumn = false,
            LastColumn = false,
            NoHorizontalBand = true,
            NoVerticalBand = true
        };

        var tblProps = new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Dxa, Width = toplamGenislik.ToString() },
            new TableLayout { Type = TableLayoutValues.Fixed },
            new TableJustification { Val = TableRowAlignmentValues.Center },
            tableLook,
            tblBorders
        );

        var table = new Table(tblProps, grid, headerRow);

        // Data rows use this as a minimum height only ("AtLeast"), so a row can grow to fit a
        // product image or wrapped text.
        int satirMinYukseklikDxa = (int)Math.Round(SablonTemplateHelper.SatirMinYukseklikCm * CmToTwips);

        // Veri satırları
        foreach (var (urun, miktar) in urunler)
        {
            // Each product produces one row, with one cell per configured column, in list order.
            var row = new TableRow(new TableRowProperties(
                new TableRowHeight { Val = (uint)satirMinYukseklikDxa,
                                     HeightType = HeightRuleValues.AtLeast }));
            // Each cell's content is chosen by the column's binding type. An index without a
            // setting gets an empty binding and a blank cell.
            for (int i = 0; i < gen.Length; i++)
            {
                int tw = genisliklerDxa[i];
                var baglanti = i < sutunlar.Length ? sutunlar[i].BaglantiTipi : "";
                var hucre = HucreOlustur(mainPart, tw, baglanti, urun, miktar, paraBirimi);
                row.AppendChild(hucre);
            }
            table.AppendChild(row);
        }

        // Boş satır (ürün yoksa)
        if (urunler.Count == 0)
        {
            // With no products a single placeholder row keeps the table visible, with only the
            // currency column filled in.
            var emptyRow = new TableRow(new TableRowProperties(
                new TableRowHeight { Val = (uint)satirMinYukseklikDxa,
                                     HeightType = HeightRuleValues.AtLeast }));
            for (int i = 0; i < gen.Length; i++)
            {
                int tw = genisliklerDxa[i];
                var baglanti = i < sutunlar.Length ? sutunlar[i].BaglantiTipi : "";
                // Only the "ParaBirimi" binding shows text in the placeholder row; every other
                // column stays blank.
                string metin = baglanti == "ParaBirimi" ? paraBirimi : "";
                emptyRow.AppendChild(HucreOlustur(tw, metin));
            }
            table.AppendChild(emptyRow);
        }

        return table;
    }

    /// <summary>
    /// Builds one product-table cell from a binding name. The image binding is handled separately;
    /// every other binding maps to text, and unknown bindings give a blank cell.
    /// </summary>
    private static TableCell HucreOlustur(MainDocumentPart mainPart, int tw, string baglanti, ProductInfo p, double miktar, string paraBirimi)
    {
        // A missing image path, a missing file or a failed embed all fall back to a blank text
        // cell, so the row always keeps its full column count.
        if (baglanti == "Stok_Gorsel")
        {
            string gorselYolu = DatabaseContext.ResolveProductImagePath(p.ImagePath);
            if (!string.IsNullOrEmpty(gorselYolu) && File.Exists(gorselYolu))
            {
                var gorselHucre = HucreGorselEkle(mainPart, tw, gorselYolu);
                if (gorselHucre != null)
                    return gorselHucre;
            }
            return HucreOlustur(tw, "");
        }

        // Numbers use Turkish "N2" formatting. The line total is quantity × price, e.g. 3 × 12.5 =
        // 37.5, shown as "37,50".
        string metin = baglanti switch
        {
            "Stok_Barkod" => p.Barkod ?? "",
            "Stok_Marka" => p.Marka ?? "",
            "Stok_Model" => p.Model ?? "",
            "Stok_Aciklama" => p.Aciklama ?? "",
            "Stok_Miktar" => miktar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
            "Stok_Birim" => p.BirimAdi ?? "",
            "Stok_Fiyat" => p.SatisFiyati.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
            "Stok_Toplam" => (miktar * p.SatisFiyati).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
            "ParaBirimi" => paraBirimi,
            _ => ""
        };
        // Null product fields were turned into empty strings above, and the text cell replaces
        // empty text with a non-breaking space.
        return HucreOlustur(tw, metin);
    }

    /// <summary>Ana tablo hücresine ürün görseli ekler (PNG/JPEG/BMP/GIF); boyut ayarlardan alınır. Hata olursa null döner.</summary>
    private static TableCell? HucreGorselEkle(MainDocumentPart mainPart, int tw, string imagePath)
    {
        // Uses the same extension-to-part-type mapping as the logo, with JPEG as the fallback for
        // unknown extensions.
        var ext = Path.GetExtension(imagePath).ToLowerInvariant();
        var partType = ext switch
        {
            ".png" => ImagePartType.Png,
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            ".bmp" => ImagePartType.Bmp,
            ".gif" => ImagePartType.Gif,
            _ => ImagePartType.Jpeg
        };
        // Any failure while reading or embedding the image returns null, and the caller shows a
        // blank cell instead.
        try
        {
            ImagePart imagePart;
            using (var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                imagePart = mainPart.AddImagePart(partType);
                imagePart.FeedData(stream);
            }
            var relId = mainPart.GetIdOfPart(imagePart);
            // Genişlik/yükseklik Ayarlar'dan (cm); EMU = cm * 360000
            const long CmToEmu = 360000;
            double xCm = SablonTemplateHelper.UrunGorselGenislikCm;
            double yCm = SablonTemplateHelper.UrunGorselYukseklikCm;
            // Every product image gets the same configured size, whatever the width of its column.
            // For example, 2 × 1.5 cm gives 720,000 × 540,000 EMU.
            long cx = (long)(xCm * CmToEmu);
            long cy = (long)(yCm * CmToEmu);
            var drawing = ResimDrawingOlustur(relId, cx, cy);
            var run = new Run(drawing);
            var para = new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center },
                    new SpacingBetweenLines { Before = "0", After = "0" }),
                run);
            // The cell width still comes from the grid column, so the picture is centred in a cell
            // of the normal width.
            return new TableCell(
                new TableCellProperties(
                    new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = tw.ToString() },
                    new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
                para);
        }
        catch { return null; }
    }

    /// <summary>
    /// Used for headers, text data cells and placeholders: centred, 10-point Cambria, no paragraph
    /// spacing, vertically centred.
    /// </summary>
    private static TableCell HucreOlustur(int tw, string metin)
    {
        // Metin null/boşsa görünmez karakter kullan
        var safeText = string.IsNullOrEmpty(metin) ? "\u00A0" : metin;
        return new TableCell(
            new TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = tw.ToString() },
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
            new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center },
                    new SpacingBetweenLines { After = "0", Before = "0" }),
                new Run(
                    new RunProperties(
                        new RunFonts
                        {
                            Ascii = "Cambria",
                            HighAnsi = "Cambria",
                            ComplexScript = "Cambria"
                        },
                        new FontSize { Val = "20" } // 10 nk × 2
                    ),
                    new Text(safeText)
                )));
    }

    /// <summary>Özet tablosu hücresi; isteğe bağlı sağa/ortaya hizalama.</summary>
    internal static TableCell HucreSabit(int tw, string? metin, bool sagHiza = false, bool ortaHiza = false)
    {
        // Centre alignment takes precedence when both flags are set. Unlike the other text cell,
        // an empty string stays empty here; only null becomes a non-breaking space.
        var jv = ortaHiza ? JustificationValues.Center : (sagHiza ? JustificationValues.Right : JustificationValues.Left);
        return new TableCell(
            new TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = tw.ToString() },
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
            new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = jv },
                    new SpacingBetweenLines { Before = "0", After = "0" }),
                new Run(
                    new RunProperties(
                        new RunFonts
                        {
                            Ascii = "Cambria",
                            HighAnsi = "Cambria",
                            ComplexScript = "Cambria"
                        },
                        new FontSize { Val = "20" }),
                    new Text(metin ?? "\u00A0"))));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // PDF dönüştürme: Word belgesini kullanıcının cihazındaki Word uygulaması ile PDF'e çevirir.
    // Programın içinde Word kurulu versiyonu yok; her cihaz kendi Word'ü ile dönüştürür.
    // ─────────────────────────────────────────────────────────────────────────

    public static void DocxToPdf(string docxPath, string pdfPath)
    {
        // A missing source file returns silently and creates no PDF.
        if (!File.Exists(docxPath)) return;
        NetOffice.WordApi.Application? wordApp = null;
        NetOffice.WordApi.Document? doc = null;
        try
        {
            // Starts a hidden Word instance over COM through NetOffice. This needs Word to be
            // installed on the machine.
            wordApp = new NetOffice.WordApi.Application { Visible = false };
            // Deleting the old PDF first means that, if export fails, no older file with the same
            // name is left behind to be mistaken for the new one.
            if (File.Exists(pdfPath))
                File.Delete(pdfPath);
            doc = wordApp.Documents.Open(docxPath);
            // Exports the opened document directly to PDF. Any failure here lands in the empty
            // catch, and the caller gets no signal.
            doc.ExportAsFixedFormat(pdfPath, NetOffice.WordApi.Enums.WdExportFormat.wdExportFormatPDF);
        }
        catch
        {
            // Word veya dönüşüm hatası: PDF oluşturulmayabilir
        }
        finally
        {
            // The document is closed without saving, so the source .docx is never modified. Each
            // cleanup has its own try, so a failure closing the document still lets Word be shut
            // down.
            if (doc != null) { try { doc.Close(NetOffice.WordApi.Enums.WdSaveOptions.wdDoNotSaveChanges); doc.Dispose(); } catch { } }
            // Quitting and disposing releases the Word process started above, so conversions do
            // not leave hidden Word instances running.
            if (wordApp != null) { try { wordApp.Quit(); wordApp.Dispose(); } catch { } }
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Maddeler / Notlar (ayardan okunan)
    // ─────────────────────────────────────────────────────────────────────────

    private static IEnumerable<Paragraph> MaddelerParagraflari()
    {
        // The sequence is lazy: the settings are read when OlusturWord enumerates it, not when the
        // method is called.
        var maddeler = SablonTemplateHelper.Maddeler;
        if (maddeler == null || maddeler.Length == 0) yield break;
        // The first pass finds the index of the last non-blank note among the first six, so only
        // that paragraph gets extra space after it.
        int son = -1;
        // At most six notes are ever rendered; entries beyond index 5 are ignored in both passes.
        for (int i = 0; i < maddeler.Length && i < 6; i++)
        {
            var m = (maddeler[i] ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(m)) son = i;
        }
        for (int i = 0; i < maddeler.Length && i < 6; i++)
        {
            var metin = (maddeler[i] ?? "").Trim();
            // Blank notes are skipped, but the numbering uses the original index. Notes "A", ""
            // and "C" render as "1. A" and "3. C".
            if (string.IsNullOrEmpty(metin)) continue;
            var numara = $"{i + 1}. ";
            var temizMetin = (metin ?? "").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            var runProps = new RunProperties(
                new RunFonts { Ascii = "Cambria", HighAnsi = "Cambria", ComplexScript = "Cambria" },
                new FontSize { Val = "18" }
            );
            // The last note gets 80 twips (4 pt) of space after it, separating the list from the
            // company table. The other notes have none, and every note is 9-point Cambria.
            bool sonMadde = i == son;
            var madde = new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Left },
                    new SpacingBetweenLines { Before = "0", After = sonMadde ? "80" : "0" }
                ),
                new Run(
                    runProps,
                    new Text(numara + temizMetin)
                )
            );
            yield return madde;
        }
    }
}
