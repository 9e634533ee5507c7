/*
 * Tests the shell's permission-filtered navigation, the command palette's search and selection,
 * and when the first-run setup and consent prompts are shown. Navigation and the palette read the
 * process-wide Session, so each test that logs a user in resets Session in a finally block. That
 * keeps a logged-in state from leaking into later tests.
 */
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Fleet;
using CybeZa.WPF.Services.Mobile;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Tests;

public class ShellTests
{
    // Oturumdaki kullanıcı yalnız raporları görebilir.
    private static void LoginWithReportsOnly()
    {
        Session.CurrentUser = new UserRow(7, "Ayşe", "Kasiyer", true, true, false, false, false, false, false, false);
        Session.Permissions = new() { [Tm.PC_ViewReports()] = true };
    }

    [Fact]
    public void Menu_and_cards_are_filtered_by_the_users_permissions()
    {
        // The finally block runs Session.Reset even when an assertion throws, so later tests never
        // start with this user logged in.
        try
        {
            LoginWithReportsOnly();
            Assert.True(NavigationCatalog.IsQuickAccessAllowed(Tm.QA_AccDayModel()));       // gün sonu: rapor yetkisi
            Assert.False(NavigationCatalog.IsQuickAccessAllowed(Tm.QA_HighValueCustomer())); // ön muhasebe: başka yetki
            Assert.True(NavigationCatalog.IsQuickAccessAllowed(Tm.QA_AmountCheck()));        // yetki istemeyen kart
            // A menu stays visible while at least one of its cards is allowed, as the next
            // assertion shows for a menu with no allowed card.
            Assert.True(NavigationCatalog.IsMenuAllowed(Tm.GT_ReportDrafts()));
            Assert.False(NavigationCatalog.IsMenuAllowed(Tm.GD_GoosEntry()));                // kartlarının hiçbiri izinli değil

            Session.Reset(); // oturum yokken her şey açık
            // The same menu that was hidden above is allowed again, so filtering applies only
            // while someone is logged in.
            Assert.True(NavigationCatalog.IsMenuAllowed(Tm.GD_GoosEntry()));
        }
        finally { Session.Reset(); }
    }

    [Fact]
    public void Palette_searches_only_the_allowed_screens_and_opens_the_chosen_one()
    {
        try
        {
            LoginWithReportsOnly();
            // BuildItems reads Session, so it must run after login; the list should hold only the
            // screens this user may open.
            var ids = CommandPaletteViewModel.BuildItems().Select(i => i.Id).ToList();
            Assert.Contains("dailyreport", ids);
            Assert.DoesNotContain("accounting", ids);
            Assert.DoesNotContain("customers", ids);
            // The count equals the distinct count only if no id appears twice in the palette.
            Assert.Equal(ids.Count, ids.Distinct().Count());

            var palette = new CommandPaletteViewModel();
            string? chosen = null;
            // The handler records the chosen id so the selection can be checked after
            // ChooseSelected.
            palette.ItemChosen += i => chosen = i.Id;
            palette.OpenCommand.Execute(null);
            palette.Query = "GÜN SONU"; // Türkçe büyük/küçük harf
            var hit = Assert.Single(palette.Results);
            Assert.Equal(("dailyreport", true), (hit.Id, hit.IsSelected)); // sıra 0'da kalsa da yeni ilk satır seçili
            // Choosing raises ItemChosen, then closes the palette and clears the query, as the
            // three checks below confirm.
            palette.ChooseSelected();
            Assert.Equal("dailyreport", chosen);
            Assert.False(palette.IsOpen);
            Assert.Equal("", palette.Query);

            palette.OpenCommand.Execute(null);
            // A query that matches nothing gives empty results rather than falling back to the
            // full list.
            palette.Query = "yok-böyle-ekran";
            Assert.Empty(palette.Results);
        }
        finally { Session.Reset(); }
    }

    [Fact]
    public void First_run_setup_is_offered_until_store_name_and_sector_are_set()
    {
        // Traced cases: an empty name asks; a name without a sector asks; the default name with a
        // sector still asks; a real name with a sector stops asking; Client mode never asks.
        Assert.True(SetupOffer.ShouldAsk("Standalone", "", ""));
        Assert.True(SetupOffer.ShouldAsk("Standalone", "Kırtasiye Ada", ""));
        Assert.True(SetupOffer.ShouldAsk("Standalone", "DraleNia", "kirtasiye")); // varsayılan ad
        Assert.False(SetupOffer.ShouldAsk("Standalone", "Kırtasiye Ada", "kirtasiye"));
        Assert.False(SetupOffer.ShouldAsk("Client", "", ""));                      // terminalde hiç sorulmaz
    }

    [Fact]
    public void Consent_prompts_are_asked_once_and_never_on_terminals()
    {
        // Ads ask only in Standalone, when the ad flag is on and the question has not been asked
        // yet.
        Assert.True(AdConsentOffer.ShouldAsk("Standalone", true, false, false));
        Assert.False(AdConsentOffer.ShouldAsk("Standalone", true, true, false));  // soruldu
        Assert.False(AdConsentOffer.ShouldAsk("Standalone", false, false, false)); // reklam kapalı
        Assert.False(AdConsentOffer.ShouldAsk("Client", true, false, false));

        // The mobile prompt follows the same rule, and a true fourth flag also suppresses it.
        Assert.True(MobileConsentOffer.ShouldAsk("Standalone", true, false, false));
        Assert.False(MobileConsentOffer.ShouldAsk("Standalone", false, false, false)); // mobil kapalı
        Assert.False(MobileConsentOffer.ShouldAsk("Standalone", true, true, false));
        Assert.False(MobileConsentOffer.ShouldAsk("Standalone", true, false, true));
        Assert.False(MobileConsentOffer.ShouldAsk("Client", true, false, false));
    }
}
