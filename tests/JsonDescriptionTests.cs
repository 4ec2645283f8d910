/*
 * Feeds a fixed JSON description to EvneRexAPI without a device and checks how it splits into
 * info, commands and settings and turns back into JSON. Name suffixes drive the setting model:
 * "__dd_" marks a dropdown and "__h_" a hidden setting. An untagged array becomes an Array setting
 * and a scalar a Singular one.
 */
using System.Text.Json.Nodes;
using TalleZa;
using Xunit;

namespace Tests
{
    public class JsonDescriptionTests
    {
        /// <summary>
        /// Holds one setting of each kind; the Linearisation__h_ section name carries the hidden
        /// suffix too.
        /// </summary>
        private const string Description = """
            {"Info": {"firmwareVersion": "2.1", "serialNumber": "42"},
             "Commands": {"setStartOfRange": 1, "factoryReset": 7},
             "Settings": {"gain": 2.5, "mode__dd_": [1, 2, 3], "secret__h_": true, "range": [0, 10]},
             "Linearisation__h_": {"numberOfCalibrationPoints": 3}}
            """;

        [Fact]
        public void ParsedDescriptionGivesInfoCommandsAndTaggedSettings()
        {
            var api = new EvneRexAPI("", transportProtocol: TransportProtocol.InMemory);

            Assert.True(api.ParseJsonStringToJson(Description, out API_Error error));
            Assert.Equal(API_Error.NO_ERROR, error);
            Assert.Equal("2.1", api.GetInfoDictionary(out _)["firmwareVersion"]);
            Assert.Equal(7, api.GetCommands(out _)["factoryReset"]);

            // Keyed by name so each setting kind can be checked directly.
            var settings = api.GetSettings(out error).ToDictionary(s => s.Name);
            Assert.Equal(SettingCardinality.Singular, settings["gain"].SettingCardinality);
            Assert.Equal(2.5, settings["gain"].SelectedItem);
            Assert.Equal(SettingCardinality.Dropdown, settings["mode__dd_"].SettingCardinality);
            Assert.Equal([SettingTag.Dropdown, SettingTag.Visible], settings["mode__dd_"].Tags);
            Assert.Equal([SettingTag.Hidden], settings["secret__h_"].Tags);
            Assert.Equal(SettingCardinality.Array, settings["range"].SettingCardinality);
            // Array values come back as doubles even though the JSON holds integers.
            Assert.Equal([0.0, 10.0], settings["range"].Values);
        }

        [Fact]
        public void SettingsListsTurnIntoJsonAndBack()
        {
            var api = new EvneRexAPI("", transportProtocol: TransportProtocol.InMemory);
            Assert.True(api.ParseJsonStringToJson(Description, out _));

            // Serialising the settings list nests them under a "Settings" object.
            string text = api.ParseSettingsListToString(api.GetSettings(out _), out API_Error error);
            Assert.Equal(2.5, (double)JsonNode.Parse(text)!["Settings"]!["gain"]!);
            // An empty list yields an empty string and EMPTY_PARAMETER instead of empty JSON.
            Assert.Equal("", api.ParseSettingsListToString([], out error));
            Assert.Equal(API_Error.EMPTY_PARAMETER, error);

            // Parsing a partial "Settings" object both returns the list and updates the API's
            // stored settings, so gain reads 4 from either.
            List<Setting> updated = api.ParseJsonStringToSettingsList("{\"Settings\": {\"gain\": 4}}", "Settings", out error);
            Assert.Equal(API_Error.NO_ERROR, error);
            Assert.Equal(4.0, updated.Single(s => s.Name == "gain").SelectedItem);
            Assert.Equal(4.0, api.GetSettings(out _).Single(s => s.Name == "gain").SelectedItem);

            // The initial list keeps the value from the first parse, and ResetSettings copies it
            // back over the edit.
            Assert.Equal(2.5, api.GetInitialSettingList(out error, ElectronicsChannel.Single).Single(s => s.Name == "gain").SelectedItem);
            Assert.True(api.ResetSettings(out error));
            Assert.Equal(2.5, api.GetSettings(out _).Single(s => s.Name == "gain").SelectedItem);
        }

        [Fact]
        public void MalformedJsonGivesJsonParsing()
        {
            var api = new EvneRexAPI("", transportProtocol: TransportProtocol.InMemory);

            // A truncated document fails with JSON_PARSING.
            Assert.False(api.ParseJsonStringToJson("{\"Info\": ", out API_Error error));
            Assert.Equal(API_Error.JSON_PARSING, error);
        }
    }
}
