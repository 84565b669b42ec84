// Stand-in for NetOffice.WordApi (the NetOffice wrapper around Microsoft Word's automation API).
// The package is not served here and Word is a host program that is not rebuilt. Only the members
// TeklifWordService.DocxToPdf calls exist. ExportAsFixedFormat hands the conversion to LibreOffice
// (`soffice --headless --convert-to pdf`) where it is installed, and throws, as a missing Word
// does, where it is not.
using System;
using System.Diagnostics;
using System.IO;

namespace NetOffice.WordApi.Enums
{
    public enum WdExportFormat
    {
        wdExportFormatPDF = 17
    }

    public enum WdSaveOptions
    {
        wdDoNotSaveChanges = 0
    }
}

namespace NetOffice.WordApi
{
    using NetOffice.WordApi.Enums;

    public sealed class Application : IDisposable
    {
        public bool Visible { get; set; }
        public Documents Documents { get; } = new();

        public void Quit() { }
        public void Dispose() { }
    }

    public sealed class Documents
    {
        public Document Open(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Belge bulunamadı.", fileName);
            return new Document(fileName);
        }
    }

    public sealed class Document : IDisposable
    {
        private readonly string _path;

        internal Document(string path) => _path = path;

        /// <summary>Belgeyi LibreOffice ile PDF'e çevirip outputFileName'e yazar.</summary>
        public void ExportAsFixedFormat(string outputFileName, WdExportFormat exportFormat)
        {
            if (exportFormat != WdExportFormat.wdExportFormatPDF)
                throw new NotSupportedException("Yalnızca PDF dışa aktarımı vardır.");

            var outDir = Path.Combine(Path.GetTempPath(), "MStorageSoffice_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            try
            {
                var psi = new ProcessStartInfo("soffice")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // A profile folder of its own keeps parallel runs from locking each other.
                psi.ArgumentList.Add("-env:UserInstallation=file://" + Path.Combine(outDir, "profile").Replace('\\', '/'));
                psi.ArgumentList.Add("--headless");
                psi.ArgumentList.Add("--convert-to");
                psi.ArgumentList.Add("pdf");
                psi.ArgumentList.Add("--outdir");
                psi.ArgumentList.Add(outDir);
                psi.ArgumentList.Add(_path);

                using var process = Process.Start(psi) ?? throw new InvalidOperationException("soffice başlatılamadı.");
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                if (!process.WaitForExit(120_000))
                {
                    try { process.Kill(true); } catch { }
                    throw new TimeoutException("PDF dönüşümü zaman aşımına uğradı.");
                }

                var produced = Path.Combine(outDir, Path.GetFileNameWithoutExtension(_path) + ".pdf");
                if (!File.Exists(produced))
                    throw new InvalidOperationException("PDF oluşturulamadı.");
                File.Copy(produced, outputFileName, overwrite: true);
            }
            finally
            {
                try { Directory.Delete(outDir, recursive: true); } catch { }
            }
        }

        public void Close(WdSaveOptions saveChanges) { }
        public void Dispose() { }
    }
}
