/*
 * Tests text lookup: server-supplied languages, fallback to English for missing or empty entries,
 * built-in German with size formatting, and picking the first language from LANG.
 */
namespace MelriVex.Tests;

public class StringsTests
{
    [Fact]
    public void Texts_fall_back_to_English_and_the_first_language_comes_from_LANG()
    {
        var (languages, lang) = (Strings.Languages, Strings.Lang);
        try
        {
            // An index entry with only a code is listed with the code in upper case as its name.
            Strings.Apply(new() { new() { code = "xq" } }, new() { ["xq"] = new() { ["play"] = "XPLAY", ["ready"] = "" } });
            Assert.Equal(new[] { ("xq", "XQ") }, Strings.Languages);
            Strings.Lang = "xq";
            // The empty "ready" entry falls back to the English text.
            Assert.Equal(("XPLAY", "Ready to play"), (Strings.Get("play"), Strings.Get("ready")));
            Strings.Lang = "zz";
            Assert.Equal("Ready to play", Strings.Get("ready"));
            Strings.Lang = "de";
            // 1536 bytes formats as 1.5 KB.
            Assert.Equal("Update verfügbar (1.5 KB)", Strings.Get("needUpdate", Strings.Size(1536)));
            Environment.SetEnvironmentVariable("LANG", "ro_RO.UTF-8");
            Assert.Equal("ro", Strings.DetectLanguage());
        }
        finally
        {
            (Strings.Languages, Strings.Lang) = (languages, lang);
            Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
        }
    }
}
