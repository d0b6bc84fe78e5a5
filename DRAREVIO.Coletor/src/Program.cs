/*
 * Holds the desktop collector's startup code, its persisted data model, small value helpers and
 * the PDF pipeline. Main allows one instance per Windows user, builds Storage, LicenseClient,
 * Engine and MainForm, and can start hidden when given the --tray flag that Startup writes into
 * the per-user Run key. PdfBatch first reads the stored event XMLs to learn which documents were
 * cancelled or replaced. It then renders each document through a single long-lived Python process
 * driven by PdfWorker, one request line per reply line. Each rendered PDF is tied to its XML hash
 * and state by an index file, so an unchanged document is not rendered again and a PDF changed
 * outside the program is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CaldaTor
{
    public static class Startup
    {
        const string Run = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string Name = "DRAREVIOColetorFiscal";
        /// <summary>
        /// Reports false both when the value is missing and when the registry denies access; only
        /// those two security exceptions are caught, so any other failure propagates.
        /// </summary>
        public static bool Enabled { get { try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Run)) return key != null && key.GetValue(Name) != null; } catch (System.Security.SecurityException) { return false; } catch (UnauthorizedAccessException) { return false; } } }
        public static void Set(bool value)
        {
            // The executable path is quoted so paths with spaces survive, and --tray makes Main
            // hide the window at logon; DeleteValue with false does not throw when the value is
            // already absent.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Run))
                if (value) key.SetValue(Name, "\"" + Application.ExecutablePath + "\" --tray"); else key.DeleteValue(Name, false);
        }
    }

    public sealed class SourceState
    {
        public string Kind { get; set; }
        public long Nsu { get; set; }
        public DateTime NextAllowedUtc { get; set; }
        public DateTime LastSuccessUtc { get; set; }
        public string Message { get; set; }
        public int Failures { get; set; }
        /// <summary>
        /// Only Message gets a default; the DateTime fields start at DateTime.MinValue and Nsu and
        /// Failures at zero.
        /// </summary>
        public SourceState() { Message = "Aguardando primeira consulta"; }
    }

    public sealed class Company
    {
        public string Cnpj { get; set; }
        public string Name { get; set; }
        public string Uf { get; set; }
        public string Thumbprint { get; set; }
        public string CertificateKind { get; set; }
        public bool Enabled { get; set; }
        public List<SourceState> Sources { get; set; }
        public Company()
        {
            Enabled = true; CertificateKind = "A1"; Uf = "35";
            // Every new company gets exactly three sources, NFe, CTe and NFSe, each with its own
            // SourceState.
            Sources = new List<SourceState> { new SourceState { Kind = "NFe" }, new SourceState { Kind = "CTe" }, new SourceState { Kind = "NFSe" } };
        }
    }

    /// <summary>
    /// Sha256 is checked against the stored XML bytes before any use in PdfBatch, RelativePath also
    /// names the PDF index file, and Nature separates "Documento" records from "Evento" records.
    /// </summary>
    public sealed class Document
    {
        public string Id { get; set; }
        public string CompanyCnpj { get; set; }
        public string Kind { get; set; }
        public long Nsu { get; set; }
        public string Key { get; set; }
        public string Date { get; set; }
        public string Emitter { get; set; }
        public string Number { get; set; }
        public decimal Value { get; set; }
        public string Nature { get; set; }
        public string EventCode { get; set; }
        public string Status { get; set; }
        public string RelativePath { get; set; }
        public string Sha256 { get; set; }
        public string DownloadedUtc { get; set; }
    }

    public sealed class SignedLease
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    public sealed class Lease
    {
        public int version { get; set; }
        public string issuer { get; set; }
        public string audience { get; set; }
        public string licenseId { get; set; }
        public string deviceId { get; set; }
        public string label { get; set; }
        public long issuedAt { get; set; }
        public long refreshAfter { get; set; }
        public long validUntil { get; set; }
        public long subscriptionUntil { get; set; }
        public int maxCompanies { get; set; }
        public string[] cnpjs { get; set; }
    }

    public sealed class AppState
    {
        public int Version { get; set; }
        public string DeviceId { get; set; }
        public string DeviceToken { get; set; }
        public SignedLease Lease { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public DateTime LicenseRetryUtc { get; set; }
        public string LicenseMessage { get; set; }
        public bool Automatic { get; set; }
        public string DownloadRoot { get; set; }
        public List<Company> Companies { get; set; }
        public AppState()
        {
            // Each construction creates a fresh random DeviceId, so a deserializer that fills this
            // object keeps that value only if the stored data has no DeviceId.
            Version = 1; DeviceId = Guid.NewGuid().ToString(); Companies = new List<Company>(); Automatic = false;
            LicenseMessage = "Ative o aplicativo com o código fornecido pela DRAREVIO.";
        }
    }

    public sealed class FiscalItem { public long Nsu; public string Schema; public byte[] Xml; }
    public sealed class FiscalBatch
    {
        public long LastNsu;
        public long MaxNsu;
        public bool HasMore;
        public bool Empty;
        public string Message;
        public List<FiscalItem> Items = new List<FiscalItem>();
    }

    public static class Values
    {
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC; the cast truncates any fraction.
        /// </summary>
        public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        /// <summary>
        /// Null becomes empty, letters are upper-cased, and dots, slashes, hyphens and whitespace
        /// are removed, so "11.222.333/0001-81" becomes "11222333000181".
        /// </summary>
        public static string NormalizeCnpj(string input) { return System.Text.RegularExpressions.Regex.Replace((input ?? "").ToUpperInvariant(), "[./\\-\\s]", ""); }
        public static bool Cnpj(string value)
        {
            // Requires 12 upper-case alphanumerics followed by 2 digits, and rejects strings made
            // of a single repeated character such as fourteen zeros.
            if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Z0-9]{12}[0-9]{2}$") || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(value)) == 1) return false;
            // Weights run 2 to 9 from the rightmost character and wrap back to 2; each character
            // counts as its code minus 48, so a letter such as 'A' counts 17. A remainder below 2
            // yields "0", otherwise 11 minus the remainder.
            Func<string,string> digit=s=>{int w=2,sum=0;for(int i=s.Length-1;i>=0;i--){sum+=(s[i]-48)*w;if(++w==10)w=2;}int m=sum%11;return m<2?"0":(11-m).ToString(CultureInfo.InvariantCulture);};
            // The second check digit is computed over the base plus the first. For base
            // "112223330001" the weighted sum is 102, 102 % 11 = 3, and the digit is 8. With
            // "1122233300018" the sum is 120 and the remainder 10, giving 1, so "11222333000181"
            // passes.
            string b=value.Substring(0,12); return value==b+digit(b)+digit(b+digit(b));
        }
        /// <summary>
        /// Pads to 15 digits, so 42 becomes "000000000000042"; a negative value or one longer than
        /// 15 digits throws.
        /// </summary>
        public static string Nsu(long value) { if (value < 0 || value > 999999999999999L) throw new Exception("NSU fora do intervalo permitido."); return value.ToString("D15", CultureInfo.InvariantCulture); }
        public static string SafeText(string value, int max)
        {
            if (value == null) return "";
            // Strips control characters except tab, line feed and carriage return before
            // truncating, so max applies to the cleaned text.
            value = System.Text.RegularExpressions.Regex.Replace(value, "[\\x00-\\x08\\x0B\\x0C\\x0E-\\x1F]", "");
            return value.Length > max ? value.Substring(0, max) : value;
        }
    }

    public sealed class PdfWorker : IDisposable
    {
        /// <summary>
        /// A single child process is reused across Render calls, and the next call restarts it
        /// after it exits or is disposed.
        /// </summary>
        System.Diagnostics.Process process;
        public byte[] Render(string path, Document document, string state)
        {
            // Dispose first releases a dead process handle, then a fresh interpreter starts from
            // the engine folder beside the executable.
            if (process == null || process.HasExited) {
                Dispose(); string engine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotorPDF-2.0");
                var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(engine, "python.exe"), "-I -B -u fiscal_pdf.py") { WorkingDirectory = engine, UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true };
                // Standard error is read asynchronously with no handler, which discards it but
                // keeps a full stderr pipe from blocking the child.
                process = System.Diagnostics.Process.Start(info); process.BeginErrorReadLine();
            }
            string json = Storage.Json().Serialize(new {path, sha256=document.Sha256, kind=document.Kind, cancelled=state=="cancelled", state});
            // The JSON is sent as Base64 on one line, so newlines inside paths or values cannot
            // split the request the child reads line by line.
            process.StandardInput.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
            var read = process.StandardOutput.ReadLineAsync();
            // After 90 seconds the worker is killed, so a late reply cannot be taken as the answer
            // to the next request; the following call starts a new process.
            if (!read.Wait(TimeSpan.FromSeconds(90))) { Dispose(); throw new IOException("Tempo esgotado ao gerar o PDF."); }
            // A null or empty line means the child closed its output or replied with nothing.
            if (string.IsNullOrEmpty(read.Result)) throw new IOException("O motor de PDF não concluiu o documento.");
            var result = Storage.Json().Deserialize<Dictionary<string,string>>(read.Result);
            if (!result.ContainsKey("pdf")) throw new IOException("PDF: " + Values.SafeText(result.ContainsKey("error") ? result["error"] : "resposta inválida", 160));
            byte[] data = Convert.FromBase64String(result["pdf"]);
            // Accepts only data of at least 8 bytes that starts with the "%PDF-" header.
            if (data.Length < 8 || Encoding.ASCII.GetString(data, 0, 5) != "%PDF-") throw new IOException("PDF inválido.");
            return data;
        }
        /// <summary>
        /// Closing stdin lets the child end by itself; after one second it is killed. The handle is
        /// always disposed and cleared, even when the process state cannot be read.
        /// </summary>
        public void Dispose() { if (process == null) return; try { process.StandardInput.Close(); if (!process.HasExited && !process.WaitForExit(1000)) process.Kill(); } catch (InvalidOperationException) {} finally { process.Dispose(); process = null; } }
    }

    public sealed class PdfBatch : IDisposable
    {
        readonly Storage store; readonly PdfWorker worker = new PdfWorker();
        /// <summary>
        /// Both sets hold Scope plus access key strings, for example "11222333000181/NFe/" followed
        /// by the key.
        /// </summary>
        readonly HashSet<string> replaced = new HashSet<string>(StringComparer.Ordinal), cancelled = new HashSet<string>(StringComparer.Ordinal);
        public int XmlCount, PdfCount, Failures;
        public string LastError = "";
        public PdfBatch(Storage store, IEnumerable<Document> documents)
        {
            // Collects the company/kind scopes of the batch, then under store.Gate takes a
            // snapshot of all stored events in those scopes. An event whose XML fails its hash
            // check throws out of the constructor.
            this.store = store; HashSet<string> scopes = new HashSet<string>(documents.Select(Scope)); Document[] events;
            lock (store.Gate) events = store.Documents.Where(d => d.Nature == "Evento" && scopes.Contains(Scope(d))).ToArray();
            foreach (Document d in events) {
                byte[] data = VerifiedXml(d); System.Xml.Linq.XDocument xml = FiscalXml.Parse(data); string key = CancellationKey(xml, d.Kind);
                // An NFSe event carrying an e105102 element marks its key as replaced; every other
                // recognised event marks it as cancelled.
                if (key != "") (d.Kind == "NFSe" && FiscalXml.Element(xml, "e105102") != null ? replaced : cancelled).Add(Scope(d) + key);
            }
        }
        static string Scope(Document d) { return d.CompanyCnpj + "/" + d.Kind + "/"; }
        /// <summary>
        /// Returns "" for any XML that is not a recognised cancelling event. Any kind other than
        /// NFSe and NFe is read with the CTe namespace and element names.
        /// </summary>
        public static string CancellationKey(System.Xml.Linq.XDocument xml, string kind)
        {
            System.Xml.Linq.XElement root = xml.Root; if (root == null) return "";
            if (kind == "NFSe") { System.Xml.Linq.XNamespace ns="http://www.sped.fazenda.gov.br/nfse";
                if (root.Name != ns + "evento") return ""; System.Xml.Linq.XElement reg=(root.Element(ns+"infEvento")==null?null:root.Element(ns+"infEvento").Element(ns+"pedRegEvento")==null?null:root.Element(ns+"infEvento").Element(ns+"pedRegEvento").Element(ns+"infPedReg"));
                // For NFSe, infPedReg must contain one of the four listed event elements before
                // chNFSe is returned.
                if (reg==null||!reg.Elements().Any(x=>new[]{"e101101","e105102","e105104","e305101"}.Contains(x.Name.LocalName))) return "";
                return (string)reg.Element(ns+"chNFSe")??"";
            }
            bool nfe=kind=="NFe"; System.Xml.Linq.XNamespace n=nfe?"http://www.portalfiscal.inf.br/nfe":"http://www.portalfiscal.inf.br/cte";
            if (root.Name!=n+(nfe?"procEventoNFe":"procEventoCTe")) return "";
            System.Xml.Linq.XElement ret=root.Element(n+(nfe?"retEvento":"retEventoCTe")); System.Xml.Linq.XElement info=ret==null?null:ret.Element(n+"infEvento");
            // For NFe and CTe, the reply status must be 135 or 155 and the event type 110111 or
            // 110112.
            if (info==null || !new[]{"135","155"}.Contains((string)info.Element(n+"cStat")) || !new[]{"110111","110112"}.Contains((string)info.Element(n+"tpEvento"))) return "";
            return (string)info.Element(n+(nfe?"chNFe":"chCTe"))??"";
        }
        byte[] VerifiedXml(Document d)
        {
            byte[] data = File.ReadAllBytes(store.DocumentPath(d));
            if (Storage.Hash(data) != d.Sha256) throw new IOException("XML alterado no acervo, NSU " + d.Nsu + ".");
            return data;
        }
        static void CopyUnique(string target, byte[] data)
        {
            // Leaves an identical file in place, so repeated exports are harmless, and throws
            // rather than overwrite different content.
            if (File.Exists(target)) { if (Storage.Hash(File.ReadAllBytes(target)) != Storage.Hash(data)) throw new IOException("Há um arquivo diferente no destino: " + Path.GetFileName(target)); return; }
            Storage.Atomic(target, data);
        }
        public void ProcessDocument(Document d, string destination)
        {
            // PdfGate serialises rendering for everything that shares the store. Every exception
            // is counted and recorded, so one bad document does not stop the batch.
            lock (store.PdfGate) try {
                // Example stem: "11222333000181-NFe-000000000000042-" followed by the first 16
                // characters of the hash.
                string path = store.DocumentPath(d), stem = d.CompanyCnpj + "-" + d.Kind + "-" + Values.Nsu(d.Nsu) + "-" + d.Sha256.Substring(0, 16);
                // XML is exported for events and documents alike, but only "Documento" records go
                // on to get a PDF.
                if (destination != null) { CopyUnique(Path.Combine(destination, stem + ".xml"), VerifiedXml(d)); XmlCount++; }
                if (d.Nature != "Documento") return;
                string access = d.Key;
                // The XML is parsed only when some cancellation exists; the Id attribute with its
                // first three characters removed replaces d.Key as the lookup key.
                if (cancelled.Count + replaced.Count > 0) { var xml = FiscalXml.Parse(VerifiedXml(d)); var node = FiscalXml.Element(xml, d.Kind == "NFe" ? "infNFe" : d.Kind == "CTe" ? "infCte" : "infNFSe"); string id = node == null ? null : (string)node.Attribute("Id"); if (id != null && id.Length > 3) access = id.Substring(3); }
                // Replaced takes priority over cancelled when a key appears in both sets.
                string state = replaced.Contains(Scope(d) + access) ? "replaced" : cancelled.Contains(Scope(d) + access) ? "cancelled" : "authorized";
                string target = Path.ChangeExtension(path, ".pdf"), index = Storage.Contained(Path.Combine(store.Root, "IndicePDF"), d.RelativePath + ".json");
                // Combining state and XML hash means a new cancellation or a changed XML forces a
                // new render.
                string meta = state + ":" + d.Sha256;
                Dictionary<string,string> current = File.Exists(index) ? Storage.Json().Deserialize<Dictionary<string,string>>(File.ReadAllText(index, Encoding.UTF8)) : null;
                string oldHash = current != null && current.ContainsKey("hash") ? current["hash"] : ""; string oldState = current != null && current.ContainsKey("state") ? current["state"] : "";
                byte[] data = File.Exists(target) ? File.ReadAllBytes(target) : null; string pending = index + ".pending";
                // A pending marker whose hash matches the PDF on disk means the PDF was written
                // but the index was not, so the marker is promoted to the index.
                if (data != null && File.Exists(pending)) { var snapshot = Storage.Json().Deserialize<Dictionary<string,string>>(File.ReadAllText(pending, Encoding.UTF8)); if (snapshot["hash"] == Storage.Hash(data)) { Storage.Atomic(index, File.ReadAllBytes(pending)); File.Delete(pending); oldHash = snapshot["hash"]; oldState = snapshot["state"]; } }
                // Writes go in the order pending marker, PDF, index, then marker removal, so an
                // interruption at any step is recoverable by the check above. An existing PDF with
                // no index, or with a hash that differs from the index, is refused and never
                // overwritten.
                if (data == null || oldState != meta || Storage.Hash(data) != oldHash) { if (data != null && oldHash != "" && Storage.Hash(data) != oldHash) throw new IOException("O PDF foi modificado fora do Coletor."); if (data != null && oldHash == "") throw new IOException("Já existe um PDF sem vínculo com o Coletor."); data = worker.Render(path, d, state); string dataHash=Storage.Hash(data); byte[] marker=System.Text.Encoding.UTF8.GetBytes(Storage.Json().Serialize(new{hash=dataHash,state=meta})); Storage.Atomic(pending, marker); WritePdf(target,data); Storage.Atomic(index,marker); File.Delete(pending); }
                // Exported PDF names get a "-cancelada" or "-substituida" suffix to match the
                // state.
                if (destination != null) CopyUnique(Path.Combine(destination, stem + (state == "cancelled" ? "-cancelada" : state == "replaced" ? "-substituida" : "") + ".pdf"), data);
                PdfCount++;
            } catch (Exception ex) { Failures++; LastError = "NSU " + d.Nsu + ": " + Values.SafeText(ex.Message, 190); }
        }
        static void WritePdf(string path, byte[] data)
        {
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Data is flushed to disk in a uniquely named temp file before it replaces or becomes
            // the target, so readers never see a partial PDF. The finally block removes the temp
            // file if the swap failed.
            try { using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        public void Dispose() { worker.Dispose(); }
    }

    static class Program {
        [STAThread]
        static void Main(string[] args)
        {
            // The culture and TLS settings apply to this thread and process, and
            // SetCompatibleTextRenderingDefault must run before any window is created.
            Thread.CurrentThread.CurrentCulture=CultureInfo.GetCultureInfo("pt-BR"); Thread.CurrentThread.CurrentUICulture=CultureInfo.GetCultureInfo("pt-BR"); ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // The mutex is named per Windows user in the session-local namespace and is held for
            // the whole run by the using block; a second instance shows a notice and exits.
            bool created; using (new Mutex(true, @"Local\DRAREVIOColetorFiscal-" + Environment.UserName, out created)) { if (!created) { MessageBox.Show("O DRAREVIO Coletor já está em execução. Abra-o pelo ícone próximo ao relógio do Windows.", "DRAREVIO Coletor"); return; }
            // The license client receives an RSA public key in XML form. With --tray the form
            // hides as soon as it is first shown, and any startup or run-time exception ends in a
            // message box truncated to 500 characters.
            try { string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DRAREVIO","ColetorFiscal"); Storage store=new Storage(root); LicenseClient license=new LicenseClient(store, @"<RSAKeyValue><Modulus>keQ8pEQ+Ux0Wh4BN7Fvc7eFlW1hSFkfHTTp13p8xe3ECSGiUP8xM1DvxsM3AmqeK3pc4bRMAaIkMAX8DxWyIFMjT6sFa3tymivmRZIyTEEPZLxd/GCFg6CdjRHr74EDns3lbZ3iIijCSDGhiWRKVANncdrTf7o2Sx6r4Jz78vY/8UCwIXTOz6TUdstr6gBcP5rMSeMQH9ly2fyoctXC51gNL35A85Ln2EhpvxYjg7FaarARofW6S8C8SoLt9i2DxskwgNQW1RcgcyEj+tZ8s/9uHlVz8Ejpq1Qu38GgWdzGdPoPdyJQQwMcfPFNPw8qTqp1F7SGYHe1qb5eEjcmUALo+g7h5dlzSWVZXLpG5V0DkP2oeumR/vn46MxK0mRIuua24ibBA5VI+XY0BTeP2P0yQOasjLCGpsx5OeZ3x9CiG68aeZ+LvULQZX+tPznkvyANr/l29vxv912wiEKuM0Pr6Qyn1FIKtKEtXIBXbVu2Xs48AqwJAiD43chkiO67V</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"); Engine engine=new Engine(store, license); using (MainForm form=new MainForm(store, license, engine)) { if (Array.IndexOf(args, "--tray") >= 0) form.Shown += delegate { form.Hide(); }; Application.Run(form); } }
            catch (Exception ex) { MessageBox.Show(Values.SafeText(ex.Message, 500), "DRAREVIO Coletor · atenção", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
