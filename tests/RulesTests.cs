using Kerosine.Core;

namespace Kerosine.Tests;

public class RulesTests
{
    private static readonly Profile Server = new() { Protocol = "trojan", Server = "s.example", Port = 443, Outbound = new() { ["server"] = "s.example" } };

    [Fact]
    public void RequestFactory_builds_full_and_split_requests_and_refuses_split_without_apps()
    {
        var full = Assert.IsType<RequestResult.Ok>(RequestFactory.Build(Server, new AppSettings()));
        Assert.Equal(("full", 0), (full.Mode, full.AppCount));
        Assert.Null(full.Request.SplitApps);
        Assert.Equal("s.example", (string?)full.Request.Outbound["server"]);

        var settings = new AppSettings { SplitEnabled = true, SplitDnsViaProxy = false };
        Assert.IsType<RequestResult.SplitWithoutApps>(RequestFactory.Build(Server, settings));

        settings.SplitApps = [new() { Path = @"C:\Apps\a.exe" }, new() { Path = "b.exe", Match = "name" }];
        var split = Assert.IsType<RequestResult.Ok>(RequestFactory.Build(Server, settings));
        Assert.Equal(("split", 2), (split.Mode, split.AppCount));
        Assert.Equal("split", split.Request.Mode);
        Assert.Equal(["C:\\Apps\\a.exe", "b.exe"], split.Request.SplitApps!.Select(r => r.Path));
        Assert.False(split.Request.SplitDnsViaProxy);
    }

    [Fact]
    public void SpeedMeter_needs_two_samples_and_restarts_when_counters_fall()
    {
        var meter = new SpeedMeter();
        Assert.Null(meter.Sample(1000, 2000, 10_000));
        Assert.Equal((500.0, 3000.0), meter.Sample(1500, 5000, 11_000));
        Assert.Null(meter.Sample(10, 10, 12_000));
        Assert.Equal((90.0, 190.0), meter.Sample(100, 200, 13_000));
    }

    [Fact]
    public void Redactor_removes_uuids_credentials_and_tokens_but_keeps_hosts()
    {
        var text = Redactor.Redact("id 3f2504e0-4f89-11d3-9a0c-0305e82c3301 link trojan://hunter2@srv.example:443 sub https://sub.example/api/t0ken?key=abc");
        Assert.DoesNotContain("3f2504e0", text);
        Assert.DoesNotContain("hunter2", text);
        Assert.DoesNotContain("t0ken", text);
        Assert.DoesNotContain("abc", text);
        Assert.Contains("srv.example", text);
        Assert.Contains("sub.example", text);
        Assert.Equal("https://sub.example", Redactor.SafeUrl("https://sub.example/api/t0ken"));
    }

    [Fact]
    public void DeviceHeaders_leave_out_empty_values()
    {
        var headers = DeviceHeaders.Build("guid-1", "Windows", "", " ");
        Assert.Equal(["x-device-os", "x-hwid"], headers.Keys.Order());
        Assert.Equal("guid-1", headers["x-hwid"]);
    }
}
