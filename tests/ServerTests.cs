/*
 * Runs the fiscal and licence clients against a local Python server from the stubs folder, shared
 * by all ServerTests through a class fixture. The tests check licence refusal, collection with a
 * generated A1 certificate, the distribution response parsers and XML description. The fixture
 * routes every WebRequest through the local server as an HTTP proxy after adding its CA
 * certificate for the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CaldaTor;
using Xunit;

public sealed class StandIn : IDisposable
{
    readonly Process server;
    public StandIn()
    {
        // Binding port 0 lets the system pick a free loopback port, which is then released for the
        // server to take.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        string folder = Path.Combine(Fixture.Root(), "stubs", "fiscal");
        server = Process.Start(new ProcessStartInfo("python3", "servidor.py " + port + " documentos") { WorkingDirectory = folder, UseShellExecute = false });
        // Polls up to 100 times, 200 ms apart, until the server accepts a connection.
        for (int i = 0; i < 100; i++) { try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(200); } }
        // cert-sync adds the fixture's CA certificate to the current user's Mono trust store.
        Run("cert-sync", "--user ca/ca.crt", folder);
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
    }
    /// <summary>
    /// Reads all standard output before waiting, so a full pipe cannot stall the child, then
    /// requires exit code 0.
    /// </summary>
    public static void Run(string file, string args, string folder) { using (Process p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true })) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); } }
    public void Dispose() { server.Kill(); }
}

public class ServerTests : IClassFixture<StandIn>
{
    const string Refusal = "Licença recusada: este servidor de licenças substituto não emite nem renova assinaturas.";

    [Fact]
    public void ActivationIsRefusedAndCollectionStopsAtLicenceCheck()
    {
        Storage store = Fixture.NewStore(); Fixture.Company(store);
        LicenseClient license = new LicenseClient(store, PinnedKey.Xml);
        Assert.Equal(Refusal, Assert.Throws<Exception>(() => license.Activate("CODIGO-123")).Message);
        // A device token is set so the engine gets past activation to the licence check.
        store.State.DeviceToken = new string('a', 64);
        Engine engine = new Engine(store, license);
        engine.Run(null).Wait();
        // The refusal ends up in both the engine status and the saved licence message, and nothing
        // is collected.
        Assert.Equal(Refusal, engine.Status);
        Assert.Equal(Refusal, store.State.LicenseMessage);
        Assert.Empty(store.Documents);
    }

    [Fact]
    public void CollectionBehindLicenceFilesStandInDocumentsOnce()
    {
        string dir = Path.Combine(Path.GetTempPath(), "drarevio-cert-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        // Self-signed certificate valid for 30 days, whose subject name carries Own's CNPJ.
        StandIn.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=CLIENTE:" + Fixture.Own + " -keyout k.pem -out c.pem", dir);
        // Packed as a password-protected PKCS#12 file using OpenSSL's legacy algorithms.
        StandIn.Run("openssl", "pkcs12 -export -legacy -in c.pem -inkey k.pem -out a1.pfx -passout pass:1234", dir);
        X509Certificate2 a1 = new X509Certificate2(Path.Combine(dir, "a1.pfx"), "1234", X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
        // Installed in the user's personal store, where Certificates.Get looks; the finally block
        // removes it.
        using (X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) { my.Open(OpenFlags.ReadWrite); my.Add(a1); }
        try
        {
            Storage store = Fixture.NewStore(); Company c = Fixture.Company(store); c.Thumbprint = a1.Thumbprint;
            // The first pass must add four documents and the second none.
            for (int pass = 0; pass < 2; pass++)
            {
                int added = 0;
                // CTe sources are skipped, and each remaining source gets its certificate from
                // Certificates.Get.
                foreach (SourceState source in c.Sources.Where(s => s.Kind != "CTe"))
                    using (X509Certificate2 cert = Certificates.Get(c))
                    {
                        FiscalBatch batch;
                        // Pages through the source, committing each batch and moving Nsu to the
                        // batch's last NSU until HasMore is false.
                        do { batch = FiscalClient.Collect(c, source, cert); added += store.Commit(c, source.Kind, batch.Items); source.Nsu = batch.LastNsu; } while (batch.HasMore);
                        // On the second pass, the last batch for each source must be empty.
                        Assert.True(batch.Empty || pass == 0);
                    }
                Assert.Equal(pass == 0 ? 4 : 0, added);
            }
            Assert.Equal(new[] { "NFSe/1", "NFe/1", "NFe/2", "NFe/3" }, store.Documents.Select(d => d.Kind + "/" + d.Nsu).OrderBy(s => s, StringComparer.Ordinal));
            // The first source ends at NSU 3, the highest collected, and that item is an event.
            Assert.Equal(3, c.Sources[0].Nsu);
            Assert.Equal("Evento", store.Documents.Single(d => d.Nsu == 3).Nature);
            c.Thumbprint = new string('0', 40);
            // After the thumbprint changes, Get throws a message that names the company.
            Assert.Contains("Cliente Teste", Assert.Throws<Exception>(() => Certificates.Get(c)).Message);
        }
        finally { using (X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) { my.Open(OpenFlags.ReadWrite); my.Remove(a1); } }
    }

    /// <summary>
    /// Builds a distribution response with the given status, last NSU, highest NSU and raw docZip
    /// elements.
    /// </summary>
    static byte[] Ret(string status, string ult, string max, string zips) { return Encoding.UTF8.GetBytes("<retDistDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\"><cStat>" + status + "</cStat><xMotivo>x</xMotivo><ultNSU>" + ult + "</ultNSU><maxNSU>" + max + "</maxNSU>" + zips + "</retDistDFeInt>"); }

    [Fact]
    public void ParsersGuardErrorPaths()
    {
        // An error status is reported with its code in parentheses.
        Assert.Contains("(656)", Assert.Throws<FiscalException>(() => FiscalClient.ParseSoap(Ret("656", "0", "0", ""), 0)).Message);
        // A last NSU above the highest, or below the NSU asked for, is refused as an inconsistent
        // sequence.
        Assert.Contains("sequência inconsistente", Assert.Throws<FiscalException>(() => FiscalClient.ParseSoap(Ret("138", "9", "5", ""), 0)).Message);
        Assert.Contains("sequência inconsistente", Assert.Throws<FiscalException>(() => FiscalClient.ParseSoap(Ret("137", "3", "5", ""), 4)).Message);
        string zip = "<docZip NSU=\"000000000000002\" schema=\"procNFe_v4.00.xsd\">" + Convert.ToBase64String(Fixture.Sample("NFe", 1).Xml) + "</docZip>";
        // A document's NSU must be above the one requested: NSU 2 is refused when asking after 2
        // and accepted when asking after 1.
        Assert.Equal("Documento fora da sequência de distribuição.", Assert.Throws<Exception>(() => FiscalClient.ParseSoap(Ret("138", "3", "3", zip), 2)).Message);
        Assert.Equal(2, FiscalClient.ParseSoap(Ret("138", "3", "5", zip), 1).Items.Single().Nsu);
        // This status with no documents is refused as an inconsistent batch.
        Assert.Contains("Lote inconsistente", Assert.Throws<FiscalException>(() => FiscalClient.ParseSoap(Ret("138", "3", "3", ""), 1)).Message);
        // ParseAdn refuses a body it can't recognize and reports HTTP 500 errors. A 404 saying no
        // document was found yields an empty batch, and an item whose NSU equals the requested one
        // is refused.
        Assert.Contains("não reconhecida", Assert.Throws<FiscalException>(() => FiscalClient.ParseAdn(502, "<html>erro</html>", 0)).Message);
        Assert.Contains("HTTP 500", Assert.Throws<FiscalException>(() => FiscalClient.ParseAdn(500, "{\"StatusProcessamento\":\"ERRO\"}", 0)).Message);
        Assert.True(FiscalClient.ParseAdn(404, "{\"StatusProcessamento\":\"NENHUM_DOCUMENTO_LOCALIZADO\",\"LoteDFe\":[]}", 7).Empty);
        Assert.Equal("Sequência NFS-e inválida.", Assert.Throws<Exception>(() => FiscalClient.ParseAdn(200, "{\"StatusProcessamento\":\"DOCUMENTOS_LOCALIZADOS\",\"LoteDFe\":[{\"NSU\":7,\"ArquivoXml\":\"<NFSe/>\"}]}", 7)).Message);
    }

    [Fact]
    public void DescribeSkipsOwnIssuedAndTellsSummaryEventAndUnknown()
    {
        FiscalItem nfe = Fixture.Sample("NFe", 1);
        // Describe returns null when the company is the document's emitter.
        Assert.Null(FiscalXml.Describe("99988877700002", "NFe", nfe));
        Document d = FiscalXml.Describe(Fixture.Own, "NFe", nfe);
        Assert.Equal(new object[] { "Documento", "35261299988877700002550010000001011000001010", "2026-12-01", "Fornecedor Alfa Ltda", "101", 150.00m }, new object[] { d.Nature, d.Key, d.Date, d.Emitter, d.Number, d.Value });
        // A resNFe summary is marked as still waiting for the full XML.
        Document summary = FiscalXml.Describe(Fixture.Own, "NFe", Fixture.Item(4, Encoding.UTF8.GetBytes("<resNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><chNFe>352612</chNFe><CNPJ>99988877700002</CNPJ><xNome>Alfa</xNome><dhEmi>2026-12-05T10:00:00-03:00</dhEmi><vNF>10.00</vNF></resNFe>")));
        Assert.Equal("Resumo", summary.Nature); Assert.Equal("Resumo — XML completo pendente", summary.Status);
        Document evento = FiscalXml.Describe(Fixture.Own, "NFe", Fixture.Sample("NFe", 3));
        Assert.Equal(new[] { "Evento", "110111", "2026-12-03" }, new[] { evento.Nature, evento.EventCode, evento.Date });
        // An XML root that is not expected for the kind is refused, with the root's name in the
        // message.
        Assert.Contains("não reconhecido: cteProc", Assert.Throws<Exception>(() => FiscalXml.Describe(Fixture.Own, "NFe", Fixture.Sample("CTe", 1))).Message);
        Assert.Equal("Serviços Gama Ltda", FiscalXml.Describe(Fixture.Own, "NFSe", Fixture.Sample("NFSe", 1)).Emitter);
    }
}
