namespace Garneno.Privacy.Ner;

using System.Collections.Immutable;
using System.Numerics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

/// <remarks>
/// Loads the ONNX checkpoint with a <see cref="SessionOptions"/> set to sequential execution.
/// The WordPiece tokenizer turns the text into tokens with their char ranges, which are fed as
/// input_ids of shape (1, n) framed by [CLS] and [SEP]; token_type_ids are all 0 and
/// attention_mask is all 1. Each <see cref="FindPersonSpans"/> call runs one inference pass;
/// the logits are argmax'd per token and runs of B-PER / I-PER labels become <see cref="NerSpan"/>s.
/// </remarks>
public sealed class BertNerRunner : INerRunner, IDisposable
{
	/// <summary>
	/// The model takes at most 512 positions, and two are kept for [CLS] and [SEP], so 510 word
	/// pieces fit; text past them is never scanned.
	/// </summary>
	private const int MaxContentTokens = 512 - 2;
	private const int LabelBPer = 3;
	private const int LabelIPer = 4;
	private const int ClsId = 101;
	private const int SepId = 102;
	private const int UnkId = 100;

	private readonly InferenceSession _session;
	private readonly IReadOnlyDictionary<string, int> _vocab;
	private bool _disposed;

	private BertNerRunner(InferenceSession session, IReadOnlyDictionary<string, int> vocab)
	{
		_session = session;
		_vocab = vocab;
	}

	/// <summary>Whether the runner is ready for detection. Returns false once disposed.</summary>
	public bool IsReady => !_disposed;

	/// <summary>Loads the ONNX checkpoint and WordPiece vocabulary from the given file paths.</summary>
	/// <param name="modelPath">Path to the .onnx model file.</param>
	/// <param name="vocabPath">Path to the vocabulary file (one token per line).</param>
	public static BertNerRunner Load(string modelPath, string vocabPath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
		ArgumentException.ThrowIfNullOrWhiteSpace(vocabPath);
		var options = new SessionOptions { ExecutionMode = ExecutionMode.ORT_SEQUENTIAL };
		var session = new InferenceSession(modelPath, options);
		var vocab = LoadVocab(vocabPath);
		return new BertNerRunner(session, vocab);
	}

	/// <summary>Finds person spans in <paramref name="text"/> (offsets are UTF-16 <see cref="char"/> offsets).</summary>
	public IReadOnlyList<NerSpan> FindPersonSpans(string text)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		ArgumentNullException.ThrowIfNull(text);

		if (text.Length == 0) return [];

		var tokens = Tokenize(text);
		if (tokens.Count == 0) return [];

		if (tokens.Count > MaxContentTokens)
			tokens = tokens.Slice(0, MaxContentTokens);

		var batchSize = tokens.Count + 2;
		var inputIds = new long[batchSize];
		var tokenTypeIds = new long[batchSize];
		var attentionMask = new long[batchSize];

		inputIds[0] = ClsId; attentionMask[0] = 1;
		for (var i = 0; i < tokens.Count; i++)
		{
			// A piece missing from the vocabulary is sent as the unknown id rather than failing
			// the call.
			inputIds[i + 1] = _vocab.GetValueOrDefault(tokens[i].Token, UnkId);
			attentionMask[i + 1] = 1;
		}
		inputIds[batchSize - 1] = SepId; attentionMask[batchSize - 1] = 1;

		var dimensions = new[] { 1, batchSize };
		var inputIdsTensor = new DenseTensor<long>(inputIds.AsMemory(), dimensions, false);
		var tokenTypeIdsTensor = new DenseTensor<long>(tokenTypeIds.AsMemory(), dimensions, false);
		var attentionMaskTensor = new DenseTensor<long>(attentionMask.AsMemory(), dimensions, false);

		var inputs = new List<NamedOnnxValue>
		{
			NamedOnnxValue.CreateFromTensor("input_ids", inputIdsTensor),
			NamedOnnxValue.CreateFromTensor("attention_mask", attentionMaskTensor),
			NamedOnnxValue.CreateFromTensor("token_type_ids", tokenTypeIdsTensor)
		};

		// The first output is read as logits shaped (1, n + 2, classes), in the same order as the
		// inputs.
		using var session = _session.Run(inputs);
		var logits = session[0].AsTensor<float>();

		return DecodePersonSpans(tokens, logits);
	}

	/// <summary>Releases the runner and frees the model from memory.</summary>
	public void Dispose()
	{
		if (_disposed) return;
		_session.Dispose();
		_disposed = true;
	}

	private static List<NerSpan> DecodePersonSpans(List<(int CharStart, int CharEnd, string Token)> tokens, Tensor<float> logits)
	{
		var numClasses = logits.Dimensions[2];

		// --- Argmax per token -------------------------------------------------
		var labels = new int[tokens.Count];
		for (var t = 0; t < tokens.Count; t++)
		{
			// Label t sits one position to the right because [CLS] takes position 0; [CLS] and
			// [SEP] are never decoded.
			var tokenIdx = t + 1;
			var bestScore = float.MinValue;
			var bestClass = 0;
			for (var c = 0; c < numClasses; c++)
			{
				var s = logits[0, tokenIdx, c];
				if (s > bestScore) { bestScore = s; bestClass = c; }
			}
			labels[t] = bestClass;
		}

		// --- Extract contiguous B/I runs into per-person spans ----------------
		var result = new List<NerSpan>();
		for (var i = 0; i < labels.Length; i++)
		{
			// A span only starts at B-PER; an I-PER with no B-PER before it is dropped.
			if (labels[i] != LabelBPer) continue;

			var charStart = tokens[i].CharStart;
			var charEnd = tokens[i].CharEnd;

			var end = i + 1;
			while (end < labels.Length && labels[end] == LabelIPer)
			{
				// The span grows to the end of the last I-PER piece, so pieces "Jo" (0..2) and
				// "##hn" (2..4) give start 0, length 4.
				charEnd = tokens[end].CharEnd;
				end++;
			}

			result.Add(new NerSpan(charStart, charEnd - charStart, "B-PER"));
			// Skips the pieces already taken into this span, because the loop adds one more.
			i = end - 1;
		}

		return result;
	}

	private List<(int CharStart, int CharEnd, string Token)> Tokenize(string text)
	{
		var output = new List<(int, int, string)>();
		var i = 0;
		while (i < text.Length)
		{
			while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
			if (i >= text.Length) break;

			var wordStart = i;
			while (i < text.Length && !char.IsWhiteSpace(text[i]) && !char.IsPunctuation(text[i]) && !char.IsSymbol(text[i]))
				i++;

			// If we stopped at punctuation, process just the punct char as its own token
			if (i == wordStart)
			{
				i++; // skip punct char as standalone token
			}

			var word = text.Substring(wordStart, i - wordStart);
			WordPieceTokenize(word, wordStart, output);
		}
		return output;
	}

	private void WordPieceTokenize(string word, int charOffset, List<(int, int, string)> output)
	{
		var isStart = true;
		var start = 0;
		while (start < word.Length)
		{
			var end = word.Length;
			string? matchedToken = null;
			// Greedy longest match: try the whole rest first, then shorten by one char each time.
			for (; end > start; end--)
			{
				var substr = isStart ? word[start..end] : $"##{word[start..end]}";
				if (_vocab.ContainsKey(substr)) { matchedToken = substr; break; }
			}

			// If any part of the word has no match, the rest becomes one [UNK] piece and earlier
			// pieces are kept.
			if (matchedToken == null)
			{
				output.Add((charOffset + start, charOffset + word.Length, "[UNK]"));
				return;
			}

			output.Add((charOffset + start, charOffset + end, matchedToken));
			start = end;
			isStart = false;
		}
	}

	private static IReadOnlyDictionary<string, int> LoadVocab(string vocabPath)
	{
		var lines = File.ReadAllLines(vocabPath);
		var dict = new Dictionary<string, int>(lines.Length, StringComparer.Ordinal);
		for (var i = 0; i < lines.Length; i++)
		{
			var trimmed = lines[i].Trim();
			if (trimmed.Length > 0)
				dict[trimmed] = i;
		}
		return dict;
	}
}
