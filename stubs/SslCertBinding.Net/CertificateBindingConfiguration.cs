// Stand-in for the SslCertBinding.Net package (HTTP.SYS SSL certificate bindings), which NuGet does not
// serve here. It keeps the binding table that HTTP.SYS keeps on Windows in a file that lasts across
// restarts, with only the members that DSARestService.RestHttpListener calls. On Mono, the certificate
// that HttpListener serves for a port is the one that httpcfg added for it (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace SslCertBinding.Net
{
    /// <summary>
    /// Options of a binding; none are kept here.
    /// </summary>
    public class BindingOptions
    {
    }

    /// <summary>
    /// A certificate bound to an IP endpoint for an application.
    /// </summary>
    public class CertificateBinding
    {
        public CertificateBinding(string certificateThumbprint, string certificateStoreName, IPEndPoint ipPort, Guid appId, BindingOptions options = null)
        {
            Thumbprint = certificateThumbprint;
            StoreName = certificateStoreName;
            IpPort = ipPort;
            AppId = appId;
        }

        public string Thumbprint { get; }
        public string StoreName { get; }
        public IPEndPoint IpPort { get; }
        public Guid AppId { get; }
    }

    public interface ICertificateBindingConfiguration
    {
        CertificateBinding[] Query(IPEndPoint ipPort = null);
        bool Bind(CertificateBinding binding);
    }

    /// <summary>
    /// The binding table, one binding a line: endpoint, thumbprint, store name, application id.
    /// </summary>
    public class CertificateBindingConfiguration : ICertificateBindingConfiguration
    {
        /// <summary>
        /// The file of the table; the environment variable SSLCERTBINDING_FILE may name another.
        /// </summary>
        public static string TableFile =>
            Environment.GetEnvironmentVariable("SSLCERTBINDING_FILE") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SslCertBinding.Net", "bindings.txt");

        public CertificateBinding[] Query(IPEndPoint ipPort = null)
        {
            return ReadTable().Where(b => ipPort == null || b.IpPort.Equals(ipPort)).ToArray();
        }

        /// <summary>
        /// Adds a binding, or replaces the one of its endpoint.
        /// </summary>
        /// <returns>True if a binding of the endpoint was replaced</returns>
        public bool Bind(CertificateBinding binding)
        {
            var table = ReadTable();
            var replaced = table.RemoveAll(b => b.IpPort.Equals(binding.IpPort)) > 0;
            table.Add(binding);
            Directory.CreateDirectory(Path.GetDirectoryName(TableFile));
            File.WriteAllLines(TableFile, table.Select(b => $"{b.IpPort} {b.Thumbprint} {b.StoreName} {b.AppId}"));
            return replaced;
        }

        private static List<CertificateBinding> ReadTable()
        {
            if (!File.Exists(TableFile))
            {
                return new List<CertificateBinding>();
            }
            return File.ReadAllLines(TableFile)
                .Select(line => line.Split(' '))
                .Where(fields => fields.Length == 4)
                .Select(fields =>
                {
                    var separator = fields[0].LastIndexOf(':');
                    var endPoint = new IPEndPoint(IPAddress.Parse(fields[0].Substring(0, separator)), int.Parse(fields[0].Substring(separator + 1)));
                    return new CertificateBinding(fields[1], fields[2], endPoint, Guid.Parse(fields[3]));
                })
                .ToList();
        }
    }
}
