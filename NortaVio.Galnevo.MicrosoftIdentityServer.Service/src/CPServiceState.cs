using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityServer.Service.Configuration;

namespace NortaVio.Galnevo.MicrosoftIdentityServer.Service
{
    /// <summary>
    /// Сертификаты текущего состояния службы (ServiceState сервера) для детуров этой сборки и WIF 3.5.
    /// </summary>
    public static class CPServiceState
    {
        /// <summary>
        /// Метка в начале cookie, зашифрованного по ГОСТ.
        /// </summary>
        public const string PassiveGostMarker = "NortaVio.Galnevo.PassiveGost";

        public static X509Certificate2 CurrentServiceCertificate {
            get {
                return ServiceState.Current.ServiceCertificate;
            }
        }

        public static X509Certificate2 CurrentEncryptionCertificate {
            get {
                return ServiceState.Current.EncryptionCertificate;
            }
        }

        public static IEnumerable<X509Certificate2> CurrentAdditionalEncryptionCertificates {
            get {
                return ServiceState.Current.AdditionalEncryptionCertificates;
            }
        }
    }
}
