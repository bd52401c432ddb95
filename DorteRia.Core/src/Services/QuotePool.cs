/*
 * Builds a fixed quote list from built-in and custom quotes and picks the one to show at a given
 * moment of a break, advancing one quote every 45 seconds from a start index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorteRia.Core.Models;

namespace DorteRia.Core.Services;

public sealed class QuotePool
{
    public const int RotationSeconds = 45;

    private readonly string[] _quotes;

    private QuotePool(string[] quotes)
    {
        _quotes = quotes;
    }

    public IReadOnlyList<string> Quotes => _quotes;

    public static QuotePool Build(
        IReadOnlyList<string> builtIn,
        IReadOnlyList<string> custom,
        QuoteSource source)
    {
        var cleanCustom = custom.Where(q => !string.IsNullOrWhiteSpace(q)).ToArray();
        var selected = source switch
        {
            QuoteSource.Mine => cleanCustom,
            QuoteSource.Both => cleanCustom.Concat(builtIn).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            _ => builtIn.ToArray()
        };

        // Blank custom quotes were dropped, so Mine with none left falls back to the built-in
        // list; the pool is empty only if that list is.
        if (selected.Length == 0)
        {
            selected = builtIn.ToArray();
        }

        return new QuotePool(selected);
    }

    public int RandomStart(Random random) => _quotes.Length == 0 ? 0 : random.Next(_quotes.Length);

    public string For(int startIndex, double secondsIntoBreak)
    {
        if (_quotes.Length == 0)
        {
            return string.Empty;
        }

        // Example: start 3, 100 seconds in, 5 quotes gives offset 2 and index 0.
        var offset = Math.Max(0, (int)(secondsIntoBreak / RotationSeconds));
        var index = (Math.Max(0, startIndex) + offset) % _quotes.Length;
        return _quotes[index];
    }
}
