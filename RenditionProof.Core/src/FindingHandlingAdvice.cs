/*
 * Turns one scan finding into four pieces of fixed, user-facing guidance: a title, an explanation
 * of what the rule means, a next step for the reviewer and a note on limitations. The static
 * factory reads only the finding's rule identifier and status. The identifier, sometimes refined
 * by the status, selects the first three texts. The status alone picks the base limitations text,
 * which is extended when the identifier belongs to the speech-activity or subtitle families. Each
 * call builds a new record from constant strings, so no state is shared between calls.
 */
namespace RenditionProof.Core;

/// <summary>
/// This is a positional record whose constructor parameters run Title, Explanation, NextStep,
/// Limitations. The factory passes its values in exactly that order, so reordering either side
/// would silently swap the texts shown to users. Because it is a record, two advice instances
/// holding the same four strings compare equal.
/// </summary>
public sealed record FindingHandlingAdvice(
    string Title,
    string Explanation,
    string NextStep,
    string Limitations)
{
    /// <summary>
    /// The method has no side effects and reads only RuleId and Status. The same identifier and
    /// status therefore always produce the same four strings, and any other data on the finding,
    /// such as expected or actual values, never changes the advice.
    /// </summary>
    public static FindingHandlingAdvice For(Finding finding)
    {
        // A null finding is rejected here, before the rule identifier or status is read by either
        // switch.
        ArgumentNullException.ThrowIfNull(finding);
        // Arms are tried from top to bottom, and identifiers must match exactly, including case.
        // Where an identifier has a guarded arm (when Status is Unknown or Warning), that arm must
        // stay above the unguarded arm for the same identifier, or it could never be reached. For
        // example, RP.SUBTITLE.TIMESTAMP with status Warning yields Zero-duration subtitle cue,
        // while the same identifier with any other status falls to the shared Subtitle structure
        // needs correction arm. Any unlisted identifier reaches the discard arm and gets generic
        // review guidance.
        var (summary, why, action) = finding.RuleId switch
        {
            "RP.INPUT.PATH" => (
                "Input unavailable",
                "A configured input was not found.",
                "Use Edit inputs to select the intended file or folder. Check that its drive is connected, then scan again."),
            "RP.INPUT.ACCESS" => (
                "Input access incomplete",
                "Part of the delivery could not be inventoried.",
                "Check folder permissions and the reported discovery evidence. Select an accessible delivery copy and scan again."),
            "RP.INPUT.PRESENCE" when finding.Status == FindingStatus.Unknown => (
                "Confirm the pairing",
                "The rendition-to-master relationship has not been confirmed.",
                "Use Edit inputs, verify each locale and file against the approved master, then confirm the mappings and scan again."),
            "RP.INPUT.PRESENCE" => (
                "Delivery input missing",
                "A delivery input has no supported assets.",
                "Use Edit inputs to check the selected location and supported file types. Ask the supplier for missing files, then scan again."),
            "RP.PAIRING.AMBIGUOUS" => (
                "Choose one primary file",
                "Multiple candidates prevent a reliable master/rendition comparison.",
                "Use Edit inputs to select the intended primary file, not a folder containing several candidates. Verify and confirm the mappings, then scan again."),
            "RP.MEDIA.PROBE" => (
                "Metadata unavailable",
                "The media could not be inspected; it is not proven healthy or damaged.",
                "Check FFprobe in Environment setup and run Check setup. Inspect the file in your media player and request a readable copy if necessary."),
            "RP.ASSET.EMPTY" => (
                "Empty delivery file",
                "This file contains zero bytes and cannot provide delivery content.",
                "Ask the supplier to re-export or resend the intended file. Check the replacement and scan again."),
            "RP.SUBTITLE.TIMESTAMP" when finding.Status == FindingStatus.Warning => (
                "Zero-duration subtitle cue",
                "A cue has no display duration.",
                "Inspect the recorded cue and line in your subtitle editor. Verify the intended interval against the delivery specification before requesting a corrected export."),
            "RP.SUBTITLE.TIMESTAMP" or "RP.SUBTITLE.STRUCTURE" => (
                "Subtitle structure needs correction",
                "A supported subtitle cue or timing line could not be read as valid structure.",
                "Use the recorded line and cue numbers to inspect the subtitle in a text or subtitle editor. Verify its format, timestamp separators and cue blocks, then request a corrected file and scan again."),
            "RP.SUBTITLE.REVERSED" => (
                "Subtitle end precedes start",
                "A cue ends before it starts.",
                "Inspect the recorded cue and line in a subtitle editor. Confirm its intended time interval against the media; request corrected timestamps and scan again."),
            "RP.SUBTITLE.ORDER" => (
                "Subtitle timing needs review",
                "A cue has zero duration or starts before an earlier cue; overlapping cues alone are not treated as a defect.",
                "Review the recorded cue and line against the delivery specification. Confirm whether the timing is intentional; do not remove legitimate overlapping dialogue merely to clear a finding."),
            "RP.SUBTITLE.RANGE" when finding.Status == FindingStatus.Unknown => (
                "Subtitle range is not established",
                "A reliable, unambiguous media duration or valid cue timeline is unavailable.",
                "Confirm the subtitle mapping and intended primary media. Check the reported duration evidence and scan a delivery with one readable associated media file; otherwise verify range manually."),
            "RP.SUBTITLE.RANGE" => (
                "Subtitle extends beyond media",
                "A cue ends beyond its recorded associated media duration and the fixed precision allowance.",
                "Inspect the reported cue, media duration and duration source in your subtitle editor. Verify the correct media cut and association before requesting corrected timing; do not broaden unrelated tolerances."),
            "RP.SUBTITLE.READ" => (
                "Subtitle evidence unavailable",
                "The subtitle could not be safely read within supported encoding or resource limits.",
                "Check the recorded reason and line, cue-block blank separators, local file access, size and supported encoding. Obtain an unambiguous UTF-8 subtitle (or BOM-marked UTF-16 SRT) and scan again; this result does not prove a defective subtitle."),
            "RP.ASSET.DUPLICATE" => (
                "Identical localized files",
                "Different rendition slots contain byte-identical media.",
                "Compare the related files and locale assignments. Confirm whether the duplicate is intentional; otherwise request the correct rendition."),
            "RP.MEDIA.DURATION" => (
                "Duration differs",
                "The rendition duration differs from the master beyond the saved tolerance.",
                "Compare the beginnings and endings in your media player or editor. Verify the correct cut and delivery specification before requesting a new export."),
            "RP.MEDIA.RESOLUTION" => (
                "Resolution differs",
                "The rendition has a different video frame size from the approved master.",
                "Compare the reported frame sizes with the delivery specification. Confirm any intentional resizing or request a corrected export."),
            "RP.MEDIA.FRAMERATE" => (
                "Frame rate differs",
                "The rendition frame rate differs from the approved master.",
                "Check the delivery specification and export settings. Review playback timing before accepting an intentional conversion."),
            "RP.STREAM.VIDEO_COUNT" or "RP.STREAM.AUDIO_COUNT" or "RP.STREAM.SUBTITLE_COUNT" => (
                "Unexpected track count",
                "The inspected stream count does not match the saved expectation.",
                "Inspect the file's video, audio and subtitle tracks in your media tool. Compare them with the delivery specification and request missing or corrected tracks."),
            "RP.STREAM.AUDIO_LANGUAGE" => (
                "Audio language tag differs",
                "An audio language tag is absent or differs from the configured locale.",
                "Check the locale mapping and track metadata. Have a native-language reviewer listen to the track; a tag cannot establish the spoken language."),
            "RP.AUDIO.ANALYSIS" => (
                "Audio evidence unavailable",
                "Decoded-audio checks could not be completed.",
                "Check FFmpeg in Environment setup and run Check setup. Confirm that the selected file has a readable audio track, then scan again."),
            "RP.AUDIO.SILENCE_ALL" => (
                "Audio is effectively silent",
                "The decoded peak level is at or below the configured silence threshold.",
                "Listen to the intended audio track and inspect its waveform. Confirm whether silence is intentional; otherwise request an audible export."),
            "RP.AUDIO.CLIPPING" => (
                "Possible audio clipping",
                "Clipped or near-full-scale samples exceed the configured limit.",
                "Listen for distortion and inspect peak levels in an audio editor. Ask the supplier to review the mix or export; a threshold finding alone does not prove audible distortion."),
            "RP.AUDIO.SILENCE_LONG" => (
                "Long silent region",
                "A decoded silent interval exceeds the saved duration limit.",
                "Use Audio evidence and your audio editor to locate and listen to the silent interval. Compare it with intentional pauses; the maximum duration is not an exact timestamp."),
            "RP.AUDIO.SILENCE_HEAD_TAIL" => (
                "Leading or trailing silence",
                "Silence at the start or end exceeds the configured allowance.",
                "Review the beginning and end against the master and delivery specification. Confirm intentional handles or request a corrected export."),
            "RP.AUDIO.CHANNEL_BALANCE" => (
                "Channel levels differ",
                "The channel RMS level difference exceeds the configured limit.",
                "Listen to each channel separately and inspect routing and levels. Confirm intentional channel roles before requesting a new mix."),
            "RP.VAD.HEALTH" => (
                "Speech evidence needs review",
                "The detector is unavailable, invalid, or has insufficient high-confidence speech.",
                "Check the optional local VAD plugin/model and inspect Voice activity evidence. If speech is present but detection is unreliable, review manually; disabling VAD does not validate speech timing."),
            "RP.VAD.ALIGNMENT" => (
                "Speech alignment is uncertain",
                "Speech evidence cannot support a reliable timing comparison.",
                "Check the chosen master/rendition and detector identities in Voice activity evidence. Compare the recordings manually; do not infer an offset or missing content from this result."),
            "RP.VAD.GLOBAL_OFFSET" => (
                "Possible speech offset",
                "High-confidence speech regions show a consistent timing difference.",
                "Review the master and rendition near the first speech region. Decide whether the difference is an intended language adaptation or an export offset."),
            "RP.VAD.DRIFT" => (
                "Possible speech timing drift",
                "The speech timing difference accumulates across the rendition.",
                "Compare speech near the beginning, middle and end. Review edit timing and export settings with a native-language reviewer."),
            "RP.VAD.MISSING_SPEECH" or "RP.VAD.TRUNCATION_HEAD" or "RP.VAD.TRUNCATION_TAIL" => (
                "Possible missing speech region",
                "An aligned master speech region has insufficient overlap with rendition speech.",
                "Use the reported region boundaries and Voice activity evidence to listen to both versions. Have a native-language reviewer distinguish intentional adaptation from missing content."),
            "RP.VERSION.PREVIOUS" when finding.Status == FindingStatus.Unknown => (
                "Previous report unavailable",
                "The configured approved baseline could not be loaded.",
                "Use Advanced options to select the correct previous renditionproof-report.json, or remove an unintended baseline. Scan again; no version comparison is established yet."),
            "RP.VERSION.PREVIOUS" => (
                "Expected revision is unchanged",
                "An asset expected to change has the same bytes as the approved baseline.",
                "Check the intended revision and supplier delivery. Confirm whether an unchanged asset is acceptable or request the updated rendition."),
            _ => (
                "Review the recorded evidence",
                "This rule has no dedicated handling guide in this version.",
                "Read the finding, expected/actual values and local report. Verify the delivery specification and ask a reviewer before accepting or changing the file.")
        };
        // The base limitations text depends only on the status, never on the rule. Pass and
        // Unknown each get their own caveat, and every other status value shares the default
        // human-review wording. For example, an RP.MEDIA.DURATION finding with status Unknown gets
        // the insufficient-evidence caveat, while its title still reads Duration differs, because
        // that identifier has no status-guarded arm above.
        var limitations = finding.Status switch
        {
            FindingStatus.Pass => "This check passed only its recorded conditions; it is not final delivery approval.",
            FindingStatus.Unknown => "Unknown means insufficient evidence, not Pass or a confirmed defect. Resolve the evidence gap or review manually; this is not final delivery approval.",
            _ => "This is a preflight finding for human review, not final delivery approval. Validate expectations against the delivery specification; do not relax thresholds just to clear a finding."
        };
        // Family caveats are appended after the status text, so they apply whatever the status is,
        // Pass included. The ordinal comparison makes the prefix test exact and case-sensitive,
        // matching the way the switch above compares whole identifiers. Identifiers that have no
        // switch arm of their own but carry one of these prefixes still receive the family caveat
        // on top of the generic guidance.
        if (finding.RuleId.StartsWith("RP.VAD.", StringComparison.Ordinal))
        {
            // The leading space keeps the appended sentence apart from the status text. Example:
            // RP.VAD.DRIFT with status Warning yields the human-review sentence followed directly
            // by this speech-timing caveat, while the title and next step come from the drift arm.
            limitations += " Speech activity does not establish translation accuracy or content equivalence; languages can legitimately have different timing.";
        }
        // The two prefixes cannot both match one identifier, so at most one family caveat is ever
        // added. Using a separate if here instead of else-if therefore gives the same result. A
        // new family caveat would need its own prefix test, placed in the same way after the
        // status switch.
        if (finding.RuleId.StartsWith("RP.SUBTITLE.", StringComparison.Ordinal))
        {
            // This note applies to every identifier starting with RP.SUBTITLE., including
            // RP.SUBTITLE.READ and the Unknown case of RP.SUBTITLE.RANGE. In those cases it
            // follows the insufficient-evidence caveat or the default caveat chosen by status.
            limitations += " These are offline structure/timing checks, not translation, caption-content or complete WebVTT layout validation. Original source files are never repaired automatically.";
        }
        // The tuple parts map by position: summary becomes Title, why becomes Explanation, action
        // becomes NextStep, and the assembled limitations string becomes Limitations. All four
        // values are always non-null here, because every switch arm supplies three literals and
        // the limitations string is built from non-null pieces.
        return new FindingHandlingAdvice(summary, why, action, limitations);
    }
}
