#!/usr/bin/env python3
"""Stand-in for the outside servers that DRAREVIO Coletor calls: the licence server (gestor.example),
the NF-e and CT-e distribution services (www1.nfe/www1.cte.fazenda.gov.br) and the NFS-e national API
(adn.nfse.gov.br). It is an HTTP proxy on 127.0.0.1: the collector reaches it with
http_proxy=http://127.0.0.1:PORT, and each CONNECT is answered over TLS with a certificate for that host,
signed by a CA of its own (ca/ca.crt beside this file, made once with openssl; trust it with
`cert-sync --user ca/ca.crt`). The licence server always refuses. The fiscal services answer from the
documents under DIR/CNPJ/KIND/NSU.xml (KIND: NFe, CTe, NFSe).

Usage: python3 servidor.py PORT DIR"""
import base64, datetime, gzip, http.server, json, os, re, socketserver, ssl, subprocess, sys, threading, types
import xml.etree.ElementTree as ET

HERE = os.path.dirname(os.path.abspath(__file__))
CA = os.path.join(HERE, "ca")
DOCS = sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "documentos")
LOCK = threading.Lock()
REFUSAL = "Licença recusada: este servidor de licenças substituto não emite nem renova assinaturas."


def openssl(*args):
    subprocess.run(["openssl"] + list(args), check=True, capture_output=True)


def certificate(host):
    """Returns the PEM files of a certificate for host signed by the stand-in's CA, made once."""
    with LOCK:
        os.makedirs(CA, exist_ok=True)
        ca_crt, ca_key = os.path.join(CA, "ca.crt"), os.path.join(CA, "ca.key")
        if not os.path.exists(ca_crt):
            openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_key, "-out", ca_crt, "-days", "3650",
                    "-subj", "/CN=DRAREVIO stand-in CA " + os.urandom(4).hex(), "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
        if host is None:
            return ca_crt, ca_key
        base = os.path.join(CA, re.sub(r"[^a-z0-9.-]", "_", host.lower()))
        if not os.path.exists(base + ".crt"):
            with open(base + ".ext", "w") as f:
                f.write("subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n" % host)
            openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", base + ".key", "-out", base + ".csr", "-subj", "/CN=" + host)
            openssl("x509", "-req", "-in", base + ".csr", "-CA", ca_crt, "-CAkey", ca_key, "-CAcreateserial", "-out", base + ".crt", "-days", "825", "-extfile", base + ".ext")
        return base + ".crt", base + ".key"


def held(cnpj, kind, after):
    """The documents of cnpj and kind above NSU after, as (nsu, bytes), and the highest NSU held."""
    folder = os.path.join(DOCS, re.sub(r"[^A-Z0-9]", "", cnpj.upper()), kind)
    found = sorted(int(n[:-4]) for n in os.listdir(folder) if n[:-4].isdigit() and n.endswith(".xml")) if os.path.isdir(folder) else []
    docs = []
    for nsu in [n for n in found if n > after][:50]:
        with open(os.path.join(folder, "%015d.xml" % nsu), "rb") as f:
            docs.append((nsu, f.read()))
    return docs, max(found + [0])


def packed(xml):
    return base64.b64encode(gzip.compress(xml)).decode("ascii")


def local(tag):
    return tag.rsplit("}", 1)[-1]


class Fiscal(http.server.BaseHTTPRequestHandler):
    """The requests that arrive inside the TLS tunnel."""
    protocol_version = "HTTP/1.1"

    def answer(self, status, body, kind):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)
        self.close_connection = True

    def do_GET(self):
        m = re.match(r"^/contribuintes/DFe/(\d+)\?(.*)$", self.path)
        if self.server.host != "adn.nfse.gov.br" or not m:
            return self.answer(404, json.dumps({"erro": "Recurso não encontrado."}), "application/json")
        query = dict(p.split("=", 1) for p in m.group(2).split("&") if "=" in p)
        docs, _ = held(query.get("cnpjConsulta", ""), "NFSe", int(m.group(1)))
        if not docs:
            return self.answer(404, json.dumps({"StatusProcessamento": "NENHUM_DOCUMENTO_LOCALIZADO", "LoteDFe": []}), "application/json")
        lote = [{"NSU": nsu, "TipoDocumento": "EVENTO" if "evento" in local(ET.fromstring(xml).tag).lower() else "NFSE", "ArquivoXml": packed(xml),
                 "DataHoraGeracao": datetime.datetime.now().isoformat(timespec="seconds")} for nsu, xml in docs]
        self.answer(200, json.dumps({"StatusProcessamento": "DOCUMENTOS_LOCALIZADOS", "LoteDFe": lote}), "application/json")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if self.server.host == "gestor.example":
            return self.answer(403, json.dumps({"error": REFUSAL}), "application/json")
        services = {"www1.nfe.fazenda.gov.br": ("nfe", "NFe", "1.01"), "www1.cte.fazenda.gov.br": ("cte", "CTe", "1.00")}
        if self.server.host not in services:
            return self.answer(404, "", "text/plain")
        ns, kind, version = services[self.server.host]
        request = next(e for e in ET.fromstring(body).iter() if local(e.tag) == "distDFeInt")
        value = lambda name: next((e.text or "").strip() for e in request.iter() if local(e.tag) == name)
        after = int(value("ultNSU"))
        docs, top = held(value("CNPJ"), kind, after)
        last = docs[-1][0] if docs else after
        zips = "".join('<docZip NSU="%015d" schema="%s">%s</docZip>' % (nsu, schema(xml), packed(xml)) for nsu, xml in docs)
        ret = ('<retDistDFeInt xmlns="http://www.portalfiscal.inf.br/%s" versao="%s"><tpAmb>1</tpAmb><verAplic>STAND-IN</verAplic><cStat>%s</cStat><xMotivo>%s</xMotivo>'
               '<dhResp>%s</dhResp><ultNSU>%015d</ultNSU><maxNSU>%015d</maxNSU>%s</retDistDFeInt>') % (
            ns, version, "138" if docs else "137", "Documento localizado" if docs else "Nenhum documento localizado",
            datetime.datetime.now().astimezone().isoformat(timespec="seconds"), last, max(top, last), "<loteDistDFeInt>%s</loteDistDFeInt>" % zips if docs else "")
        operation = ns + "DistDFeInteresse"
        self.answer(200, '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://www.w3.org/2003/05/soap-envelope"><soap:Body>'
                    '<%sResponse xmlns="http://www.portalfiscal.inf.br/%s/wsdl/%sDistribuicaoDFe"><%sResult>%s</%sResult></%sResponse></soap:Body></soap:Envelope>'
                    % (operation, ns, kind, operation, ret, operation, operation), "application/soap+xml; charset=utf-8")


def schema(xml):
    root = ET.fromstring(xml)
    name = {"nfeProc": "procNFe", "cteProc": "procCTe"}.get(local(root.tag), local(root.tag))
    return "%s_v%s.xsd" % (name, root.get("versao", "1.00"))


class Tunnel(socketserver.StreamRequestHandler):
    """The proxy: CONNECT host:443, then TLS with a certificate for host."""

    def handle(self):
        line = self.rfile.readline().decode("latin-1").split()
        while self.rfile.readline() not in (b"\r\n", b"\n", b""):
            pass
        if len(line) < 2 or line[0] != "CONNECT":
            self.wfile.write(b"HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
            return
        host = line[1].rsplit(":", 1)[0]
        self.wfile.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
        self.wfile.flush()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*certificate(host))
        try:
            tls = context.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            return
        Fiscal(tls, self.client_address, types.SimpleNamespace(host=host))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    certificate(None)
    with Server(("127.0.0.1", int(sys.argv[1])), Tunnel) as server:
        print("Substituto dos servidores em 127.0.0.1:%s, documentos em %s" % (sys.argv[1], DOCS), flush=True)
        server.serve_forever()
