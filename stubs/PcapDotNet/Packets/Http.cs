// Stand-in for PcapDotNet (PcapDotNet.Packets.Http): an HTTP request layer; hands on to nothing, own code written from the callers.
using System.Linq;
using System.Text;

namespace PcapDotNet.Packets.Http
{
    /// <summary>
    /// Only GET is known in this stub, while PcapDotNet's enum also lists the other standard
    /// methods.
    /// </summary>
    public enum HttpRequestKnownMethod
    {
        Get
    }

    public sealed class HttpRequestMethod
    {
        private readonly HttpRequestKnownMethod method;

        public HttpRequestMethod(HttpRequestKnownMethod method)
        {
            this.method = method;
        }

        public override string ToString() => method.ToString().ToUpperInvariant();
    }

    public sealed class HttpVersion
    {
        public static readonly HttpVersion Version11 = new HttpVersion("HTTP/1.1");

        private readonly string text;

        private HttpVersion(string text)
        {
            this.text = text;
        }

        public override string ToString() => text;
    }

    public sealed class HttpField
    {
        private HttpField(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }

        public static HttpField CreateField(string name, string value) => new HttpField(name, value);
    }

    public sealed class HttpHeader
    {
        private readonly HttpField[] fields;

        public HttpHeader(params HttpField[] fields)
        {
            this.fields = fields;
        }

        /// <summary>"Name: value" lines, each ending in CRLF.</summary>
        public override string ToString() => string.Concat(fields.Select(field => field.Name + ": " + field.Value + "\r\n"));
    }

    /// <summary>Request line, header and the empty line that ends it, in ASCII.</summary>
    public sealed class HttpRequestLayer : Layer
    {
        public HttpRequestMethod Method { get; set; }

        public string Uri { get; set; }

        public HttpVersion Version { get; set; }

        public HttpHeader Header { get; set; }

        public override int Length => ToBytes().Length;

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            var bytes = ToBytes();
            System.Buffer.BlockCopy(bytes, 0, buffer, offset, bytes.Length);
        }

        /// <summary>
        /// Nothing follows the empty line that ends the header, since this stub has no Body, unlike
        /// PcapDotNet's HTTP layers.
        /// </summary>
        private byte[] ToBytes() => Encoding.ASCII.GetBytes(Method + " " + Uri + " " + Version + "\r\n" + Header + "\r\n");
    }
}
