using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace PrintComponent.Tests;

[Collection("cups")]
public class DesignerTests
{
    [Fact]
    public async Task DesignerPageIsServedAndItsOwnOriginMayPreviewAndSave()
    {
        await using var b = await BackEnd.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(b.PrintApi.BaseUrl) };
        var page = await http.GetAsync("/designer");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("/api/templates/preview", await page.Content.ReadAsStringAsync());

        // What the page sends: the browser adds the page's origin to every POST and PUT.
        http.DefaultRequestHeaders.Add("X-Print-Token", b.ApiConfig.Snapshot.Token);
        http.DefaultRequestHeaders.Add("Origin", b.PrintApi.BaseUrl.TrimEnd('/'));
        var body = new JsonObject { ["template"] = JsonNode.Parse(b.ApiConfig.GetTemplate("label-json-demo")!.Content) }.ToJsonString();
        var preview = JsonNode.Parse(await (await http.PostAsync("/api/templates/preview", new StringContent(body, Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync())!;
        Assert.Equal("PREVIEW_OK", (string?)preview["code"]);
        var save = await http.PutAsync("/api/templates/my-label", new StringContent(body, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Created, save.StatusCode);
        Assert.Equal("json", b.ApiConfig.GetTemplate("my-label")!.Type);
    }
}
