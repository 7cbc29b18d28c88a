using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PrileRen;
using Xunit;

namespace MeldeBex.Tests
{
    public class PrileRenTests
    {
        [Fact]
        public void LoadFileFromUri_SavesFileServedOnLoopback()
        {
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            try
            {
                using (var server = new LoopbackHttpServer("driver package"))
                {
                    Assert.True(NetworkHelper.LoadFileFromUri(server.Url + "pkg.txt", target));
                }
                Assert.Equal("driver package", File.ReadAllText(target));
            }
            finally
            {
                File.Delete(target);
            }
        }

        [Fact]
        public void LoadFileFromUri_ReturnsFalseWhenNothingAnswers()
        {
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            try
            {
                Assert.False(NetworkHelper.LoadFileFromUri($"http://127.0.0.1:{LoopbackHttpServer.FreePort()}/pkg.txt", target));
            }
            finally
            {
                File.Delete(target);
            }
        }

        /// <summary>
        /// The console's -target check is IPHelper.isValidIP.
        /// </summary>
        [Theory]
        [InlineData("192.168.0.1", true)]
        [InlineData("0.0.0.0", true)]
        [InlineData("255.255.255.255", true)]
        [InlineData("fe80::1", true)]
        [InlineData("[2001:db8::5]", true)]
        [InlineData("256.1.1.1", false)]
        [InlineData("192.168.01.1", false)]
        [InlineData("192.168.0", false)]
        [InlineData("192.168.0.1.5", false)]
        [InlineData("fe80::1%eth0", false)]
        public void IsValidIP_AcceptsOnlyAddressLiterals(string address, bool valid)
        {
            Assert.Equal(valid, IPHelper.isValidIP(address));
        }
    }

    /// <summary>
    /// Test helper: answers every GET on a free 127.0.0.1 port with the same body.
    /// </summary>
    internal sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[] _body;

        public string Url { get; }

        public LoopbackHttpServer(string body)
        {
            _body = Encoding.UTF8.GetBytes(body);
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = await _listener.GetContextAsync();
                    context.Response.ContentLength64 = _body.Length;
                    await context.Response.OutputStream.WriteAsync(_body, 0, _body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
