/*
 * Checks that a project manifest, given as JSON or YAML, or a JSON scan policy has exactly the
 * expected object shape before any values are read. Each Validate method walks from the root
 * through fixed nested sections. At every object level, JsonObject or YamlObject requires the
 * property names to match one of the arrays below, with none missing, unknown or repeated. YAML
 * text is first reduced by ParseYaml to a private tree of mapping, sequence and scalar nodes that
 * drops scalar contents and resolves aliases to their anchored node. Shape errors surface as
 * InvalidDataException with a dotted path; syntax and alias errors come as library exceptions or
 * YamlException.
 */
using System.IO;
using System.Text.Json;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace RenditionProof.Core;

internal static class ProjectManifestStructureValidator
{
    /// <summary>
    /// Each array is both the allowed and the required key set for one object level, so adding a
    /// name here makes it mandatory in every input checked at that level.
    /// </summary>
    private static readonly string[] ProjectProperties = ["schemaVersion", "name", "master", "renditions", "previousScanPath", "expectations"];
    private static readonly string[] InputProperties = ["path", "kind"];
    private static readonly string[] RenditionProperties = ["id", "locale", "path", "kind", "confirmed", "expectChangedFromPrevious"];
    private static readonly string[] ExpectationProperties = ["durationToleranceSeconds", "videoStreamCount", "audioStreamCount", "subtitleStreamCount", "requireAudioLanguageTag", "audioQuality", "voiceActivity"];
    private static readonly string[] AudioQualityProperties = ["enabled", "silenceThresholdDbFs", "longSilenceSeconds", "headTailSilenceSeconds", "clippingThresholdDbFs", "maxClippedSamplePercent", "maxChannelBalanceDb"];
    private static readonly string[] VoiceActivityProperties = ["enabled", "minimumConfidence", "globalOffsetToleranceSeconds", "boundaryToleranceSeconds", "missingSpeechRegionSeconds", "driftToleranceSeconds", "minimumAlignmentCoverage", "minimumSpeechOverlapRatio"];
    private static readonly string[] PolicyProperties = ["schemaVersion", "expectations"];

    /// <summary>
    /// Throws at the first shape error and returns nothing on success. Lookups such as
    /// root["master"] cannot miss, because JsonObject has already required those keys.
    /// </summary>
    public static void ValidateJson(string text)
    {
        using var document = JsonDocument.Parse(text);
        var root = JsonObject(document.RootElement, "project", ProjectProperties);
        JsonObject(root["master"], "project.master", InputProperties);
        var renditions = root["renditions"];
        // An empty array passes. Each element is checked as an object, with its position in the
        // error path, such as project.renditions[2].
        if (renditions.ValueKind != JsonValueKind.Array)
        {
            throw Shape("project.renditions", "an array");
        }

        var index = 0;
        foreach (var rendition in renditions.EnumerateArray())
        {
            JsonObject(rendition, $"project.renditions[{index}]", RenditionProperties);
            index++;
        }

        var expectations = JsonObject(root["expectations"], "project.expectations", ExpectationProperties);
        JsonObject(expectations["audioQuality"], "project.expectations.audioQuality", AudioQualityProperties);
        JsonObject(expectations["voiceActivity"], "project.expectations.voiceActivity", VoiceActivityProperties);
    }

    /// <summary>
    /// A scan policy file, { schemaVersion, expectations }, under the same rules; its expectations
    /// must have exactly a manifest's expectation properties.
    /// </summary>
    public static void ValidatePolicyJson(string text)
    {
        using var document = JsonDocument.Parse(text);
        // This root allows only schemaVersion and expectations, so a policy carrying a manifest's
        // name or renditions is rejected as unknown.
        var root = JsonObject(document.RootElement, "policy", PolicyProperties);
        var expectations = JsonObject(root["expectations"], "policy.expectations", ExpectationProperties);
        JsonObject(expectations["audioQuality"], "policy.expectations.audioQuality", AudioQualityProperties);
        JsonObject(expectations["voiceActivity"], "policy.expectations.voiceActivity", VoiceActivityProperties);
    }

    public static void ValidateYaml(string text)
    {
        // Mirrors ValidateJson over the parsed YAML tree, with the same paths and messages, so
        // both formats report errors alike.
        var root = YamlObject(ParseYaml(text), "project", ProjectProperties);
        YamlObject(root["master"], "project.master", InputProperties);
        // A null or scalar value fails here; an empty sequence passes with no items to check.
        if (root["renditions"] is not YamlSequenceNode renditions)
        {
            throw Shape("project.renditions", "an array");
        }

        for (var index = 0; index < renditions.Items.Count; index++)
        {
            YamlObject(renditions.Items[index], $"project.renditions[{index}]", RenditionProperties);
        }

        var expectations = YamlObject(root["expectations"], "project.expectations", ExpectationProperties);
        YamlObject(expectations["audioQuality"], "project.expectations.audioQuality", AudioQualityProperties);
        YamlObject(expectations["voiceActivity"], "project.expectations.voiceActivity", VoiceActivityProperties);
    }

    /// <summary>
    /// Names are compared ordinally, so "Name" counts as unknown where "name" is expected.
    /// JsonDocument keeps repeated keys when enumerating an object, so the TryAdd check is what
    /// rejects them. Returns the properties by name for the caller's next level.
    /// </summary>
    private static Dictionary<string, JsonElement> JsonObject(
        JsonElement element,
        string context,
        IReadOnlyCollection<string> required)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Shape(context, "an object");
        }

        var expected = new HashSet<string>(required, StringComparer.Ordinal);
        var actual = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // For example, context "project.renditions[2]" and key "lang" give
            // "project.renditions[2].lang".
            var path = context + "." + property.Name;
            if (!expected.Contains(property.Name))
            {
                throw new InvalidDataException($"Unknown project manifest property '{path}'.");
            }

            if (!actual.TryAdd(property.Name, property.Value))
            {
                throw new InvalidDataException($"Duplicate project manifest property '{path}'.");
            }
        }

        // Runs only once every present key is known and unique, so a missing key is the only
        // failure left to report.
        EnsureRequired(context, expected, actual.Keys);
        return actual;
    }

    /// <summary>
    /// Applies JsonObject's rules to a YamlMappingNode. Its Properties list keeps keys in document
    /// order, repeats included, so TryAdd can reject duplicates.
    /// </summary>
    private static Dictionary<string, YamlStructureNode> YamlObject(
        YamlStructureNode node,
        string context,
        IReadOnlyCollection<string> required)
    {
        if (node is not YamlMappingNode mapping)
        {
            throw Shape(context, "an object");
        }

        var expected = new HashSet<string>(required, StringComparer.Ordinal);
        var actual = new Dictionary<string, YamlStructureNode>(StringComparer.Ordinal);
        foreach (var (name, value) in mapping.Properties)
        {
            var path = context + "." + name;
            if (!expected.Contains(name))
            {
                throw new InvalidDataException($"Unknown project manifest property '{path}'.");
            }

            if (!actual.TryAdd(name, value))
            {
                throw new InvalidDataException($"Duplicate project manifest property '{path}'.");
            }
        }

        EnsureRequired(context, expected, actual.Keys);
        return actual;
    }

    private static void EnsureRequired(
        string context,
        IReadOnlySet<string> expected,
        IEnumerable<string> actual)
    {
        var present = new HashSet<string>(actual, StringComparer.Ordinal);
        // For example, if master and name are absent under 'project', the message lists
        // 'project.master', 'project.name' in ordinal order.
        var missing = expected.Except(present, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidDataException(
                $"Missing project manifest properties under '{context}': {string.Join(", ", missing.Select(name => $"'{context}.{name}'"))}.");
        }
    }

    /// <summary>
    /// Used when a value has the wrong kind, such as a scalar where an object or array is expected.
    /// </summary>
    private static InvalidDataException Shape(string context, string expected)
    {
        return new InvalidDataException($"Project manifest value '{context}' must be {expected}.");
    }

    /// <summary>
    /// Tree nodes hold only structure, which is all the checks above inspect.
    /// </summary>
    private abstract record YamlStructureNode;

    private sealed record YamlMappingNode(
        IReadOnlyList<KeyValuePair<string, YamlStructureNode>> Properties) : YamlStructureNode;

    private sealed record YamlSequenceNode(IReadOnlyList<YamlStructureNode> Items) : YamlStructureNode;

    private sealed record YamlScalarNode : YamlStructureNode
    {
        /// <summary>
        /// Every scalar shares this one instance, because the validator never reads scalar text or
        /// type.
        /// </summary>
        public static YamlScalarNode Instance { get; } = new();
    }

    /// <summary>
    /// Consume throws when the next event is not the named kind, so input with no document, or with
    /// a second one, fails. One anchors table serves the whole parse, letting any later alias find
    /// its anchor.
    /// </summary>
    private static YamlStructureNode ParseYaml(string text)
    {
        var parser = new Parser(new StringReader(text));
        var anchors = new Dictionary<string, YamlStructureNode>(StringComparer.Ordinal);
        parser.Consume<StreamStart>();
        parser.Consume<DocumentStart>();
        var root = ParseYamlNode(parser, anchors);
        parser.Consume<DocumentEnd>();
        parser.Consume<StreamEnd>();
        return root;
    }

    private static YamlStructureNode ParseYamlNode(
        IParser parser,
        IDictionary<string, YamlStructureNode> anchors)
    {
        if (parser.TryConsume<MappingStart>(out var mapping))
        {
            var properties = new List<KeyValuePair<string, YamlStructureNode>>();
            while (!parser.TryConsume<MappingEnd>(out _))
            {
                // Keys must be scalars; a mapping or sequence used as a key makes this Consume
                // throw.
                var key = parser.Consume<Scalar>();
                properties.Add(new KeyValuePair<string, YamlStructureNode>(
                    key.Value,
                    ParseYamlNode(parser, anchors)));
            }

            // The anchor is registered only after all children are parsed, so an alias pointing to
            // this node from inside itself is reported as unknown.
            return RegisterAnchor(mapping.Anchor, new YamlMappingNode(properties), anchors);
        }

        if (parser.TryConsume<SequenceStart>(out var sequence))
        {
            var items = new List<YamlStructureNode>();
            while (!parser.TryConsume<SequenceEnd>(out _))
            {
                items.Add(ParseYamlNode(parser, anchors));
            }

            return RegisterAnchor(sequence.Anchor, new YamlSequenceNode(items), anchors);
        }

        if (parser.TryConsume<Scalar>(out var scalar))
        {
            return RegisterAnchor(scalar.Anchor, YamlScalarNode.Instance, anchors);
        }

        if (parser.TryConsume<AnchorAlias>(out var alias))
        {
            // The alias returns the very node stored for the anchor, so a reused section is
            // checked with the anchored node's shape.
            if (anchors.TryGetValue(alias.Value.Value, out var target))
            {
                return target;
            }

            throw new YamlException(alias.Start, alias.End, $"Unknown YAML alias '*{alias.Value.Value}'.");
        }

        // Any other event kind at this position is rejected, reporting its location.
        if (parser.Current is { } @event)
        {
            throw new YamlException(@event.Start, @event.End, $"Unsupported YAML event: {@event.GetType().Name}.");
        }

        // No current event means the stream ran out while a node was still expected.
        throw new InvalidDataException("Project manifest YAML ended unexpectedly.");
    }

    private static YamlStructureNode RegisterAnchor(
        AnchorName anchor,
        YamlStructureNode node,
        IDictionary<string, YamlStructureNode> anchors)
    {
        if (!anchor.IsEmpty)
        {
            // A later anchor with the same name replaces the earlier one for all aliases that
            // follow.
            anchors[anchor.Value] = node;
        }

        return node;
    }
}
