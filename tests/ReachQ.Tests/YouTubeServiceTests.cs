using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ApiEndpoint = Google.Apis.YouTube.v3.ApiEndpoint;
using ReachQ.Services;
using YouTubeApiStandIn;

namespace ReachQ.Tests;

public class YouTubeServiceTests
{
    private static readonly string StandInData = Path.Combine(AppContext.BaseDirectory, "data");

    [Fact]
    public async Task ConnectAsync_LoadsEveryUploadWithItsAnalyticsFromTheStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Start writes its access token under LocalApplicationData, which TestProfile redirects to
        // the temporary folder, so the sign-in finds that token there without opening a browser.
        using var server = StandInServer.Start($"http://{IPAddress.Loopback}:{port}/", StandInData);
        Environment.SetEnvironmentVariable(ApiEndpoint.BaseUriVariable, server.Url);
        try
        {
            var (title, id, videos) = await new YouTubeService().ConnectAsync(server.ClientSecretPath);
            AnalysisService.Analyze(videos);

            using var channel = JsonDocument.Parse(File.ReadAllText(Path.Combine(StandInData, "channel.json")));
            Assert.Equal(channel.RootElement.GetProperty("title").GetString(), title);
            Assert.Equal(channel.RootElement.GetProperty("id").GetString(), id);
            var expected = channel.RootElement.GetProperty("videos").EnumerateArray().ToList();
            Assert.Equal(expected.Count, videos.Count);
            foreach (var data in expected)
            {
                var video = Assert.Single(videos, v => v.Id == data.GetProperty("id").GetString());
                Assert.Equal(data.GetProperty("averageViewPercentage").GetDouble(), video.AverageViewPercentage);
                // SubscriberBalance is expected to be the gained count minus the lost count.
                Assert.Equal(data.GetProperty("subscribersGained").GetInt64() - data.GetProperty("subscribersLost").GetInt64(), video.SubscriberBalance);
                Assert.NotEqual("Noch nicht bewertet", video.Assessment);
            }
            // The sample data must spread over at least four different labels, so that the
            // analysis is exercised on more than one branch.
            Assert.True(videos.Select(v => v.Assessment).Distinct().Count() >= 4);
        }
        finally
        {
            // The variable is cleared in finally so that later tests, which do not run in
            // parallel, talk to the default Google endpoints again.
            Environment.SetEnvironmentVariable(ApiEndpoint.BaseUriVariable, null);
        }
    }

    [Fact]
    public void FindCredentials_ReturnsOnlyASingleInstalledClient()
    {
        // FindCredentials looks in the current directory, so the test switches into an empty
        // temporary folder and restores the old directory afterwards.
        var folder = Directory.CreateTempSubdirectory("reachq-credentials").FullName;
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            File.WriteAllText(Path.Combine(folder, "web.json"), """{ "web": { "client_id": "web-client" } }""");
            // A file holding only a web client does not count, so nothing is found.
            Assert.Null(YouTubeService.FindCredentials());

            var first = Path.Combine(folder, "client_secret.json");
            File.Copy(Path.Combine(StandInData, "client_secret.json"), first);
            Assert.Equal(first, YouTubeService.FindCredentials());

            File.Copy(first, Path.Combine(folder, "client_secret_2.json"));
            // A second installed-client file makes the choice ambiguous, so null is returned
            // instead of either path.
            Assert.Null(YouTubeService.FindCredentials());
        }
        finally
        {
            Environment.CurrentDirectory = previous;
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void IsGoogleDesktopCredential_RefusesAWebClient()
    {
        var path = Path.Combine(TestProfile.DataFolder, "web-client.json");
        File.WriteAllText(path, """{ "web": { "client_id": "web-client", "client_secret": "secret" } }""");

        Assert.False(YouTubeService.IsGoogleDesktopCredential(path));
        Assert.True(YouTubeService.IsGoogleDesktopCredential(Path.Combine(StandInData, "client_secret.json")));
    }
}
