"""DANFSE do DRAREVIO Coletor: campos da NFS-e do padrão nacional, chamado por fiscal_pdf.py."""


def build(root, text, find, date, money, party):
    inf = find(root, "infNFSe")
    key = text(root, "chNFSe") or (inf.get("Id", "")[3:] if inf is not None else "")
    issuer = find(root, "emit") if find(root, "emit") is not None else find(root, "prest")
    rows = ["Chave de acesso: " + key,
            "Número: %s   Emissão: %s   Local: %s" % (text(root, "nNFSe"), date(text(root, "dhEmi", "dhProc")), text(root, "xLocEmi")),
            party("Prestador", issuer), party("Tomador", find(root, "toma")),
            "Valor líquido: " + money(text(root, "vLiq", "vServ")), "", "Descrição do serviço",
            text(root, "xDescServ", "Discriminacao") or "(sem descrição)"]
    return "DANFSE - Documento Auxiliar da NFS-e", rows
