/*
 * The certificates a signature can be made with: those in the current user's personal ("My")
 * store that carry a private key.
 */
using System.Security.Cryptography.X509Certificates;

namespace WindowsPdf.Core;

public static class Securing
{
    public static List<X509Certificate2> CertificatesInMyStore()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Where(c => c.HasPrivateKey).ToList();
    }
}
