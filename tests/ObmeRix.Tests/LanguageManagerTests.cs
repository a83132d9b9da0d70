using ObmeRix.Manager;
using Xunit;

public class LanguageManagerTests
{
    [Theory]
    [InlineData("tw", "zh-TW")]
    [InlineData("cn", "zh-CN")]
    [InlineData("mx", "es")]
    [InlineData("ch-fr", "fr")]
    [InlineData("ua-ua", "uk")]
    [InlineData("us", "en")]
    public void PanelLanguageCode_MapsToLanguageKey(string code, string key)
    {
        LanguageManager.SetCurrentCultureInfo(code);
        Assert.Equal(key, LanguageManager.GetCurrentCultureLanguageKey());
    }
}
