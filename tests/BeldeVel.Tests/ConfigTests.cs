/*
 * Checks how the API base URL is resolved and that the chosen UI language is saved and read back.
 * The URL comes first from the RUM_API_BASE_URL variable, then from RUM/rum_api.json, then from a
 * built-in default. Each test starts by pointing XDG_DATA_HOME at a fresh temp folder, so
 * LocalApplicationData and the files under it belong to that test alone. Dispose then restores
 * both variables, reloads the preferences and deletes the folder.
 */
using BeldeVel.Localization;
using Xunit;

namespace BeldeVel.Tests
{
    /// <summary>Tests that change environment variables or LOCALAPPDATA files run one at a time.</summary>
    [CollectionDefinition("environment", DisableParallelization = true)]
    public class EnvironmentCollection { }

    [Collection("environment")]
    public class ConfigTests : IDisposable
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), "rum-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _previousBase = Environment.GetEnvironmentVariable("RUM_API_BASE_URL");

        public ConfigTests()
        {
            // On Linux LocalApplicationData follows XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
            Directory.CreateDirectory(Path.Combine(_home, "RUM"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousHome);
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", _previousBase);
            // Reloading after the variable is restored stops a language set in a test from
            // carrying into later tests.
            RumUiPreferences.Reload();
            Directory.Delete(_home, true);
        }

        [Fact]
        public void Base_url_comes_from_the_environment_then_the_file_then_the_default()
        {
            // A value of only spaces counts as unset, so with no file yet the default is expected.
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", "  ");
            Assert.Equal("https://bim-portal.example", RumApiConfig.ResolveBaseUrl());

            File.WriteAllText(Path.Combine(_home, "RUM", "rum_api.json"), "{\"BaseUrl\": \"http://from-file:81/ \"}");
            // The expected value shows the file's trailing slash and space being trimmed.
            Assert.Equal("http://from-file:81", RumApiConfig.ResolveBaseUrl());

            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", "http://localhost:9/");
            // A set variable wins over the file, and its trailing slash is dropped too.
            Assert.Equal("http://localhost:9", RumApiConfig.ResolveBaseUrl());
            // Endpoint URLs are built from the base that is resolved at the time they are read.
            Assert.StartsWith("http://localhost:9/api/", RumEndpoints.PluginPasswordLoginUrl);
        }

        [Fact]
        public void Malformed_config_file_falls_back_to_the_default()
        {
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", null);
            File.WriteAllText(Path.Combine(_home, "RUM", "rum_api.json"), "{ not json");
            Assert.Equal("https://bim-portal.example", RumApiConfig.ResolveBaseUrl());
        }

        [Fact]
        public void Chosen_language_is_kept_and_read_back_by_the_ribbon_labels()
        {
            RumUiPreferences.SetUiLanguage("ES");
            // Reload rereads the saved preference, so the check covers what was stored and not
            // just memory; the upper-case "ES" is expected to count as Spanish.
            RumUiPreferences.Reload();
            Assert.True(RumUiPreferences.IsSpanish);
            var spanish = RumRibbonLabels.ExportButton();

            RumUiPreferences.SetUiLanguage("en");
            RumUiPreferences.Reload();
            Assert.NotEqual(spanish, RumRibbonLabels.ExportButton());
        }
    }
}
