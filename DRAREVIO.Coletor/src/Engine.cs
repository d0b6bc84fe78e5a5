/*
 * Runs a background collection pass over enabled companies. Engine.Run snapshots the companies,
 * then for each fiscal source whose wait has elapsed it asks FiscalClient for up to 20 pages,
 * commits the items to the store, advances the source's sequence counter, and finally renders
 * pending documents through PdfBatch. FiscalClient builds SOAP requests for NFe and CTe or a REST
 * query for NFS-e, sends them through Network.Send and validates each reply into a FiscalBatch.
 * FiscalXml supplies bounded reading, restricted XML parsing, payload decoding and the mapping of
 * one received XML into a Document record. Source state changed during a page is updated under
 * store.Gate and saved immediately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace CaldaTor
{
    /// <summary>
    /// Coordena a verificação automática das empresas habilitadas.
    /// Consulta NFe/CTe/NFS-e, grava os documentos recebidos e gera os PDFs pendentes.
    /// </summary>
    public sealed class Engine
    {
        private readonly Storage store;
        private readonly LicenseClient license;
        /// <summary>
        /// Run flag: 1 while a pass is running, 0 otherwise; it is changed only through Interlocked
        /// so two callers cannot start overlapping passes.
        /// </summary>
        private int busy;
        /// <summary>
        /// Set by Stop and checked between companies, sources, pages and PDFs; volatile so the
        /// worker thread sees it without a lock. A page already in flight finishes before the loop
        /// notices it.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// CompareExchange with equal values serves as an atomic read of busy; it never changes the
        /// flag.
        /// </summary>
        public bool Busy { get { return Interlocked.CompareExchange(ref busy, 0, 0) == 1; } }
        /// <summary>
        /// Last text passed to Notify; it is written from the worker thread, so readers may see it
        /// change at any time.
        /// </summary>
        public string Status = "Pronto para configurar";
        /// <summary>
        /// Raised after every status change and once more when a pass ends; handlers run on the
        /// worker thread, not on the caller's.
        /// </summary>
        public event Action Changed;
        public Engine(Storage storage, LicenseClient licensing) { store = storage; license = licensing; }
        /// <summary>
        /// The delegate is copied to a local first, so a handler removed between the null check and
        /// the call cannot cause a NullReferenceException.
        /// </summary>
        private void Notify(string text) { Status = text; Action c = Changed; if (c != null) c(); }
        /// <summary>
        /// Only requests a stop; the running pass exits at its next check and reports a paused
        /// status.
        /// </summary>
        public void Stop() { stopping = true; }

        /// <summary>
        /// Starts one pass on the thread pool. It covers only the company whose Cnpj equals
        /// selected, or every enabled company when selected is null. The returned task does not
        /// fault, because errors are caught and shown in Status, and busy is released in a finally
        /// block so a failing pass does not block later runs.
        /// </summary>
        public System.Threading.Tasks.Task Run(string selected)
        {
            // If a pass is already running, this returns an already completed task instead of
            // queueing a second pass; callers can tell the two cases apart only through Busy.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) { return System.Threading.Tasks.Task.FromResult(0); }
            // Cleared here, after this call has won the flag, so a Stop sent to an earlier pass
            // does not cancel this one.
            stopping = false;
            return System.Threading.Tasks.Task.Run(delegate()
            {
                try
                {
                    Notify("Conferindo assinatura…");
                    // When the license refresh fails, the pass ends before any query and shows the
                    // store's license message.
                    if (!license.Refresh(false)) { Notify(store.State.LicenseMessage); return; }
                    Company[] companies;
                    // Companies are copied to an array under the gate, so later edits of the list
                    // do not disturb the loop.
                    lock (store.Gate) { companies = store.State.Companies.Where(delegate(Company c) { return c.Enabled && (selected == null || selected == c.Cnpj); }).ToArray(); }
                    int addedXml = 0;
                    int pdfs = 0;
                    int pdfFailures = 0;
                    string lastPdfError = "";
                    foreach (Company c in companies)
                    {
                        if (stopping) { break; }
                        // A company the license does not allow gets this message on every source
                        // and is skipped, including its PDF step.
                        if (!license.Allows(c.Cnpj)) { foreach (SourceState s in c.Sources) { s.Message = "CNPJ não autorizado na assinatura."; } continue; }
                        foreach (SourceState source in c.Sources)
                        {
                            if (stopping) { break; }
                            // Sources still inside a wait window are skipped for this pass; the
                            // window may come from a success, from paging or from failure backoff.
                            if (source.NextAllowedUtc > DateTime.UtcNow) { continue; }
                            try
                            {
                                // The certificate is loaded once per source and disposed after all
                                // of that source's pages.
                                using (X509Certificate2 cert = Certificates.Get(c))
                                {
                                    // At most 20 pages are fetched per source in one pass; a
                                    // source with more pending documents is picked up again after
                                    // its one-minute wait.
                                    for (int page = 0; page < 20 && !stopping; page++)
                                    {
                                        // The license is checked again before every page, so a
                                        // withdrawn authorization stops paging through the catch
                                        // block below.
                                        if (!license.Allows(c.Cnpj)) { throw new Exception("Assinatura sem autorização para esta empresa."); }
                                        lock (store.Gate)
                                        {
                                            // The wait is reserved before the network call: if the
                                            // call never completes, the stored value still holds
                                            // the source back for an hour.
                                            source.NextAllowedUtc = DateTime.UtcNow.AddHours(1);
                                            source.Message = "Consultando…";
                                            store.State.LastSeenUtc = DateTime.UtcNow;
                                            store.Save();
                                        }
                                        Notify("Consultando " + c.Name + " · " + source.Kind + "…");
                                        // The network call runs outside the gate, so other threads
                                        // can use the store during the round trip.
                                        FiscalBatch batch = FiscalClient.Collect(c, source, cert);
                                        lock (store.Gate)
                                        {
                                            // The sequence counter advances only after Commit
                                            // returns; if Commit throws, the catch keeps the old
                                            // Nsu and the same page is fetched again later.
                                            addedXml += store.Commit(c, source.Kind, batch.Items);
                                            source.Nsu = batch.LastNsu;
                                            source.LastSuccessUtc = DateTime.UtcNow;
                                            source.Failures = 0;
                                            source.Message = batch.Empty ? "Atualizado. Nenhum novo documento disponível." : batch.Items.Count + " registro(s) recebido(s).";
                                            // Another page is due after one minute when the
                                            // service reports more; otherwise the next check is an
                                            // hour away.
                                            source.NextAllowedUtc = batch.HasMore ? DateTime.UtcNow.AddMinutes(1) : DateTime.UtcNow.AddHours(1);
                                            store.Save();
                                        }
                                        Notify("Documentos salvos: " + addedXml);
                                        // Paging ends as soon as the service reports nothing more;
                                        // otherwise the next page starts from the updated Nsu.
                                        if (!batch.HasMore) { break; }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                lock (store.Gate)
                                {
                                    // The failure count is capped at 8 and reset to 0 on the next
                                    // success.
                                    source.Failures = Math.Min(8, source.Failures + 1);
                                    FiscalException fe = ex as FiscalException;
                                    // A FiscalException carries its own wait. Other errors back
                                    // off by failure count: counts 1, 2 and 3 give 3600, 7200 and
                                    // 14400 seconds. From 4 onward the shift stays at 3, which
                                    // gives 28800, and the 21600 cap reduces that to six hours.
                                    int wait = fe == null ? Math.Min(21600, 3600 * (1 << Math.Min(3, source.Failures - 1))) : fe.WaitSeconds;
                                    source.NextAllowedUtc = DateTime.UtcNow.AddSeconds(wait);
                                    source.Message = Values.SafeText(ex.Message, 350);
                                    store.Save();
                                }
                                Notify(c.Name + " · " + source.Kind + ": " + source.Message);
                            }
                        }
                        // After the sources, every record that store.Query returns for this
                        // company with Nature Documento goes to PdfBatch; summaries and events are
                        // left out.
                        Document[] pending = store.Query(c.Cnpj, null, null, null, null).Where(delegate(Document d) { return d.Nature == "Documento"; }).ToArray();
                        using (PdfBatch pb = new PdfBatch(store, pending))
                        {
                            // A stop ends the PDF loop, but the counts for documents already
                            // processed are still added.
                            foreach (Document d in pending) { if (stopping) { break; } pb.ProcessDocument(d, null); }
                            pdfs += pb.PdfCount;
                            pdfFailures += pb.Failures;
                            // Only the error from the last company that had PDF failures is kept
                            // for the final message.
                            if (pb.Failures > 0) { lastPdfError = pb.LastError; }
                        }
                    }
                    // The final save runs whether the pass finished or was stopped.
                    store.Save();
                    Notify(stopping ? "Coleta pausada. Documentos e sequência preservados." : "Verificação finalizada · " + addedXml + " novo(s) XML(s). PDFs disponíveis: " + pdfs + ". " + (pdfFailures == 0 ? "" : pdfFailures + " pendente(s). " + lastPdfError));
                }
                catch (Exception ex) { Notify("Coleta interrompida: " + Values.SafeText(ex.Message, 250)); }
                finally { Interlocked.Exchange(ref busy, 0); Action c = Changed; if (c != null) c(); }
            });
        }
    }

    /// <summary>
    /// A failure that tells Engine how many seconds to wait before retrying the source. Every
    /// FiscalException thrown in this file asks for 3600.
    /// </summary>
    public sealed class FiscalException : Exception
    {
        public readonly int WaitSeconds;
        public FiscalException(string message, int wait = 3600) : base(message) { WaitSeconds = wait; }
    }

    /// <summary>
    /// Status code and body of one response; the body has already been read under
    /// FiscalXml.XmlLimit.
    /// </summary>
    public sealed class HttpResult
    {
        public int Status;
        public byte[] Bytes;
    }

    public static class Network
    {
        /// <summary>
        /// Sends a GET when body is null and a UTF-8 POST otherwise. HTTP error responses do not
        /// throw: their status and body are returned for the caller to judge. Only a failure with
        /// no response at all becomes an exception, and redirects are neither followed nor
        /// accepted.
        /// </summary>
        public static HttpResult Send(string url, string body, string contentType, X509Certificate2 certificate, string bearer)
        {
            Uri uri = new Uri(url);
            // Only https URLs are accepted; any other scheme throws before a request is created.
            if (uri.Scheme != "https") { throw new Exception("A conexão exige HTTPS."); }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = body == null ? "GET" : "POST";
            // Redirects are not followed, so a 3xx response surfaces here and is rejected further
            // down.
            req.AllowAutoRedirect = false;
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = "DRAREVIO-Coletor/1.0";
            req.Accept = "application/json, application/xml, text/xml";
            req.Proxy = WebRequest.DefaultWebProxy;
            // This sets a process-wide ServicePointManager flag, not one for this request alone,
            // so it affects every later HTTPS connection in the process.
            ServicePointManager.CheckCertificateRevocationList = true;
            if (certificate != null)
            {
                req.ClientCertificates.Add(certificate);
                // When a client certificate is in use, KeepAlive is turned off so the connection
                // closes after this request.
                req.KeepAlive = false;
            }
            if (bearer != null) { req.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer; }
            if (body != null)
            {
                req.ContentType = contentType;
                byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream stream = req.GetRequestStream()) { stream.Write(data, 0, data.Length); }
            }
            HttpWebResponse response;
            // GetResponse throws WebException for 4xx and 5xx. The handler keeps the attached
            // response, so its status and body are returned like any other.
            try { response = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) { throw new Exception("Não foi possível conectar. Confira a internet, a data do Windows e o certificado conectado."); } }
            using (response)
            {
                if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400) { throw new Exception("Redirecionamento do serviço bloqueado. Solicite a atualização do endereço à DRAREVIO."); }
                using (Stream stream = response.GetResponseStream())
                {
                    HttpResult result = new HttpResult();
                    result.Status = (int)response.StatusCode;
                    // A body larger than XmlLimit (10485760 bytes) throws instead of being cut
                    // short.
                    result.Bytes = FiscalXml.ReadBounded(stream, FiscalXml.XmlLimit);
                    return result;
                }
            }
        }
    }

    /// <summary>
    /// Chooses the transport by source kind and turns each reply into a validated FiscalBatch. It
    /// does not change the source; Engine decides what to store and when to advance.
    /// </summary>
    public static class FiscalClient
    {
        public static FiscalBatch Collect(Company c, SourceState source, X509Certificate2 certificate)
        {
            // NFSe goes to the national REST endpoint; every other kind goes to Soap, which
            // rejects anything except NFe and CTe.
            return source.Kind == "NFSe" ? Adn(c, source, certificate) : Soap(c, source, certificate);
        }

        /// <summary>
        /// Builds a SOAP 1.2 envelope that asks for documents after the source's current Nsu for
        /// the company's CNPJ and Uf, posts it with the client certificate, and parses the reply
        /// against that same Nsu.
        /// </summary>
        private static FiscalBatch Soap(Company c, SourceState source, X509Certificate2 cert)
        {
            bool nfe = source.Kind == "NFe";
            if (!nfe && source.Kind != "CTe") { throw new Exception("Tipo de documento inválido."); }
            string ns = nfe ? "nfe" : "cte";
            string method = nfe ? "NFeDistribuicaoDFe" : "CTeDistribuicaoDFe";
            System.Xml.Linq.XNamespace x = "http://www.portalfiscal.inf.br/" + ns;
            System.Xml.Linq.XNamespace wsdl = x.NamespaceName + "/wsdl/" + method;
            System.Xml.Linq.XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
            // tpAmb is fixed at 1, and the schema version is 1.01 for NFe and 1.00 for CTe; ultNSU
            // is formatted by Values.Nsu.
            System.Xml.Linq.XElement inner = new System.Xml.Linq.XElement(x + "distDFeInt",
                new System.Xml.Linq.XAttribute("versao", nfe ? "1.01" : "1.00"), new System.Xml.Linq.XElement(x + "tpAmb", "1"), new System.Xml.Linq.XElement(x + "cUFAutor", c.Uf), new System.Xml.Linq.XElement(x + "CNPJ", c.Cnpj), new System.Xml.Linq.XElement(x + "distNSU", new System.Xml.Linq.XElement(x + "ultNSU", Values.Nsu(source.Nsu))));
            string operation = ns + "DistDFeInteresse";
            string requestText = new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement(soap + "Envelope", new System.Xml.Linq.XElement(soap + "Body", new System.Xml.Linq.XElement(wsdl + operation, new System.Xml.Linq.XElement(wsdl + (ns + "DadosMsg"), inner))))).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            string url = nfe ? "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx" : "https://www1.cte.fazenda.gov.br/CTeDistribuicaoDFe/CTeDistribuicaoDFe.asmx";
            // The SOAP action goes into the content type as an action parameter, as SOAP 1.2
            // expects.
            HttpResult http = Network.Send(url, requestText, "application/soap+xml; charset=utf-8; action=\"" + wsdl + "/" + operation + "\"", cert, null);
            // Any status other than 200 becomes a one-hour wait, including the error bodies that
            // Network.Send returns.
            if (http.Status != 200) { throw new FiscalException("O serviço " + source.Kind + " retornou HTTP " + http.Status + ". Nova tentativa após o intervalo de segurança.", 3600); }
            return ParseSoap(http.Bytes, source.Nsu);
        }

        /// <summary>
        /// Validates one distribution reply against previous, the Nsu sent in the request. For
        /// example, previous 100 with ultNSU 150 and maxNSU 300 gives LastNsu 150 and HasMore true,
        /// and every docZip must carry a distinct NSU from 101 to 150. Any broken rule throws, so
        /// the caller never advances its counter on a bad reply.
        /// </summary>
        public static FiscalBatch ParseSoap(byte[] bytes, long previous)
        {
            System.Xml.Linq.XDocument doc = FiscalXml.Parse(bytes);
            System.Xml.Linq.XElement root = FiscalXml.Element(doc, "retDistDFeInt");
            if (root == null)
            {
                // Alguns ambientes podem envolver o conteúdo em saída de serviço; trata apenas este caso como conteúdo XML tipado.
                System.Xml.Linq.XElement result = doc.Descendants().FirstOrDefault(delegate(System.Xml.Linq.XElement e) { return e.Name.LocalName.EndsWith("Result") && !e.HasElements; });
                if (result != null)
                {
                    // The leaf's text is parsed as a second XML document under the same limits.
                    doc = FiscalXml.Parse(System.Text.Encoding.UTF8.GetBytes(result.Value));
                    root = doc.Root;
                }
            }
            if (root == null || root.Name.LocalName != "retDistDFeInt") { throw new FiscalException("O serviço não retornou uma resposta de distribuição reconhecida.", 3600); }
            string status = FiscalXml.Text(root, "cStat");
            string motive = Values.SafeText(FiscalXml.Text(root, "xMotivo"), 180);
            // Code 656 gets its own message; every code other than 137 and 138 is rejected with
            // the service's reason.
            if (status == "656") { throw new FiscalException("Consulta bloqueada pelo serviço (656). Aguarde uma hora e confira se outro coletor consulta este CNPJ.", 3600); }
            if (status != "137" && status != "138") { throw new FiscalException("Distribuição recusada (" + status + "): " + motive, 3600); }
            long next = ParseNsu(FiscalXml.Text(root, "ultNSU"));
            long max = ParseNsu(FiscalXml.Text(root, "maxNSU"));
            // ultNSU may not fall below the Nsu that was sent, nor rise above maxNSU.
            if (next < previous || next > max) { throw new FiscalException("O serviço devolveu uma sequência inconsistente. O controle anterior foi preservado.", 3600); }
            FiscalBatch batch = new FiscalBatch();
            batch.LastNsu = next;
            batch.MaxNsu = max;
            batch.HasMore = next < max;
            // Status 137 marks an empty batch; status 138 must carry documents, which is checked
            // after the loop.
            batch.Empty = status == "137";
            batch.Message = motive;
            long bytesSoFar = 0;
            foreach (System.Xml.Linq.XElement d in root.Descendants().Where(delegate(System.Xml.Linq.XElement e) { return e.Name.LocalName == "docZip"; }))
            {
                System.Xml.Linq.XAttribute nsuAttr = d.Attribute("NSU");
                if (nsuAttr == null) { throw new Exception("Documento sem NSU."); }
                long id = ParseNsu(nsuAttr.Value);
                // Each NSU must lie above previous and at most next, and must appear only once.
                if (id <= previous || id > next || batch.Items.Any(delegate(FiscalItem i) { return i.Nsu == id; })) { throw new Exception("Documento fora da sequência de distribuição."); }
                byte[] xml = FiscalXml.Decode(d.Value);
                bytesSoFar += xml.Length;
                // More than 52428800 decoded bytes in total, or more than 50 items, rejects the
                // whole batch.
                if (bytesSoFar > 52428800 || batch.Items.Count >= 50) { throw new Exception("Lote acima do limite de segurança."); }
                batch.Items.Add(new FiscalItem { Nsu = id, Schema = (string)d.Attribute("schema") ?? "", Xml = xml });
            }
            // Cross-checks: 138 needs items, 137 must have none, and a batch that claims more must
            // have moved the counter, which prevents endless re-fetching of the same NSU.
            if ((status == "138" && batch.Items.Count == 0) || (status == "137" && batch.Items.Count > 0) || (batch.HasMore && next == previous)) { throw new FiscalException("Lote inconsistente. Nenhum controle foi avançado.", 3600); }
            return batch;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign, spaces or separators, and the value
        /// is limited to 0 through 999999999999999.
        /// </summary>
        public static long ParseNsu(string text)
        {
            long value;
            if (!long.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value) || value < 0 || value > 999999999999999) { throw new Exception("NSU inválido na resposta."); }
            return value;
        }

        /// <summary>
        /// Queries the national NFS-e endpoint with a GET from the source's Nsu, passing the CNPJ
        /// escaped in the query string.
        /// </summary>
        private static FiscalBatch Adn(Company c, SourceState s, X509Certificate2 cert)
        {
            HttpResult http = Network.Send("https://adn.nfse.gov.br/contribuintes/DFe/" + s.Nsu.ToString(System.Globalization.CultureInfo.InvariantCulture) + "?lote=true&cnpjConsulta=" + Uri.EscapeDataString(c.Cnpj), null, null, cert, null);
            // The body is decoded as UTF-8 JSON. The HTTP status is passed along because a 404 can
            // still mean an empty result.
            return ParseAdn(http.Status, System.Text.Encoding.UTF8.GetString(http.Bytes), s.Nsu);
        }

        /// <summary>
        /// Returns the value as invariant text, or an empty string when the key is missing or its
        /// value is null.
        /// </summary>
        private static string Field(IDictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Maps the NFS-e JSON reply. NENHUM_DOCUMENTO_LOCALIZADO with HTTP 200 or 404 yields an
        /// empty batch that keeps previous. DOCUMENTOS_LOCALIZADOS with 200 yields items. Any other
        /// combination throws with a one-hour wait.
        /// </summary>
        public static FiscalBatch ParseAdn(int http, string json, long previous)
        {
            IDictionary<string, object> root;
            // Parse errors become a FiscalException, so the source waits an hour instead of
            // following the generic backoff.
            try { root = Storage.Json().DeserializeObject(json) as IDictionary<string, object>; }
            catch { throw new FiscalException("Resposta NFS-e não reconhecida (HTTP " + http + ").", 3600); }
            if (root == null) { throw new FiscalException("Resposta NFS-e vazia.", 3600); }
            string statusDoc = Field(root, "StatusProcessamento");
            if (statusDoc == "NENHUM_DOCUMENTO_LOCALIZADO" && (http == 200 || http == 404))
            {
                object noBatch;
                // A no-documents status that still carries a non-empty LoteDFe is treated as
                // inconsistent.
                if (root.TryGetValue("LoteDFe", out noBatch) && noBatch is object[] && ((object[])noBatch).Length > 0) { throw new FiscalException("Resposta NFS-e inconsistente.", 3600); }
                return new FiscalBatch { LastNsu = previous, MaxNsu = previous, Empty = true, Message = "Nenhum novo documento disponível no ambiente nacional." };
            }
            if (http != 200 || statusDoc != "DOCUMENTOS_LOCALIZADOS") { throw new FiscalException("NFS-e: consulta não concluída (HTTP " + http + ", " + Values.SafeText(statusDoc, 70) + "). Consulte a cobertura do município e a autorização do certificado.", 3600); }
            object wrapped;
            if (!root.TryGetValue("LoteDFe", out wrapped) || !(wrapped is object[])) { throw new FiscalException("Lote NFS-e não reconhecido.", 3600); }
            // HasMore is true for every non-empty batch, so the engine asks again after a minute
            // until the service answers with no documents.
            FiscalBatch batch = new FiscalBatch(); batch.LastNsu = previous; batch.HasMore = true; batch.Message = "Documentos recebidos do ambiente nacional.";
            long bytesSoFar = 0;
            foreach (object item in (object[])wrapped)
            {
                IDictionary<string, object> d = item as IDictionary<string, object>;
                if (d == null) { throw new Exception("Documento NFS-e inválido."); }
                long nsu = ParseNsu(Field(d, "NSU"));
                // Unlike the SOAP path there is no upper bound here; NSUs only need to be above
                // previous and distinct.
                if (nsu <= previous || batch.Items.Any(delegate(FiscalItem i) { return i.Nsu == nsu; })) { throw new Exception("Sequência NFS-e inválida."); }
                byte[] xml = FiscalXml.Decode(Field(d, "ArquivoXml"));
                bytesSoFar += xml.Length;
                if (bytesSoFar > 52428800 || batch.Items.Count >= 50) { throw new Exception("Lote NFS-e acima do limite."); }
                // LastNsu becomes the largest NSU received, whatever its position in the array;
                // for example, previous 10 with items 12 and 11 gives LastNsu 12.
                batch.Items.Add(new FiscalItem { Nsu = nsu, Schema = Field(d, "TipoDocumento"), Xml = xml }); batch.LastNsu = Math.Max(batch.LastNsu, nsu);
            }
            if (batch.Items.Count == 0) { throw new FiscalException("O serviço informou documentos, mas não enviou o lote.", 3600); }
            // This reply reports no maximum, so MaxNsu simply mirrors LastNsu.
            batch.MaxNsu = batch.LastNsu;
            return batch;
        }
    }

    /// <summary>
    /// Size limits and XML helpers shared by both transports and by Describe.
    /// </summary>
    public static class FiscalXml
    {
        /// <summary>
        /// 10485760 bytes caps response bodies, decompressed payloads and parsed documents.
        /// </summary>
        public const int XmlLimit = 10485760;
        /// <summary>
        /// Copies the stream into memory in 16384-byte chunks and throws as soon as the total would
        /// pass max. For example, with max 20000 the first 16384-byte chunk is kept, and a second
        /// full chunk, which would make 32768, throws.
        /// </summary>
        public static byte[] ReadBounded(Stream stream, int max)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[16384]; int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (ms.Length + n > max) { throw new Exception("Resposta maior que o limite de segurança. A coleta foi interrompida sem avançar o controle."); }
                    ms.Write(buffer, 0, n);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Rejects oversized input, forbids DTDs, resolves no external resources and allows no
        /// entity expansion.
        /// </summary>
        public static System.Xml.Linq.XDocument Parse(byte[] bytes)
        {
            if (bytes.Length > XmlLimit) { throw new Exception("XML acima do limite permitido."); }
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.MaxCharactersInDocument = XmlLimit;
            settings.MaxCharactersFromEntities = 0;
            using (MemoryStream ms = new MemoryStream(bytes))
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(ms, settings)) { return System.Xml.Linq.XDocument.Load(reader); }
        }

        /// <summary>Aceita o XML direto, o base64 do retorno fiscal ou o conteúdo GZip aninhado dentro do webservice.</summary>
        public static byte[] Decode(string text)
        {
            // A limit of 14680064 characters bounds the encoded text before any decoding.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 14680064) { throw new Exception("Documento fiscal vazio ou muito grande."); }
            byte[] raw;
            // Text that starts with '<' after leading whitespace is taken as XML; anything else
            // must be base64, or FromBase64String throws.
            if (text.TrimStart().StartsWith("<")) { raw = System.Text.Encoding.UTF8.GetBytes(text); }
            else { raw = Convert.FromBase64String(text); }
            // 0x1f 0x8b is the GZip header; compressed data is inflated under XmlLimit.
            if (raw.Length >= 2 && raw[0] == 0x1f && raw[1] == 0x8b)
            {
                using (MemoryStream compressed = new MemoryStream(raw))
                using (System.IO.Compression.GZipStream g = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Decompress))
                { raw = ReadBounded(g, XmlLimit); }
            }
            // The result is parsed only to prove the bytes are well-formed XML; it is then dropped
            // and the raw bytes are returned.
            Parse(raw);
            return raw;
        }

        /// <summary>
        /// Matches on local name only, so namespaces are ignored; it returns the first match in
        /// document order, or null.
        /// </summary>
        public static System.Xml.Linq.XElement Element(System.Xml.Linq.XContainer root, string name)
        {
            return root.Descendants().FirstOrDefault(delegate(System.Xml.Linq.XElement e) { return e.Name.LocalName == name; });
        }
        /// <summary>
        /// Tries the names in order and returns the trimmed text of the first element found, or an
        /// empty string.
        /// </summary>
        public static string Text(System.Xml.Linq.XContainer root, params string[] names)
        {
            foreach (string name in names) { System.Xml.Linq.XElement e = Element(root, name); if (e != null) { return Values.SafeText(e.Value.Trim(), 512); } }
            return "";
        }

        /// <summary>
        /// Keeps the first ten characters when they form yyyy-MM-dd, so a full timestamp becomes
        /// its date part; anything else gives an empty string.
        /// </summary>
        private static string Date(string value)
        {
            DateTime d;
            if (value.Length >= 10 && DateTime.TryParseExact(value.Substring(0, 10), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) { return d.ToString("yyyy-MM-dd"); }
            return "";
        }

        /// <summary>
        /// Turns one received item into a Document record. It throws for a zero NSU or for a root
        /// element not listed for the kind, and returns null for a non-event document whose issuer
        /// CNPJ equals cnpj.
        /// </summary>
        public static Document Describe(string cnpj, string kind, FiscalItem item)
        {
            Values.Nsu(item.Nsu);
            if (item.Nsu == 0) { throw new Exception("Documento sem NSU."); }
            System.Xml.Linq.XDocument doc = Parse(item.Xml);
            if (doc.Root == null) { throw new Exception("XML sem conteúdo."); }
            string root = doc.Root.Name.LocalName;
            // A root name starting with res marks a summary; a root name containing evento, or an
            // infEvento element, marks an event.
            bool summary = root.StartsWith("res", StringComparison.OrdinalIgnoreCase);
            bool eventXml = root.IndexOf("evento", StringComparison.OrdinalIgnoreCase) >= 0 || Element(doc, "infEvento") != null;
            bool valid = (kind == "NFe" && (root == "nfeProc" || root == "procNFe" || root == "resNFe" || eventXml)) || (kind == "CTe" && (root == "cteProc" || root == "procCTe" || root == "resCTe" || eventXml)) || (kind == "NFSe" && (root == "NFSe" || root == "CompNfse" || eventXml));
            if (!valid) { throw new Exception("Formato de documento ainda não reconhecido: " + Values.SafeText(root, 60) + ". O NSU foi preservado para análise."); }
            System.Xml.Linq.XElement issuer = Element(doc, kind == "NFSe" ? "prest" : "emit");
            if (issuer == null && kind == "NFSe") { issuer = Element(doc, "emit"); }
            // Non-event documents issued by the company itself produce null instead of a record.
            if (!eventXml && issuer != null && Text(issuer, "CNPJ") == cnpj) { return null; }
            string key = Text(doc, kind == "NFe" ? "chNFe" : (kind == "CTe" ? "chCTe" : "chNFSe"));
            // Without an access-key element, the key falls back to the Id attribute of the inf
            // element, with its letter prefix removed.
            if (key.Length == 0)
            {
                System.Xml.Linq.XElement inf = Element(doc, kind == "NFe" ? "infNFe" : (kind == "CTe" ? "infCte" : "infNFSe"));
                if (inf != null && inf.Attribute("Id") != null)
                {
                    key = inf.Attribute("Id").Value;
                    foreach (string prefix in new string[] { "NFe", "CTe", "NFS" }) { if (key.StartsWith(prefix, StringComparison.Ordinal)) { key = key.Substring(prefix.Length); } }
                }
            }
            decimal value;
            // vServ is the fallback tag; when neither tag parses, value stays 0.
            decimal.TryParse(Text(doc, kind == "NFe" ? "vNF" : (kind == "CTe" ? "vTPrest" : "vLiq"), "vServ"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
            string status = summary ? "Resumo — XML completo pendente" : eventXml ? "Evento fiscal" : "XML recebido";
            // Id joins CNPJ, kind and NSU, so the same NSU under another kind or company gives a
            // different Id.
            return new Document { Id = cnpj + "/" + kind + "/" + item.Nsu, CompanyCnpj = cnpj, Kind = kind, Nsu = item.Nsu, Key = key, Date = Date(Text(doc, "dhEmi", "dEmi", "dhEvento", "dhRegEvento", "dhProc")), Emitter = issuer == null ? Text(doc, "xNome") : Text(issuer, "xNome"), Number = Text(doc, "nNF", "nCT", "nNFSe"), Value = value, Nature = summary ? "Resumo" : eventXml ? "Evento" : "Documento", EventCode = Text(doc, "tpEvento"), Status = status, Sha256 = Storage.Hash(item.Xml), DownloadedUtc = DateTime.UtcNow.ToString("o") };
        }
    }
}
