/*
 * Declares the transport used to fetch text by route and download client files with progress
 * reporting and cancellation.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ClassicLauncher {
    public interface ITransport {
        string Get(string route);
        void Download(ClientFile file,string target,Action<int> report,CancellationToken cancel);
    }
}
