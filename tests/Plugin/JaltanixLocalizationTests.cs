/*
 * Checks that a name registered through JaltanixLocalization gives a LocalizedString whose text
 * follows the selected locale, first in Russian and then in English.
 */
using TORTENEX.DLC.JALTANIX.Core;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

public class JaltanixLocalizationTests
{
    [Fact]
    public void ARegisteredNameResolvesInRussianAndEnglishThroughTheRuntimeTable()
    {
        LocalizedString name = JaltanixLocalization.Name("tests.kraken", "Кракен Бездны", "Abyssal Kraken");
        var before = LocalizationSettings.SelectedLocale;
        // The locale selected before the test is put back in finally, so later tests run under the
        // locale they started with.
        try
        {
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("ru-RU");
            Assert.Equal("Кракен Бездны", name.GetLocalizedString());
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
            Assert.Equal("Abyssal Kraken", name.GetLocalizedString());
        }
        finally { LocalizationSettings.SelectedLocale = before; }
    }
}
