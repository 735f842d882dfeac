/*
 * Checks that ProjectSettings takes its values from the built-in schema on Load, that Save writes
 * only the values changed from their defaults, and that a saved list replaces the setting's
 * options on reload.
 */
using CalvaVo;
using Xunit;

namespace CalvaVo.Tests;

public class ProjectSettingsTests
{
    [Fact]
    public void DefaultsComeFromTheSchemaAndOnlyChangesAreKept()
    {
        var settings = new ProjectSettings();
        settings.Load();
        Setting endpoint = settings.Categories["Networking"]["UnityLink"].Properties["EndpointIP"];
        Assert.Equal("127.0.0.1:54322", endpoint.Value);
        Assert.Equal("OmniViewModule", settings.Categories["Motion Capture"]["OmniView"].Properties["Plugin"].Value);

        settings.Save();
        // Nothing has changed yet, so the saved JSON is an empty object.
        Assert.Equal("{}", settings.Settings);

        endpoint.Value = "127.0.0.1:6000";
        settings.Save();
        Assert.Contains("127.0.0.1:6000", settings.Settings);
        // Untouched defaults, such as the OmniView plugin name, stay out of the saved text.
        Assert.DoesNotContain("OmniViewModule", settings.Settings);

        var reloaded = new ProjectSettings { Settings = settings.Settings };
        reloaded.Load();
        // ToString is used because the reloaded value may come back from JSON as a different type
        // than the string that was set, while untouched defaults compare directly.
        Assert.Equal("127.0.0.1:6000", reloaded.Categories["Networking"]["UnityLink"].Properties["EndpointIP"].Value?.ToString());
        Assert.Equal("127.0.0.1:54321", reloaded.Categories["Networking"]["MobuLink"].Properties["EndpointIP"].Value);
    }

    [Fact]
    public void SavedListReplacesTheOptions()
    {
        var settings = new ProjectSettings();
        settings.Load();
        Setting endpoints = settings.Categories["LiveLink"]["LiveLink"].Properties["StaticEndpoints"];
        endpoints.Options = new List<string> { "127.0.0.1:7000", "127.0.0.1:7001" };
        // ToList makes Value a separate list from Options, so the reload must restore each one on
        // its own.
        endpoints.Value = endpoints.Options.ToList();
        settings.Save();

        var reloaded = new ProjectSettings { Settings = settings.Settings };
        reloaded.Load();
        Setting loaded = reloaded.Categories["LiveLink"]["LiveLink"].Properties["StaticEndpoints"];
        Assert.Equal(endpoints.Options, loaded.Options);
        Assert.Equal(endpoints.Options, loaded.Value);
    }
}
