/*
 * Integration tests that start two copies of the built site and check their error page, session
 * counting, HTTPS redirection and feedback logging over plain HTTP. Site copies src plus
 * Probe.aspx into a temporary directory, starts start.sh on a loopback port and polls until the
 * logo is served; Dispose kills that server and deletes the copy. Sites builds a plain copy and a
 * secure copy, where Web.config's "false" values become "true". SiteTests receives Sites as a
 * class fixture, so its tests share both servers and their ErrorLog.txt files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>A copy of the built src/ with Probe.aspx, served by start.sh on a free port.</summary>
public sealed class Site : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory().FullName, Url;
    readonly Process server;

    public Site(bool isSecure)
    {
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "start.sh"))) repo = Path.GetDirectoryName(repo);
        // The trailing "/." copies the contents of src into Root rather than a nested src folder.
        Process.Start("cp", new[] { "-r", Path.Combine(repo, "src") + "/.", Root }).WaitForExit();
        File.Copy(Path.Combine(repo, "tests", "Probe.aspx"), Path.Combine(Root, "Probe.aspx"));
        string config = Path.Combine(Root, "Web.config");
        // This is a plain text swap, so every quoted "false" in Web.config becomes "true",
        // whatever setting holds it.
        if (isSecure) File.WriteAllText(config, File.ReadAllText(config).Replace("\"false\"", "\"true\""));
        int port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        server = Process.Start(Path.Combine(repo, "start.sh"), new[] { Root, port.ToString() });
        var client = new HttpClient();
        // While the server is down, Send returns null, which is never OK, so polling continues for
        // up to 240 × 250 ms, about 60 seconds; after that the constructor returns anyway.
        for (int i = 0; i < 240 && Send(client, "Images/Logo.gif")?.StatusCode != HttpStatusCode.OK; i++) Thread.Sleep(250);
    }

    /// <summary>
    /// Binding port 0 makes the OS pick a port. That port is returned only if port + 1 also binds;
    /// otherwise the SocketException is swallowed and another port is drawn.
    /// </summary>
    static int FreePort()
    {
        while (true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var next = new TcpListener(IPAddress.Loopback, port + 1);
            try { next.Start(); next.Stop(); return port; } catch (SocketException) { }
        }
    }

    /// <summary>
    /// A form turns the request into a POST. A host replaces the Host header, and null keeps the
    /// default. A failed connection gives null instead of an exception.
    /// </summary>
    public HttpResponseMessage Send(HttpClient client, string path, string host = null, HttpContent form = null)
    {
        var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, Url + path) { Content = form };
        request.Headers.Host = host;
        try { return client.Send(request); } catch (HttpRequestException) { return null; }
    }

    public string Get(HttpClient client, string path, HttpContent form = null) =>
        Send(client, path, null, form).Content.ReadAsStringAsync().Result.Trim();

    public string Log => File.ReadAllText(Path.Combine(Root, "ErrorLog.txt"));

    public void Dispose()
    {
        Process.Start("kill", server.Id.ToString()).WaitForExit();
        server.WaitForExit();
        Directory.Delete(Root, true);
    }
}

public sealed class Sites : IDisposable
{
    public Site Plain, Secure;
    /// <summary>
    /// Both servers start at once, so their startup waits overlap.
    /// </summary>
    public Sites() => Parallel.Invoke(() => Plain = new Site(false), () => Secure = new Site(true));
    public void Dispose() { Plain.Dispose(); Secure.Dispose(); }
}

public class SiteTests(Sites sites) : IClassFixture<Sites>
{
    /// <summary>
    /// Redirects stay visible, so the 302 checked in OnlyHttpsIsServedWhenSecure reaches the
    /// assertion.
    /// </summary>
    readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

    [Fact]
    public void ErrorPageShowsTheErrorWithLogoAndFeedbackForm()
    {
        string url = sites.Plain.Url, page = sites.Plain.Get(client, "missing.aspx?next=a/b");
        Assert.Contains("<b>Oops!!! Error Occured.</b>", page);
        Assert.Contains($"<IMG src='{url}Images/Logo.gif'>", page);
        Assert.Contains($"URL: {url}missing.aspx?next=a/b<br>", page);
        Assert.Contains("Source: System.Web<br>", page);
        Assert.Contains("Message: The file &#39;/missing.aspx&#39; does not exist.<br>", page);
        Assert.DoesNotContain("Additional Info", page);
        Assert.Contains("<iframe src='feedback.aspx?noImage=1'", page);
        // Probe.aspx?fail=1 adds an Additional Info line, HTML-encoded on the page.
        Assert.Contains("Additional Info: probe &lt;failed&gt;<br>", sites.Plain.Get(client, "Probe.aspx?fail=1"));
        // The logo URL keeps the request's subdirectory.
        Assert.Contains($"<IMG src='{url}sub/Images/Logo.gif'>", sites.Plain.Get(client, "sub/missing.aspx"));
    }

    [Fact]
    public void SessionsAreCountedAndGetDefaults()
    {
        // Each client keeps its own cookies, so each gets its own session.
        HttpClient first = new HttpClient(), second = new HttpClient();
        Assert.Equal("1|1|LightBlueTheme||", sites.Secure.Get(first, "Probe.aspx"));
        Assert.Equal("2|2|LightBlueTheme||", sites.Secure.Get(second, "Probe.aspx"));
        sites.Secure.Get(first, "Probe.aspx?abandon=1");
        sites.Secure.Get(second, "Probe.aspx?abandon=1");
        // After both sessions are abandoned, a new session sees 1 in the first field but 2 in the
        // second. The first field drops as sessions end; the second does not.
        Assert.Equal("1|2|LightBlueTheme||", sites.Secure.Get(new HttpClient(), "Probe.aspx"));
        // Splitting on the marker gives n + 1 parts for n occurrences, so two logged session ends
        // give 3 parts.
        Assert.Equal(2, sites.Secure.Log.Split("Session End : ").Length - 1);
    }

    [Fact]
    public void OnlyHttpsIsServedWhenSecure()
    {
        // Only the Host header is changed. The expected redirect keeps that host, the path and the
        // query.
        var redirect = sites.Secure.Send(client, "Images/Logo.gif?a=1", "backend.example");
        Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
        Assert.Equal("https://backend.example/Images/Logo.gif?a=1", redirect.Headers.Location.ToString());
        // With the default loopback host, the secure site answers 200. The startup poll in Site
        // depends on this.
        Assert.Equal(HttpStatusCode.OK, sites.Secure.Send(client, "Images/Logo.gif").StatusCode);
        Assert.Equal(HttpStatusCode.OK, sites.Plain.Send(client, "Images/Logo.gif", "backend.example").StatusCode);
    }

    [Fact]
    public void FeedbackIsThankedAndLogged()
    {
        // noImage=1 is the form the error page embeds in its iframe, and it leaves out the logo.
        string form = sites.Plain.Get(client, "feedback.aspx?noImage=1");
        Assert.Contains("<textarea name=\"message\"", form);
        Assert.DoesNotContain("Logo.gif", form);
        Assert.Contains("<img src=\"Images/Logo.gif\">", sites.Plain.Get(client, "feedback.aspx"));
        var message = new FormUrlEncodedContent(new Dictionary<string, string> { ["message"] = "logo is broken" });
        Assert.Contains("Thank you for your feedback.", sites.Plain.Get(client, "feedback.aspx?noImage=1", message));
        Assert.Contains("Feedback: logo is broken", sites.Plain.Log);
        Assert.Equal("image/gif", sites.Plain.Send(client, "Images/Logo.gif").Content.Headers.ContentType.MediaType);
    }
}
