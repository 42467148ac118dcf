using System.Text;
using Garneno.Config;
using Garneno.Privacy;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.Config;

public class PanConfigTests
{
    private const string SampleXml = """
        <?xml version="1.0"?>
        <config version="11.2.0" time="2024/05/01 10:22:33">
          <devices>
            <entry name="localhost.localdomain">
              <deviceconfig><system><hostname>fw-edge-01</hostname><sw-version>11.2.4</sw-version></system></deviceconfig>
              <vsys>
                <entry name="vsys1">
                  <zone>
                    <entry name="trust"><network><layer3><member>ethernet1/2</member></layer3></network></entry>
                    <entry name="untrust"><network><layer3><member>ethernet1/1</member></layer3></network></entry>
                  </zone>
                  <address>
                    <entry name="web-srv"><ip-netmask>10.0.0.5/32</ip-netmask></entry>
                  </address>
                  <rulebase>
                    <security><rules>
                      <entry name="allow-web" uuid="u-1">
                        <from><member>untrust</member></from><to><member>trust</member></to>
                        <destination><member>web-srv</member></destination><action>allow</action>
                      </entry>
                    </rules></security>
                    <nat><rules>
                      <entry name="dnat-web">
                        <from><member>untrust</member></from><to><member>untrust</member></to>
                        <destination-translation><translated-address>web-srv</translated-address></destination-translation>
                      </entry>
                    </rules></nat>
                  </rulebase>
                </entry>
              </vsys>
            </entry>
          </devices>
          <mgt-config><users><entry name="admin"><phash>$1$secrethash$abc</phash></entry></users></mgt-config>
        </config>
        """;

    private static async Task<ConfigSource> ImportAsync(string xml, string name = "fw-running-config.xml")
    {
        var bytes = Encoding.UTF8.GetBytes(xml);
        var importer = new ConfigImporter(new PanConfigParser());
        return await importer.ImportStreamAsync(new MemoryStream(bytes), name, name, bytes.Length);
    }

    [Fact]
    public async Task Import_parses_the_tree_and_every_lens_reads_its_objects_back()
    {
        var source = await ImportAsync(SampleXml);

        Assert.Equal(PanConfigKind.Configuration, source.Kind);
        Assert.Equal(ConfigProvenance.RunningConfig, source.Provenance);
        Assert.Equal("11.2.4", source.Version);
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 22, 33, TimeSpan.Zero), source.CaptureStamp!.CapturedAt);

        var vsys = Assert.Single(Assert.Single(source.Document.Devices).VirtualSystems);
        Assert.Equal(["trust", "untrust"], vsys.Zones.Select(z => z.Name));
        Assert.Equal(["ethernet1/1"], vsys.Zones[1].Interfaces);
        var address = Assert.Single(vsys.AddressObjects);
        Assert.Equal(("web-srv", "10.0.0.5/32"), (address.Name, address.Value));
        var rule = Assert.Single(vsys.Rulebase!.SecurityRules);
        Assert.Equal(("allow-web", "u-1", "allow"), (rule.Name, rule.Uuid, rule.Action));
        Assert.Equal(["web-srv"], rule.DestinationAddresses);
        var nat = Assert.Single(vsys.Rulebase.NatRules);
        Assert.Equal(("dnat-web", "web-srv"), (nat.Name, nat.TranslatedDestinationAddress));

        // Paths round-trip through their text form back to the same node.
        var found = source.Document.FindNode(ConfigNodePath.Parse(address.Path.ToString()));
        Assert.Same(address.Node, found);
    }

    [Fact]
    public async Task Secret_scrubber_hides_the_secret_and_keeps_the_rest()
    {
        var source = await ImportAsync(SampleXml);

        var xml = ConfigXmlWriter.ToXmlString(ConfigSecretScrubber.Scrub(source.Document.Root));

        Assert.DoesNotContain("secrethash", xml);
        Assert.Contains("<phash>[REDACTED-config-secret:phash]</phash>", xml);
        Assert.Contains("<entry name=\"web-srv\"><ip-netmask>10.0.0.5/32</ip-netmask></entry>", xml);
        Assert.Contains("secrethash", ConfigXmlWriter.ToXmlString(source.Document.Root));

        // The model boundary scrubs the secret too, and tokenizes the device identity reversibly.
        var adapter = new ConfigTokenizationAdapter(new TokenizationService(), NullLogger<ConfigTokenizationAdapter>.Instance);
        var map = new TokenMap();
        var egress = adapter.SerializeForBoundary(source.Document.Root, TokenizationPolicy.CreateDefault(), map);
        Assert.DoesNotContain("secrethash", egress);
        Assert.DoesNotContain("fw-edge-01", egress);
        Assert.Contains("<ip-netmask>", egress);
        Assert.Contains("fw-edge-01", adapter.RestoreForDisplay(egress, map));
    }

    [Fact]
    public async Task A_file_that_is_not_a_pan_os_config_is_refused()
    {
        const string other = "<?xml version=\"1.0\"?><project><config>x</config></project>";

        Assert.Null(await ConfigRootSniffer.SniffAsync(new MemoryStream(Encoding.UTF8.GetBytes(other))));
        Assert.Null(await ConfigRootSniffer.SniffAsync(new MemoryStream(Encoding.UTF8.GetBytes("not xml at all"))));
        Assert.Equal(PanConfigKind.PushedSharedPolicy,
            await ConfigRootSniffer.SniffAsync(new MemoryStream(Encoding.UTF8.GetBytes("<policy><panorama/></policy>"))));
        var refused = await Assert.ThrowsAsync<PanConfigParseException>(() => ImportAsync(other));
        Assert.Equal(PanConfigParseErrorKind.NotPanConfig, refused.Kind);
    }

    [Fact]
    public async Task Parser_reports_malformed_xml_oversize_input_and_drops_control_bytes()
    {
        var parser = new PanConfigParser();

        var malformed = await Assert.ThrowsAsync<PanConfigParseException>(() =>
            parser.ParseAsync(new MemoryStream(Encoding.UTF8.GetBytes("<config><devices></config>"))));
        Assert.Equal(PanConfigParseErrorKind.MalformedXml, malformed.Kind);
        Assert.Equal(1, malformed.LineNumber);

        var big = Encoding.UTF8.GetBytes(SampleXml);
        var tooLarge = await Assert.ThrowsAsync<PanConfigParseException>(() =>
            parser.ParseAsync(new MemoryStream(big), new PanConfigParserOptions { MaxInputBytes = 100 }));
        Assert.Equal(PanConfigParseErrorKind.InputTooLarge, tooLarge.Kind);

        var document = await parser.ParseAsync(new MemoryStream(Encoding.UTF8.GetBytes("<config><shared><description>a\u0001b</description></shared></config>")));
        Assert.Equal("ab", document.Root.Child("shared")!.Child("description")!.Value);
        Assert.Equal(1, document.ScrubbedControlBytes);
    }
}
