/*
 * Exercises LocalServer and the launcher's --verify mode on loopback ports, each test on its own
 * port so none sees another's listener. One test checks a clean start and stop. One fakes an HTTP
 * health reply to see how the refusal message names whoever holds the port. One holds a port with
 * a bare TCP listener that never answers HTTP.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class LocalServerTests
{
    [Fact]
    public void VerifyStartsAndStopsTheServer()
    {
        Assert.Equal(0, Launcher.Main(new[] { "--verify", "4390" }));
        // After a verify run returns 0, nothing may still be listening, so connecting must fail.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 4390));
    }

    [Fact]
    public void PortThatAnswersHealthIsReportedByWhoHoldsIt()
    {
        Assert.Contains("Close the older " + Launcher.AppName + " launcher",
            MessageOnAnsweredPort(4392, "{\"app\":\"" + Launcher.AppName + "\"}"));
        string other = MessageOnAnsweredPort(4392, "{\"app\":\"Other\"}");
        Assert.Contains("Another application is already using", other);
        Assert.Contains("(4392)", other);
    }

    [Fact]
    public void PortHeldWithoutHttpEndsTheServer()
    {
        var holder = new TcpListener(IPAddress.Loopback, 4393);
        holder.Start();
        try
        {
            var startup = Stopwatch.StartNew();
            var error = Assert.Throws<InvalidOperationException>(() => new LocalServer(4393));
            Assert.Contains("could not open its local server", error.Message);
            // Construction must give up within nine seconds rather than keep waiting on a port
            // that accepts connections but never replies.
            Assert.True(startup.ElapsedMilliseconds < 9000);
            Assert.Equal(1, Launcher.Main(new[] { "--verify", "4393" }));
        }
        finally
        {
            holder.Stop();
        }
    }

    private static string MessageOnAnsweredPort(int port, string reply)
    {
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Only one request is ever answered, and the test expects LocalServer's health check
            // to be that request.
            listener.BeginGetContext(result =>
            {
                var response = listener.EndGetContext(result).Response;
                byte[] body = Encoding.UTF8.GetBytes(reply);
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }, null);
            // Disposing the listener afterwards frees the port, which the second call in the test
            // reuses.
            return Assert.Throws<InvalidOperationException>(() => new LocalServer(port)).Message;
        }
    }
}
