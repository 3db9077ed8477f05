/*
 * Runs the app once with a script of clicks, waits and "show" dumps, then checks each dump in
 * order for the section it should display. The language choice is made before a restart, and the
 * dumps after the restart check that it is kept. The run must also leave the error log empty and
 * print no exception.
 */
namespace VelriLia.Tests;

public class StartTests
{
    [Fact]
    public void AppStartsWalksEverySectionAndSwitchesLanguage()
    {
        var data = AppHost.NewDataFolder();
        // The bottom navigation's items: settings, mail, calendar, documents, assistant, home.
        var output = AppHost.Run(data, "wait 2", "show",
            "click S1233", "show", "click S0564", "show", "click S0404", "show", "click S0135", "show",
            "click S0696", "click S0925", "click LanguageValueLabel", "click LanguageEnglish", "click LanguageRestart",
            "wait 2", "click S0696", "click S0925", "show", "click S0333", "show");
        // Skip(1) drops whatever the app prints before the first "window: " marker, so the seven
        // "show" commands give exactly seven entries, indexed in script order.
        var shows = output.Split("window: ").Skip(1).ToArray();
        Assert.Equal(7, shows.Length);
        Assert.Contains("MainPage", shows[0]);
        Assert.Contains("#HomeDashboard", shows[0]);
        Assert.Contains("#MailPanel", shows[1]);
        Assert.Contains("#InboxCollection", shows[1]);
        Assert.Contains("#CalendarPanel", shows[2]);
        Assert.Contains("#CalendarDaysCollection", shows[2]);
        Assert.Contains("#DocumentLibrary", shows[3]);
        Assert.Contains("#AssistantChat", shows[4]);
        // After the restart the general settings show the language chosen before it.
        Assert.Contains("#LanguageValueLabel \"LanguageEnglish\"", shows[5]);
        Assert.Contains("#HomeDashboard", shows[6]);
        // The empty error log covers the whole run, the restart included.
        Assert.Equal("", AppHost.ErrorLog(data));
        Assert.DoesNotContain("Exception", output);
    }
}
