// Stand-in (host mending, not project code): the five Mono.Security.Protocol.Tls types that Debian's xsp4.exe 4.2
// names and Mono 6 no longer ships. stubs/XspPatch/PatchTool points xsp4.exe's references here so the plain HTTP
// host loads; HTTPS is not offered: SslServerStream throws.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mono.Security.Protocol.Tls
{
    /// <summary>
    /// Unlike Mono.Security's SslStreamBase, these strengths are fixed at 0 and CanRead/CanWrite
    /// are false, where the real class reports the negotiated strengths and takes the flags from
    /// the stream it wraps.
    /// </summary>
    public enum SecurityProtocolType { Default = -1, Ssl2 = 12, Ssl3 = 48, Tls = 192 }

    public delegate AsymmetricAlgorithm PrivateKeySelectionCallback(X509Certificate certificate, string targetHost);

    public delegate bool CertificateValidationCallback(X509Certificate certificate, int[] certificateErrors);

    public abstract class SslStreamBase : Stream
    {
        public int CipherStrength => 0;
        public int KeyExchangeStrength => 0;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    public class SslServerStream : SslStreamBase
    {
        public SslServerStream(Stream stream, X509Certificate serverCertificate, bool clientCertificateRequired, bool ownsStream)
        {
            throw new NotSupportedException("HTTPS is not available in this xsp4 host");
        }
        public PrivateKeySelectionCallback PrivateKeyCertSelectionDelegate { get; set; }
        public CertificateValidationCallback ClientCertValidationDelegate { get; set; }
    }
}
