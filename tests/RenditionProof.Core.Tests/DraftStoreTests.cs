/*
 * Runs the JSON draft store through one lifecycle on a fresh temporary file. An absent file loads
 * as empty, and a saved draft round-trips with its enum written by name. Drafts with a foreign
 * document type, schema version 2 or broken JSON are refused on load, and clearing deletes the
 * file. Every step reuses the same path, so the order of saves and loads matters.
 */
using RenditionProof.Core;
using RenditionProof.Desktop;
using Xunit;

namespace RenditionProof.Core.Tests;

public sealed class DraftStoreTests
{
    [Fact]
    public async Task SavesLoadsRefusesForeignDocumentAndClears()
    {
        // A unique folder per run keeps repeated or parallel runs from reading each other's draft.
        var folder = Path.Combine(Path.GetTempPath(), "rp-draft-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new JsonProjectDraftStore(Path.Combine(folder, "draft.json"));
            // Before any save there is no file, so both the document and the warning come back
            // null.
            Assert.Equal(new ProjectDraftLoadResult(null, null), await store.LoadAsync());

            var saved = await store.SaveAsync(new ProjectDraftDocument
            {
                Name = "Trailer",
                OriginalMasterKind = InputKind.Video,
                RenditionRecords = [new RenditionSpec { Id = "de", Locale = "de-DE", Confirmed = true }]
            });
            Assert.True(saved.Success, saved.Error);
            // The raw file text is checked because the kind must be stored as its name, not as a
            // number.
            Assert.Contains("\"originalMasterKind\": \"Video\"", File.ReadAllText(store.Path));
            var loaded = await store.LoadAsync();
            Assert.Null(loaded.Warning);
            Assert.Equal("Trailer", loaded.Document!.Name);
            Assert.Equal(InputKind.Video, loaded.Document.OriginalMasterKind);
            Assert.Equal("de-DE", Assert.Single(loaded.Document.RenditionRecords).Locale);

            await store.SaveAsync(new ProjectDraftDocument { DocumentType = "Other.Document" });
            var foreign = await store.LoadAsync();
            Assert.Null(foreign.Document);
            Assert.NotNull(foreign.Warning);
            await store.SaveAsync(new ProjectDraftDocument { SchemaVersion = 2 });
            // Only the document is checked here: a draft with schema version 2 is dropped on load
            // just like the foreign document type.
            Assert.Null((await store.LoadAsync()).Document);
            File.WriteAllText(store.Path, "{ not json");
            Assert.NotNull((await store.LoadAsync()).Warning);

            Assert.True((await store.ClearAsync()).Success);
            Assert.False(File.Exists(store.Path));
            Assert.Equal(new ProjectDraftLoadResult(null, null), await store.LoadAsync());
        }
        finally
        {
            // Runs even when an assertion fails, so no temporary folder is left behind.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
