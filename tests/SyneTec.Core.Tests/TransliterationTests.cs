using SyneTec.Core.Transliteration;
using Xunit;

namespace SyneTec.Core.Tests;

public class UzTransliteratorTests
{
    [Theory]
    [InlineData(UzScript.Latin, UzScript.Cyrillic, "Oʻzbekiston Respublikasi poytaxti Toshkent shahri.", "Ўзбекистон Республикаси пойтахти Тошкент шаҳри.")]
    [InlineData(UzScript.Cyrillic, UzScript.Latin, "Ўзбекистон Республикаси пойтахти Тошкент шаҳри.", "Oʻzbekiston Respublikasi poytaxti Toshkent shahri.")]
    [InlineData(UzScript.Cyrillic, UzScript.Latin2026, "Боғдаги чиройли гуллар шу ерда ўсади.", "Boğdagi çiroyli gullar şu yerda ösadi.")]
    [InlineData(UzScript.Latin2026, UzScript.Cyrillic, "Boğdagi çiroyli gullar şu yerda ösadi.", "Боғдаги чиройли гуллар шу ерда ўсади.")]
    [InlineData(UzScript.Latin, UzScript.Latin2026, "Bogʻdagi chiroyli gullar shu yerda oʻsadi.", "Boğdagi çiroyli gullar şu yerda ösadi.")]
    [InlineData(UzScript.Latin2026, UzScript.Latin, "Boğdagi çiroyli gullar şu yerda ösadi.", "Bogʻdagi chiroyli gullar shu yerda oʻsadi.")]
    public void Convert_EachSupportedPair(UzScript from, UzScript to, string text, string expected)
    {
        Assert.Equal(expected, UzTransliterator.Convert(text, from, to));
    }

    [Fact]
    public void Convert_KeepsNameInitialsInTitleCase()
    {
        // An initial before a lower-case word becomes title case ("Sh."). In all-caps text it
        // stays all caps ("SH.").
        Assert.Equal("Sh. Rashidov va Yo. Toshev",
            UzTransliterator.Convert("Ш. Рашидов ва Ё. Тошев", UzScript.Cyrillic, UzScript.Latin));
        Assert.Equal("SH. RASHIDOV", UzTransliterator.Convert("Ш. РАШИДОВ", UzScript.Cyrillic, UzScript.Latin));
    }

    [Fact]
    public void Convert_LeavesUrlAndEmailUntouched()
    {
        // The URL and e-mail keep their Latin letters, while the words around them are converted.
        Assert.Equal("Сайт: https://gov.uz/oz ва почта info@gov.uz",
            UzTransliterator.Convert("Sayt: https://gov.uz/oz va pochta info@gov.uz", UzScript.Latin, UzScript.Cyrillic));
    }

    [Fact]
    public void AnyConversions_HandleMixedCyrillicAndLatin()
    {
        // The Any conversions accept Cyrillic and either Latin alphabet in one string.
        Assert.Equal("Toşkent va Özbekiston", UzTransliterator.ToLatin2026Any("Тошкент va Oʻzbekiston"));
        Assert.Equal("Toshkent va Oʻzbekiston", UzTransliterator.ToLatin1995Any("Тошкент va Özbekiston"));
    }

    [Fact]
    public void ResolveDirection_PicksSourceAndRefusesWhatIsNotAllowed()
    {
        const string sample = "Özbekiston şahri";
        // The source script is detected from the sample; ö and ş mark it as Latin2026.
        Assert.Equal("Ўзбекистон шаҳри",
            UzTransliterator.ResolveDirection(TransliterationDirections.ToCyrillic, sample, allowLatin2026: true)(sample));
        // Returns null, not a converter, when the direction needs Latin2026 and it is not allowed,
        // or when the direction name is unknown.
        Assert.Null(UzTransliterator.ResolveDirection(TransliterationDirections.CyrillicToLatin2026, "Тошкент", allowLatin2026: false));
        Assert.Null(UzTransliterator.ResolveDirection("sideways", "Toshkent", allowLatin2026: true));
    }
}

public class PlannerTests
{
    [Fact]
    public void PlanParagraph_KeepsRunBoundaries()
    {
        // Each run is converted on its own, so spaces stay in the run they came from.
        Assert.Equal(new[] { "Тошкент ", "шаҳри", " катта" },
            TransliterationPlanner.PlanParagraph(new[] { "Toshkent ", "shahri", " katta" }, UzScript.Latin, UzScript.Cyrillic));
    }

    [Fact]
    public void InPlacePlan_EditsWordsAndSkipsFieldCode()
    {
        const string text = "Salom \u0013 HYPERLINK \"shahar\" \u0014dunyo\u0015";
        var edits = InPlaceTransliterationPlanner.Plan(text,
            t => UzTransliterator.Convert(t, UzScript.Latin, UzScript.Cyrillic));

        Assert.Equal(2, edits.Count);
        Assert.Equal((0, 5, "Салом"), (edits[0].Start, edits[0].Length, edits[0].NewText));
        // Length is the span in the original text: five characters, although "дунё" has four.
        Assert.Equal((text.IndexOf("dunyo"), 5, "дунё"), (edits[1].Start, edits[1].Length, edits[1].NewText));
    }
}

public class TextFixerTests
{
    [Fact]
    public void FixQuotesFast_MakesCurlyQuotes()
    {
        Assert.Equal("U “Salom” dedi", TextFixer.FixQuotesFast("U \"Salom\" dedi", false));
    }

    [Theory]
    [InlineData("qatʻiy", "nazar", "qatʻi")]
    [InlineData("qatʻi", "fikr", "qatʻiy")]
    [InlineData("қатъий", "назар", "қатъи")]
    [InlineData("қатъи", "фикр", "қатъий")]
    [InlineData("qatʻi", "nazar", null)]
    public void GetContextSuggestion_DependsOnNextWord(string word, string next, string expected)
    {
        Assert.Equal(expected, TextFixer.GetContextSuggestion(word, next));
    }

    [Fact]
    public void NeighbourWords_StopAtParagraphBreak()
    {
        Assert.Equal("bir", TextFixer.GetPreviousWordInText("bir ikki", 4));
        // A \r between the words ends the search, giving an empty string.
        Assert.Equal("", TextFixer.GetPreviousWordInText("bir\rikki", 4));
        Assert.Equal("ikki", TextFixer.GetNextWordInText("bir ikki", 3));
        Assert.Equal("", TextFixer.GetNextWordInText("bir\rikki", 3));
    }
}
