/*
 * Declares a single factory method that produces an X509Certificate2.
 */
using System.Security.Cryptography.X509Certificates;

namespace ValsaNia.TidalPlugin.Features.Tidal.Services.Api;

interface ITidalCallbackCertificate
{
    X509Certificate2 Create();
}
