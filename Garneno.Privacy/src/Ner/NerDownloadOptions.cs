namespace Garneno.Privacy.Ner;

/// <summary>Where the B-PER NER checkpoint and its vocabulary are fetched from and cached, with the expected model size and an optional SHA-256 of the model.</summary>
public sealed record NerDownloadOptions(string ModelUri, string VocabUri, string LocalModelPath, string LocalVocabPath, long ExpectedModelBytes, string? ModelSha256 = null);
