"""DANFSE do DRAREVIO Coletor: campos da NFS-e do padrão nacional, chamado por fiscal_pdf.py."""


def build(root, pdf):
    """pdf: o módulo fiscal_pdf, com as leituras de campos comuns aos três documentos."""
    rows = ["Chave de acesso: " + pdf.key_of(root, "chNFSe", "infNFSe"),
            "Número: %s   Emissão: %s   Local: %s" % (pdf.text(root, "nNFSe"), pdf.date(pdf.text(root, "dhEmi", "dhProc")), pdf.text(root, "xLocEmi")),
            pdf.party("Prestador", pdf.find(root, "emit", "prest")), pdf.party("Tomador", pdf.find(root, "toma")),
            "Valor líquido: " + pdf.money(pdf.text(root, "vLiq", "vServ")), "", "Descrição do serviço",
            pdf.text(root, "xDescServ", "Discriminacao") or "(sem descrição)"]
    return "DANFSE - Documento Auxiliar da NFS-e", rows
