/*
 * Checks the window's state at start and the licence flow, using files saved under the test home
 * and the licence server's answers. Each test opens a fresh window through Harness.Open. The first
 * test saves logins in one window and reads them back in a new one.
 */
using Avalonia.Headless.XUnit;
using Xunit;
using static DradaNix.Tests.Harness;

namespace DradaNix.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_opens_on_the_locked_license_tab_with_the_saved_logins()
    {
        // Logging in and verifying save the credentials under Home, and the reopened window reads
        // them back.
        var first = await LogInBoth();
        first.tb_email.Text = "me@example.com";
        first.tb_password.Text = "secret";
        Click(first.bt_verify);
        await WaitFor(() => first.bt_verify.IsEnabled, "the licence check");
        first.Close();

        // The new window replaces the first as the lifetime's main window, like a fresh start.
        var w = Open();
        Assert.True(w.borderLicense.IsVisible);
        Assert.False(w.borderConnection.IsVisible);
        Assert.All(new[] { w.bt_panelConnection, w.bt_panelGeneral, w.bt_panelSymbols, w.bt_panelFilters, w.bt_panelTime, w.bt_panelLog, w.bt_StlLogin, w.bt_tlLoop },
            button => Assert.False(button.IsEnabled));
        Assert.False(w.gif_bar.IsVisible);
        Assert.False(w.gif_buffer.IsVisible);
        Assert.Equal(("me@example.com", "secret"), (w.tb_email.Text, w.tb_password.Text));
        Assert.Equal(("master@example.com", "master-pass", MasterServer), (w.tb_tlEmail.Text, w.tb_tlPassword.Text, w.tb_tlServer.Text));
        Assert.Equal(("follower@example.com", "follower-pass", FollowerServer), (w.tb_StlEmail.Text, w.tb_StlPassword.Text, w.tb_StlServer.Text));
    }

    [AvaloniaFact]
    public async Task The_licence_server_refuses_and_the_tabs_stay_locked()
    {
        var w = Open();
        w.tb_email.Text = "someone@example.com";
        w.tb_password.Text = "pass";
        Click(w.bt_verify);
        // The busy indicator shows as soon as the click is handled, before the server has
        // answered.
        Assert.True(w.gif_buffer.IsVisible);
        // Verify and Demo are both re-enabled only once the refused check has finished.
        await WaitFor(() => w.bt_verify.IsEnabled && w.bt_demo.IsEnabled, "Verify and Demo to come back");
        Assert.Contains(Messages(), m => m.Contains("User Not Found"));
        Assert.False(w.gif_buffer.IsVisible);
        Assert.False(w.bt_panelConnection.IsEnabled);
        Assert.Equal("License Status: Not Connected", w.tb_loginstatus.Text);
    }

    [AvaloniaFact]
    public async Task The_demo_trial_has_ended_and_closes_the_program()
    {
        var w = Open();
        bool closed = false;
        w.Closed += (_, _) => closed = true;
        Click(w.bt_demo);
        // The demo unlocks the tabs at once, before the trial-end message appears.
        Assert.True(w.bt_panelGeneral.IsEnabled);
        Assert.True(w.borderConnection.IsVisible);
        await WaitFor(() => Messages().Any(m => m.Contains("Demo Expiration")), "the trial's end message");
        Assert.Contains(Messages(), m => m.Contains("The Trial is Valid until"));
        // Through the module initializer, ApplicationData lies under Home/.config, so this folder
        // belongs to the test run. Single requires exactly one file there.
        Assert.Single(Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "HiddenFiles")));
        // The window stays open until the trial-end message is closed.
        Assert.False(closed);
        CloseMessage("Demo Expiration");
        await WaitFor(() => closed, "the program to close");
    }

    [AvaloniaFact]
    public void A_tab_button_shows_its_panel_and_marks_itself()
    {
        var w = Open();
        // The tab buttons start disabled, so this one is enabled by hand before the click.
        w.bt_panelFilters.IsEnabled = true;
        Click(w.bt_panelFilters);
        Assert.True(w.borderFilters.IsVisible);
        Assert.False(w.borderLicense.IsVisible);
        // The clicked tab's foreground turns white, and the licence button's background goes
        // transparent.
        Assert.Equal(Avalonia.Media.Brushes.White, w.bt_panelFilters.Foreground);
        Assert.Equal(Avalonia.Media.Brushes.Transparent, w.bt_panelLicense.Background);
        Click(w.bt_panelLicense);
        Assert.True(w.borderLicense.IsVisible);
        Assert.False(w.borderFilters.IsVisible);
    }
}
