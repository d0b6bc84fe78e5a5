"""Motor de PDF do DRAREVIO Coletor: DANFE (NF-e), DACTE (CT-e) e, por danfse.py, DANFSE (NFS-e).

Cada linha da entrada é o base64 de um JSON {path, sha256, kind, cancelled, state}; cada resposta é uma
linha JSON {"pdf": base64} ou {"error": texto}. Serve até a entrada se fechar."""
import base64, hashlib, json, sys, textwrap
import xml.etree.ElementTree as ET

import danfse


def local(e):
    return e.tag.rsplit("}", 1)[-1]


def find(e, *names):
    if e is None:
        return None
    for name in names:
        for x in e.iter():
            if local(x) == name:
                return x
    return None


def text(e, *names):
    x = find(e, *names)
    return (x.text or "").strip() if x is not None else ""


def date(value):
    return value[8:10] + "/" + value[5:7] + "/" + value[0:4] if len(value) >= 10 else value


def money(value):
    try:
        return "R$ " + "{:,.2f}".format(float(value)).replace(",", "X").replace(".", ",").replace("X", ".")
    except ValueError:
        return value


def party(label, e):
    doc = text(e, "CNPJ", "CPF")
    return "%s: %s - %s %s" % (label, text(e, "xNome") or "(sem nome)", "CNPJ" if find(e, "CNPJ") is not None else "CPF", doc)


def key_of(root, tag, inf):
    """A chave de acesso: o campo tag, ou o Id do grupo inf sem o prefixo (NFe, CTe, NFS)."""
    element = find(root, inf)
    return text(root, tag) or (element.get("Id", "")[3:] if element is not None else "")


def danfe(root):
    rows = ["Chave de acesso: " + key_of(root, "chNFe", "infNFe"),
            "Número: %s   Série: %s   Emissão: %s" % (text(root, "nNF"), text(root, "serie"), date(text(root, "dhEmi", "dEmi"))),
            party("Emitente", find(root, "emit")), party("Destinatário", find(root, "dest")),
            "Valor total da nota: " + money(text(root, "vNF")), "", "Produtos"]
    for det in [x for x in root.iter() if local(x) == "det"]:
        rows.append("%s. %s - Qtd %s %s - %s" % (det.get("nItem", ""), text(det, "xProd"), text(det, "qCom"), text(det, "uCom"), money(text(det, "vProd"))))
    return "DANFE - Documento Auxiliar da Nota Fiscal Eletrônica", rows


def dacte(root):
    rows = ["Chave de acesso: " + key_of(root, "chCTe", "infCte"),
            "Número: %s   Série: %s   Emissão: %s" % (text(root, "nCT"), text(root, "serie"), date(text(root, "dhEmi"))),
            party("Emitente", find(root, "emit")), party("Remetente", find(root, "rem")), party("Destinatário", find(root, "dest")),
            "Valor total da prestação: " + money(text(root, "vTPrest")), "", "Componentes da prestação"]
    for comp in [x for x in root.iter() if local(x) == "Comp"]:
        rows.append("%s - %s" % (text(comp, "xNome"), money(text(comp, "vComp"))))
    if text(root, "proPred"):
        rows.append("Produto predominante: " + text(root, "proPred"))
    return "DACTE - Documento Auxiliar do Conhecimento de Transporte Eletrônico", rows


def escape(s):
    return s.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)").encode("cp1252", "replace")


def pdf(title, rows, mark):
    lines = []
    for row in rows:
        lines.extend(textwrap.wrap(row, 95) or [""])
    pages = [lines[i:i + 60] for i in range(0, max(len(lines), 1), 60)]
    objects = [b"<< /Type /Catalog /Pages 2 0 R >>", None,
               b"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
               b"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"]
    kids = []
    for number, page in enumerate(pages, 1):
        s = b""
        if mark:
            s += b"q 0.8 g BT /F2 90 Tf 0.7071 0.7071 -0.7071 0.7071 150 230 Tm (" + escape(mark) + b") Tj ET Q\n"
        s += b"BT /F2 13 Tf 40 800 Td (" + escape(title) + b") Tj /F1 8 Tf 0 -14 Td (" + escape("Página %d de %d" % (number, len(pages))) + b") Tj /F1 10 Tf 0 -22 Td 12 TL\n"
        for line in page:
            s += b"(" + escape(line) + b") Tj T*\n"
        s += b"ET"
        objects.append(b"<< /Length %d >>\nstream\n" % len(s) + s + b"\nendstream")
        objects.append(b"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents %d 0 R >>" % (len(objects)))
        kids.append(b"%d 0 R" % len(objects))
    objects[1] = b"<< /Type /Pages /Kids [" + b" ".join(kids) + b"] /Count %d >>" % len(kids)
    out, offsets = bytearray(b"%PDF-1.4\n"), []
    for i, body in enumerate(objects, 1):
        offsets.append(len(out))
        out += b"%d 0 obj\n" % i + body + b"\nendobj\n"
    xref = len(out)
    out += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1) + b"".join(b"%010d 00000 n \n" % o for o in offsets)
    out += b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)
    return bytes(out)


def render(request):
    with open(request["path"], "rb") as f:
        data = f.read()
    if hashlib.sha256(data).hexdigest() != request["sha256"]:
        raise ValueError("O XML foi alterado após o download.")
    root = ET.fromstring(data)
    kind = request["kind"]
    title, rows = danfe(root) if kind == "NFe" else dacte(root) if kind == "CTe" else danfse.build(root, sys.modules[__name__]) if kind == "NFSe" else (None, None)
    if title is None:
        raise ValueError("Tipo de documento sem PDF: " + kind)
    mark = {"cancelled": "CANCELADA", "replaced": "SUBSTITUÍDA"}.get(request.get("state"), "CANCELADA" if request.get("cancelled") else "")
    return pdf(title, rows, mark)


def main():
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            answer = {"pdf": base64.b64encode(render(json.loads(base64.b64decode(line)))).decode("ascii")}
        except Exception as ex:
            answer = {"error": "Não foi possível gerar o PDF: %s" % ex}
        sys.stdout.write(json.dumps(answer) + "\n")
        sys.stdout.flush()


if __name__ == "__main__":
    main()
