/*
 * Exercises PdfBatch in three cases: exporting stored XML with rendered PDFs to a folder, refusing
 * a PDF altered on disk, and keeping the last item line of a full page. PDF bytes are decoded as
 * Windows-1252 so that literal text strings in the file can be matched.
 */
using System.IO;
using System.Linq;
using System.Text;
using CaldaTor;
using Xunit;

public class PdfTests
{
    static string Text(string file) { return Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(file)); }

    [Fact]
    public void ExportCopiesXmlAndPdfMarkingCancelledAndRendersNfse()
    {
        Storage store = Fixture.NewStore(); Company c = Fixture.Company(store);
        store.Commit(c, "NFe", new[] { Fixture.Sample("NFe", 1), Fixture.Sample("NFe", 2), Fixture.Sample("NFe", 3) });
        store.Commit(c, "NFSe", new[] { Fixture.Sample("NFSe", 1) });
        string folder = Path.Combine(store.Root, "exportados"); Directory.CreateDirectory(folder);
        Document[] selected = store.Documents.ToArray();
        using (PdfBatch batch = new PdfBatch(store, selected))
        {
            // Each document is exported to folder, and the batch counts the XML copies and PDFs it
            // writes.
            foreach (Document d in selected) batch.ProcessDocument(d, folder);
            Assert.Equal("", batch.LastError);
            // All four XML files are copied but only three PDFs are made. The final check expects
            // a PDF beside each stored document whose Nature is Documento.
            Assert.Equal(4, batch.XmlCount); Assert.Equal(3, batch.PdfCount);
        }
        string[] pdfs = Directory.GetFiles(folder, "*.pdf").OrderBy(f => f).ToArray();
        Assert.Equal(4, Directory.GetFiles(folder, "*.xml").Length);
        Assert.Equal(3, pdfs.Length);
        // Exported PDF names carry the kind and the 15-digit NSU. The NFe with NSU 2 gets a
        // -cancelada suffix and a CANCELADA mark, and the other NFe has neither.
        string nfe = pdfs.Single(f => f.Contains("-NFe-000000000000001-")), cancelled = pdfs.Single(f => f.EndsWith("-cancelada.pdf")), nfse = pdfs.Single(f => f.Contains("-NFSe-"));
        Assert.Contains("-NFe-000000000000002-", cancelled);
        Assert.StartsWith("%PDF-", Text(nfe));
        Assert.Contains("(DANFE - Documento Auxiliar da Nota Fiscal Eletrônica)", Text(nfe));
        Assert.Contains("Fornecedor Alfa Ltda - CNPJ 99988877700002", Text(nfe));
        Assert.DoesNotContain("CANCELADA", Text(nfe));
        Assert.Contains("(CANCELADA)", Text(cancelled));
        Assert.Contains("(DANFSE - Documento Auxiliar da NFS-e)", Text(nfse));
        Assert.Contains("Manutenção mensal de sistemas", Text(nfse));
        foreach (Document d in store.Documents.Where(d => d.Nature == "Documento")) Assert.True(File.Exists(Path.ChangeExtension(store.DocumentPath(d), ".pdf")));
    }

    [Fact]
    public void PdfChangedOnDiskIsRefused()
    {
        Storage store = Fixture.NewStore(); Company c = Fixture.Company(store);
        store.Commit(c, "NFe", new[] { Fixture.Sample("NFe", 1) });
        Document d = store.Documents.Single();
        // With a null folder, the PDF is still written next to the stored XML.
        using (PdfBatch batch = new PdfBatch(store, store.Documents)) batch.ProcessDocument(d, null);
        File.AppendAllText(Path.ChangeExtension(store.DocumentPath(d), ".pdf"), "%alterado");
        // A new batch finds the PDF on disk differs from the one it made, counts one failure and
        // reports it in LastError.
        using (PdfBatch batch = new PdfBatch(store, store.Documents))
        {
            batch.ProcessDocument(d, null);
            Assert.Equal(1, batch.Failures);
            Assert.Contains("O PDF foi modificado fora do Coletor.", batch.LastError);
        }
    }

    [Fact]
    public void FullPageKeepsItsLastLine()
    {
        Storage store = Fixture.NewStore(); Company c = Fixture.Company(store);
        string xml = Encoding.UTF8.GetString(Fixture.Nfe("35261299988877700002550010000001011000001010", "Fornecedor Alfa", "2026-12-01", "101", "150.00"));
        // Adds items 2 to 53, so the note has 53 product lines and a page fills up.
        xml = xml.Replace("<total>", string.Concat(Enumerable.Range(2, 52).Select(n => "<det nItem=\"" + n + "\"><prod><xProd>Porca " + n + "</xProd></prod></det>")) + "<total>");
        store.Commit(c, "NFe", new[] { Fixture.Item(1, Encoding.UTF8.GetBytes(xml)) });
        Document d = store.Documents.Single();
        using (PdfBatch batch = new PdfBatch(store, store.Documents)) batch.ProcessDocument(d, null);
        // pdftotext writes the extracted text to standard output, given as -.
        System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", "\"" + Path.ChangeExtension(store.DocumentPath(d), ".pdf") + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
        string shown = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        Assert.Contains("53. Porca 53", shown);
    }
}
