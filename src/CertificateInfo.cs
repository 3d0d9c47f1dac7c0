/*
 * Loads X.509 certificates either from a password-protected file or from a Windows certificate
 * store, where they are looked up by serial number. The store helpers open a store read-only, copy
 * or search its certificates, and then close it. The file loaders import every certificate in the
 * file into a collection and keep the last one enumerated. The two ObtenerCertificado overloads
 * pass the certificate back through a ref parameter and report success as a bool. They catch
 * exceptions instead of letting them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace ZENDAREL
{
    public class CertificateInfo
    {
        /// <summary>
        /// Método que obtiene una lista de certificados
        /// </summary>
        public static List<X509Certificate2> GetCertificatesList(X509Store store)
        {
            List<X509Certificate2> vCertificates = new List<X509Certificate2>();
            // A null store gives null, not an empty list.
            if (store == null)
            {
                return null;
            }
            // The store must be open before its Certificates are read. The certificates are copied
            // into the list before Close, so the caller still holds them after the store is
            // closed.
            store.Open(OpenFlags.ReadOnly);
            vCertificates.AddRange(store.Certificates.Cast<X509Certificate2>().ToList());
            store.Close();
            return vCertificates;
        }

        /// <summary>
        /// Método para crear la tienda de certificados
        /// </summary>
        public static X509Store CreateX509Store()
        {
            // The parameterless constructor uses the current user's My store.
            return new X509Store();
        }

        /// <summary>
        /// Se obtiene el certificado (archivo pfx) 
        /// </summary>
        /// <param name="certPath">ruta</param>
        /// <param name="certPass">clave</param>
        /// <returns>certificado</returns>
        public X509Certificate2 ReadSignatureByFile(string certPath, string certPass)
        {
            X509Certificate2 cert = null;
            int cantCertificados = 0;

            X509Certificate2Collection coleccion = new X509Certificate2Collection();
            // Import throws on a missing file or a wrong password, and nothing here catches it, so
            // the exception reaches the caller. PersistKeySet keeps the imported private key in
            // the key store.
            coleccion.Import(certPath, certPass, X509KeyStorageFlags.PersistKeySet);

            // The loop leaves cert set to the last certificate enumerated. An empty collection
            // returns null.
            foreach (X509Certificate2 certificado in coleccion)
            {
                cert = certificado;
                cantCertificados++;
            }

            return cert;
        }

        /// <summary>
        /// Metodo para obtener el certificado desde un archivo
        /// </summary>
        /// <param name="sRutaCertificado">Ruta del certificado</param>
        /// <param name="sPasswordCertificado">password</param>
        /// <param name="oCertificado">X509Certificate2</param>
        /// <returns>Boolean</returns>
        public bool ObtenerCertificado(string sRutaCertificado, string sPasswordCertificado, ref X509Certificate2 oCertificado)
        {
            bool bRetorno = false;

            try
            {
                // A missing path goes to the else branch, and its exception is caught below,
                // giving false.
                if (File.Exists(sRutaCertificado))
                {
                    oCertificado = new X509Certificate2();
                    X509Certificate2Collection coleccionCertificados = new X509Certificate2Collection();
                    // MachineKeySet puts the private key in the machine key store. Exportable lets
                    // that key be exported later.
                    coleccionCertificados.Import(sRutaCertificado, sPasswordCertificado, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                    // An empty import is treated as a failure, and the catch block turns it into
                    // false.
                    if (coleccionCertificados.Count == 0)
                    {
                        throw new InvalidOperationException("No se pudo importar certificado");
                    }

                    foreach (X509Certificate2 certificado in coleccionCertificados)
                    {
                        oCertificado = certificado;
                    }

                    // The check uses local time. If NotAfter was yesterday, the method returns
                    // false, but oCertificado still holds that expired certificate because it was
                    // already assigned.
                    if ((oCertificado.NotBefore <= DateTime.Now) && (oCertificado.NotAfter >= DateTime.Now))
                    {
                        bRetorno = true;

                    }
                    else
                    {
                        throw new InvalidOperationException("Certificado fuera de rango de vigencia");
                    }
                }
                else
                {
                    throw new InvalidOperationException("El certificado no existe en la ruta indicada.");
                }

            }
            catch (Exception ex)
            {
                // Every failure path ends here with false. If Import threw, oCertificado keeps the
                // empty certificate created before the import, not null.
                bRetorno = false;
                ex.ToString();
            }
            return bRetorno;

        }

        /// <summary>
        /// Método para leer un certificado por su número de serie
        /// </summary>
        /// <param name="serie">Número Serie</param>
        /// <param name="store">Tienda</param>
        /// <returns>certificado</returns>
        public static X509Certificate2 ReadSignatureByStore(string serie, StoreName store)
        {
            X509Store tienda = new X509Store(store);

            tienda.Open(OpenFlags.ReadOnly);
            // Passing true for validOnly returns only certificates that pass validation. If none
            // match the serial, cert is null.
            X509Certificate2 cert = tienda.Certificates.Find(X509FindType.FindBySerialNumber, serie, true).OfType<X509Certificate2>().FirstOrDefault();
            tienda.Close();

            return cert;
        }

        /// <summary>
        /// Metodo para obtener los certificados registrados en la maquina
        /// </summary>
        /// <param name="sStoreName">Tienda</param>
        /// <param name="sStoreLocation">Ubicacion de la Tienda</param>
        /// <param name="sSerie">Número Serie</param>
        /// <returns>Boolean</returns>
        public bool ObtenerCertificado(string sStoreName, string sStoreLocation, string sSerie, ref X509Certificate2 oCertificado)
        {
            bool bRetorno = false;
            oCertificado = null;
            StoreName tienda = StoreName.TrustedPublisher;
            StoreLocation ubicacionTienda = StoreLocation.LocalMachine;

            // The names are matched exactly and case-sensitively. Any other name, such as "my",
            // falls back to TrustedPublisher.
            switch (sStoreName)
            {
                case "My":
                    tienda = StoreName.My;
                    break;
                case "TrustedPublisher":
                    tienda = StoreName.TrustedPublisher;
                    break;
                case "AddressBook":
                    tienda = StoreName.AddressBook;
                    break;
                case "AuthRoot":
                    tienda = StoreName.AuthRoot;
                    break;
                case "CertificateAuthority":
                    tienda = StoreName.CertificateAuthority;
                    break;
                case "Disallowed":
                    tienda = StoreName.Disallowed;
                    break;
                case "Root":
                    tienda = StoreName.Root;
                    break;
                case "TrustedPeople":
                    tienda = StoreName.TrustedPeople;
                    break;
                default:
                    tienda = StoreName.TrustedPublisher;
                    break;
            }

            // An unrecognised location keeps the LocalMachine default. A null location matches no
            // case, then fails at Equals below, and the catch returns false.
            switch (sStoreLocation)
            {
                case "CurrentUser":
                    ubicacionTienda = StoreLocation.CurrentUser;
                    break;
                case "LocalMachine":
                    ubicacionTienda = StoreLocation.LocalMachine;
                    break;
            }
            try
            {
                X509Store tienda1;
                // An empty location uses the constructor without a location, which opens the
                // current user's store. For example, "" means CurrentUser, while "Machine" means
                // LocalMachine.
                if (sStoreLocation.Equals(""))
                {
                    tienda1 = new X509Store(tienda);
                }
                else
                {
                    tienda1 = new X509Store(tienda, ubicacionTienda);
                }
                tienda1.Open(OpenFlags.ReadOnly);
                // With validOnly set to true, only certificates that pass validation can match.
                // FirstOrDefault leaves oCertificado null when nothing matches.
                oCertificado = tienda1.Certificates.Find(X509FindType.FindBySerialNumber, sSerie, true).OfType<X509Certificate2>().FirstOrDefault();
                tienda1.Close();
                // This is true whenever the store could be read, even if no certificate matched.
                // Callers must also check oCertificado for null.
                bRetorno = true;
            }
            catch (Exception ex)
            {
                bRetorno = false;
                ex.ToString();
            }

            return bRetorno;
        }
    }
}
