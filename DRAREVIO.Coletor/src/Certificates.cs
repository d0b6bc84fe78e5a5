/*
 * Looks up a company's certificate by the thumbprint stored on it in the current user's personal
 * store, and fails with a message naming the company when no thumbprint is set or no certificate
 * matches.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CaldaTor
{
    /// <summary>
    /// Localiza o certificado da empresa no repositório pessoal do usuário (A1 importado ou A3 conectado).
    /// </summary>
    public static class Certificates
    {
        public static X509Certificate2 Get(Company c)
        {
            if (string.IsNullOrEmpty(c.Thumbprint)) { throw new Exception("Selecione o certificado digital da empresa " + c.Name + "."); }
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly false lets expired certificates, or ones that fail chain validation,
                // match too; when several match, the first is returned.
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false);
                if (found.Count == 0) { throw new Exception("Certificado da empresa " + c.Name + " não encontrado. Conecte o token A3 ou importe novamente o arquivo A1."); }
                return found[0];
            }
        }
    }
}
