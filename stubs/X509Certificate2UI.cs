// Stand-in for Windows' certificate-selection dialog (X509Certificate2UI.SelectFromCollection),
// which Mono does not implement: a console picker. Built only when not building on Windows.
using System;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
            {
                Console.WriteLine($"{i + 1}. {certificates[i].Subject} ({certificates[i].SerialNumber})");
            }
            var selected = new X509Certificate2Collection();
            if (int.TryParse(Console.ReadLine(), out int number) && number >= 1 && number <= certificates.Count)
            {
                selected.Add(certificates[number - 1]);
            }
            return selected;
        }
    }
}
