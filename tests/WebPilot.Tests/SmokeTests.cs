namespace WebPilot.Tests;

public class SmokeTests
{
    [Fact]
    public void Loads() => Assert.Equal("Tous", WebPilot.Services.TranslationService.t("common.all"));
}
