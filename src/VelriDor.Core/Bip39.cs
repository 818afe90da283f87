/*
 * Converts between raw entropy and BIP39 English recovery words. Mnemonic appends the first
 * entropy-bits/32 bits of the entropy's SHA-256 hash and reads the bit string in 11-bit groups as
 * wordlist indices. Entropy reverses this, rebuilding the bytes and rejecting any phrase whose
 * trailing bits differ from the recomputed hash. ParsePhrase turns free text into a word list for
 * Entropy, and GenerateRecovery pairs fresh 32 bytes with their 24 words.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace VelriDor.Core;

/// <summary>BIP39 mnemonic helpers (English wordlist).</summary>
public static class Bip39
{
    public static IReadOnlyList<string> Wordlist => Bip39Wordlist.Words;

    /// <summary>
    /// Built during static initialization, so a wordlist of the wrong size makes the first use of
    /// this class fail with a type initialization error.
    /// </summary>
    private static readonly Dictionary<string, int> IndexOfWord = BuildIndex();

    private static Dictionary<string, int> BuildIndex()
    {
        if (Bip39Wordlist.Words.Length != 2048)
        {
            throw new InvalidOperationException("BIP39 wordlist must contain exactly 2048 words");
        }

        var d = new Dictionary<string, int>(2048);
        for (var i = 0; i < Bip39Wordlist.Words.Length; i++)
        {
            // If a word appeared twice, its last index would win.
            d[Bip39Wordlist.Words[i]] = i;
        }

        return d;
    }

    public static string[] ParsePhrase(string text)
    {
        var words = new List<string>();
        var start = -1;
        // Looping one step past the end treats end of text as a separator, so a trailing word is
        // still added. Any character that is not an ASCII letter ends a word, and letter-free
        // input yields an empty array.
        for (var i = 0; i <= text.Length; i++)
        {
            var letter = i < text.Length && char.IsAsciiLetter(text[i]);
            if (letter && start < 0)
            {
                start = i;
            }
            else if (!letter && start >= 0)
            {
                words.Add(text[start..i].ToLowerInvariant());
                start = -1;
            }
        }

        return words.ToArray();
    }

    public static string[] Mnemonic(SecureBytes entropy)
    {
        var bytes = entropy.Span;
        if (bytes.Length is not (16 or 20 or 24 or 28 or 32))
        {
            throw new ArgumentException("Invalid entropy length");
        }

        var hash = SHA256.HashData(bytes);
        // Each allowed length gives a multiple of 11 bits: 16 bytes give 4 checksum bits and 132
        // in all (12 words), and 32 bytes give 8 and 264 (24 words). The checksum is at most 8
        // bits, so hash[0] alone supplies it.
        var csBits = bytes.Length * 8 / 32;
        var bits = new List<bool>(bytes.Length * 8 + csBits);
        foreach (var b in bytes)
        {
            for (var j = 7; j >= 0; j--)
            {
                bits.Add((b >> j & 1) == 1);
            }
        }

        for (var i = 0; i < csBits; i++)
        {
            bits.Add((hash[0] >> (7 - i) & 1) == 1);
        }

        var words = new List<string>();
        for (var i = 0; i < bits.Count; i += 11)
        {
            var idx = 0;
            for (var j = 0; j < 11; j++)
            {
                // Bits are taken most significant first, so each group is an index from 0 to 2047.
                idx = (idx << 1) | (bits[i + j] ? 1 : 0);
            }

            words.Add(Bip39Wordlist.Words[idx]);
        }

        return words.ToArray();
    }

    /// <summary>Decode words to entropy; throws on checksum or word errors.</summary>
    public static SecureBytes Entropy(IReadOnlyList<string> words)
    {
        var n = words.Count;
        if (n is not (12 or 15 or 18 or 21 or 24))
        {
            throw VelriDorException.InvalidRecoveryPhrase();
        }

        var total = new List<bool>(n * 11);
        foreach (var w in words)
        {
            if (!IndexOfWord.TryGetValue(w.ToLowerInvariant(), out var idx))
            {
                throw VelriDorException.InvalidRecoveryPhrase();
            }

            for (var j = 10; j >= 0; j--)
            {
                total.Add((idx >> j & 1) == 1);
            }
        }

        var csBits = total.Count;
        // The total is entropy plus entropy/32 bits: 12 words give 132 bits, split into 128 of
        // entropy and 4 of checksum.
        var entBits = csBits * 32 / 33;
        var cs = csBits - entBits;

        var entropy = new byte[entBits / 8];
        for (var i = 0; i < entBits; i++)
        {
            if (total[i])
            {
                entropy[i / 8] |= (byte)(1 << (7 - i % 8));
            }
        }

        var hash = SHA256.HashData(entropy);
        for (var i = 0; i < cs; i++)
        {
            var bit = (hash[0] >> (7 - i) & 1) == 1;
            if (total[entBits + i] != bit)
            {
                throw VelriDorException.InvalidRecoveryPhrase();
            }
        }

        // The local array is cleared whether construction succeeds or throws.
        try
        {
            return new SecureBytes(entropy);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    /// <summary>New 32-byte entropy as 24 recovery words.</summary>
    public static (SecureBytes Entropy, string[] Words) GenerateRecovery()
    {
        var entropy = SecureBytes.Random(32);
        return (entropy, Mnemonic(entropy));
    }
}
